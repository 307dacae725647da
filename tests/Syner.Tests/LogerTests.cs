/*
 * Checks that Loger follows the LogLevel app setting: level 0 writes no general or debug entries,
 * level 1 writes general only, level 2 writes both, and errors are written at every level. Each
 * entry kind has its own file under the day's Log folder.
 */
using System;
using System.IO;
using LogHelpler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syner.Tests
{
    public class LogerTests
    {
        // Mono's ConfigurationManager.RefreshSection does not reload appSettings, so each level
        // runs the Loger in its own AppDomain, whose config file sets LogLevel.
        [Theory]
        [InlineData(0, false, false)]
        [InlineData(1, true, false)]
        [InlineData(2, true, true)]
        public void EachEntryKindIsWrittenFromItsLevelIntoItsOwnFolder(int level, bool general, bool debug)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string day = Path.Combine(baseDir, "Log", DateTime.Now.ToString("yyyyMMdd"));
            string name = typeof(LogerTests).FullName + ".txt";
            string[] files = { Path.Combine(day, name), Path.Combine(day, "Debug", name), Path.Combine(day, "Error", name) };
            // Deleted first so the assertions see only files this run created.
            foreach (string file in files)
            {
                File.Delete(file);
            }
            string config = Path.Combine(baseDir, "LogLevel" + level + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"LogLevel\" value=\"" + level + "\" /></appSettings></configuration>");

            AppDomain domain = AppDomain.CreateDomain("LogLevel" + level, null,
                new AppDomainSetup { ApplicationBase = baseDir, ConfigurationFile = config });
            try
            {
                domain.DoCallBack(WriteEachKind);
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            Assert.Equal(general, File.Exists(files[0]));
            Assert.Equal(debug, File.Exists(files[1]));
            Assert.Contains("error", File.ReadAllText(files[2]));
        }

        /// <summary>
        /// Static, so DoCallBack runs it in the other domain with no test instance.
        /// </summary>
        private static void WriteEachKind()
        {
            Loger log = new Loger(typeof(LogerTests));
            log.Log("general");
            log.LogDebug("debug");
            log.LogError(new InvalidOperationException("error"));
        }
    }
}
