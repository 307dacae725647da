/*
 * Appends timestamped text entries to per-type files under a Log folder in the application base
 * directory, with one subfolder per day. Config reads the LogLevel app setting on every access, so
 * Log and LogDebug check it anew on each call, while LogError writes regardless of it. Each call
 * builds the folder path and creates any missing folders. It then opens the file in append mode
 * under a per-instance lock and closes it in finally. Error and debug entries go into Error and
 * Debug subfolders of the day folder.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LogHelpler
{
    public class Config
    {
        /// <summary>
        /// A missing, empty or non-numeric setting yields 0, which turns off both Log and LogDebug;
        /// "1" enables Log only, "2" enables both.
        /// </summary>
        public int LogLevel
        {
            get
            {
                string _logLevel = ConfigurationManager.AppSettings["LogLevel"];
                if (string.IsNullOrEmpty(_logLevel)) { return 0; }
                int i = 0;
                if (!int.TryParse(_logLevel, out i))
                {
                    i = 0;
                }
                return i;
            }
        }
    }
    [Serializable]
    public  class Loger
    { 
        /// <summary>
        /// Its FullName becomes the file name, so each type writes to its own file within a day
        /// folder.
        /// </summary>
        Type t;
        Config cfg = new Config();
        public Loger( Type type)
        {
            t = type;
        }
        /// <summary>
        /// The lock is held per instance, so separate Loger instances for the same type are not
        /// serialized against each other.
        /// </summary>
        object state = new object();
        public void Log(string datainfo)
        {
            if (cfg.LogLevel < 1) { return; }
            string basepath = AppDomain.CurrentDomain.BaseDirectory;
            // Trimming and then appending one backslash leaves exactly one separator, whether or
            // not BaseDirectory already ends with one.
            string path = basepath.TrimEnd('\\') + "\\";
            string logpath = path + "Log\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            // The day folder is named with the local date as eight digits: year, month, day.
            logpath = logpath + DateTime.Now.ToString("yyyyMMdd") + "\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            string logFile = logpath + t.FullName + ".txt";
            StreamWriter sw = null;
            try
            {
                lock (state)
                {
                    // Passing true appends to an existing file or creates it if absent.
                    sw = new StreamWriter(logFile, true);
                    StringBuilder txt = new StringBuilder(); 
                    txt.AppendLine("【" + DateTime.Now + "】:");
                    txt.AppendLine(datainfo);
                    sw.WriteLine(txt.ToString());
                }
            }
            catch
            { throw; }
            finally
            {
                // Closing in finally releases the file even when a write throws; the rethrow above
                // still passes the exception to the caller.
                if (sw != null) { sw.Close(); }
            }
        }
        public void LogError(Exception ex)
        {
            string basepath = AppDomain.CurrentDomain.BaseDirectory;
            string path = basepath.TrimEnd('\\') + "\\";
            string logpath = path + "Log\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            logpath = logpath + DateTime.Now.ToString("yyyyMMdd") + "\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            logpath += "Error\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            string logFile = logpath + t.FullName + ".txt";
            StreamWriter sw = null;
            try
            {
                lock (state)
                {
                    sw = new StreamWriter(logFile, true);
                    StringBuilder txt = new StringBuilder(); 
                    txt.AppendLine("【" + DateTime.Now + "发生异常，异常信息如下】");
                    // Joins the exception text, stack trace and source with hyphens.
                    txt.AppendLine(ex.ToString() + "-" + ex.StackTrace + "-"+ex.Source);
                    sw.WriteLine(txt.ToString());
                }
            }
            catch
            { throw; }
            finally
            {
                if (sw != null) { sw.Close(); }
            }
        }
        public void LogDebug(string info)
        {
            // Debug output requires LogLevel 2 or higher.
            if (cfg.LogLevel < 2) { return; }
            string basepath = AppDomain.CurrentDomain.BaseDirectory;
            string path = basepath.TrimEnd('\\') + "\\";
            string logpath = path + "Log\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            logpath = logpath + DateTime.Now.ToString("yyyyMMdd") + "\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            logpath += "Debug\\";
            if (!Directory.Exists(logpath)) { Directory.CreateDirectory(logpath); }
            string logFile = logpath + t.FullName + ".txt";
            StreamWriter sw = null;
            try
            {
                lock (state)
                {
                    sw = new StreamWriter(logFile, true);
                    StringBuilder txt = new StringBuilder(); 
                    txt.AppendLine("【" + DateTime.Now + "调试信息如下】");
                    txt.AppendLine(info);
                    sw.WriteLine(txt.ToString());
                }
            }
            catch
            { throw; }
            finally
            {
                if (sw != null) { sw.Close(); }
            }
        }
    }
}
