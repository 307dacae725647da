/*
 * Runs the IvrSyner and OraSyner executors end to end against SQLite database files in the test
 * base directory. Each test recreates master and slave files through Database, builds tables and
 * rows with Run, and writes the executor's .cfg with WriteCfg. It then calls Execute and reads the
 * slave back with Rows as pipe-joined strings. The config name is the executor's namespace plus
 * .cfg, so tests for the same executor overwrite one another's config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using IExecutantLib;
using Mono.Data.Sqlite;
using Xunit;

namespace Syner.Tests
{
    public class ExecutorTests
    {
        /// <summary>
        /// Every database file, config and log path is resolved against this directory.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void IvrSynerMergesEachTableFromMasterIntoSlave()
        {
            string master = Database("ivr_master.db"), slave = Database("ivr_slave.db");
            foreach (string db in new[] { master, slave })
            {
                Run(db, "create table IVR_USER (ID NUMBER(10), NAME VARCHAR2(20), NOTE VARCHAR2(40))");
                Run(db, "create table IVR_MAP (A NUMBER(10), B VARCHAR2(10), VAL VARCHAR2(10))");
            }
            // Both sides hold key 1 with different values, and each has one key the other lacks,
            // so the result shows an update, an insert and a kept slave-only row. The apostrophe
            // in O'Neil checks that quoted text survives the copy.
            Run(master, "insert into IVR_USER values (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "new", "O'Neil", 2, "master only", null);
            Run(slave, "insert into IVR_USER values (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "old", "old note", 3, "slave only", "kept");
            // IVR_MAP is keyed on A and B together: (1,x) is in both, (1,y) only in master and
            // (2,x) only in slave, so rows sharing A=1 must be told apart by B.
            Run(master, "insert into IVR_MAP values (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "x", "new", 1, "y", "added");
            Run(slave, "insert into IVR_MAP values (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "x", "old", 2, "x", "kept");
            WriteCfg("IvrSyner.cfg", master, slave,
                "<table name=\"IVR_USER\"><key>ID</key></table><table name=\"IVR_MAP\"><key>A</key><key>B</key></table>");

            new IvrSyner.Executor().Execute();

            // ID 1 takes the master's values, ID 2 is copied with its NULL note, and ID 3 stays
            // because rows missing from the master are not deleted.
            Assert.Equal(new[] { "1|new|O'Neil", "2|master only|NULL", "3|slave only|kept" },
                Rows(slave, "select * from IVR_USER order by ID"));
            Assert.Equal(new[] { "1|x|new", "1|y|added", "2|x|kept" },
                Rows(slave, "select * from IVR_MAP order by A, B"));
            // No object whose name ends in tpjz may remain in the slave after the run.
            Assert.Equal(new[] { "0" }, Rows(slave, "select count(*) from sqlite_master where name like '%tpjz'"));
        }

        [Fact]
        public void OraSynerMergesTheTableFromMasterIntoSlave()
        {
            string master = Database("ora_master.db"), slave = Database("ora_slave.db");
            foreach (string db in new[] { master, slave })
            {
                Run(db, "create table ORA_ITEM (ID NUMBER(10), NAME VARCHAR2(20), QTY NUMBER(10))");
            }
            // Master row 1 has a NULL QTY while the slave has 5, so the expected NULL shows that a
            // master NULL overwrites the slave value instead of being skipped.
            Run(master, "insert into ORA_ITEM values (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "it's new", null, 2, "master only", 7);
            Run(slave, "insert into ORA_ITEM values (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "old", 5, 3, "slave only", 9);
            WriteCfg("OraSyner.cfg", master, slave, "<table name=\"ORA_ITEM\"><key>ID</key></table>");

            new OraSyner.Executor().Execute();

            Assert.Equal(new[] { "1|it's new|NULL", "2|master only|7", "3|slave only|9" },
                Rows(slave, "select * from ORA_ITEM order by ID"));
            Assert.Equal(new[] { "0" }, Rows(slave, "select count(*) from sqlite_master where name like '%tpjz'"));
        }

        [Theory]
        [InlineData(typeof(IvrSyner.Executor))]
        [InlineData(typeof(OraSyner.Executor))]
        public void DatesAndDecimalsKeepTheirValuesUnderACommaCulture(Type executor)
        {
            string master = Database("dates_master.db"), slave = Database("dates_slave.db");
            foreach (string db in new[] { master, slave })
            {
                Run(db, "create table PAY (ID NUMBER(10), PAID DATE, AMOUNT NUMBER(10,2))");
            }
            Run(master, "insert into PAY values (@p0, @p1, @p2)", 1, "2026-12-14 10:30:00", 12.5);
            WriteCfg(executor.Namespace + ".cfg", master, slave, "<table name=\"PAY\"><key>ID</key></table>");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 12.5 as 12,5, so culture-dependent formatting of the decimal or the
            // date in the executor would change the stored values.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ((IExecutor)Activator.CreateInstance(executor)).Execute();
            }
            finally
            {
                // Restored in finally so a failing Execute does not leave the comma culture on
                // this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Casting to text checks the stored form: the date must come back exactly as inserted
            // and the amount as 12.5.
            Assert.Equal(new[] { "1|2026-12-14 10:30:00|12.5" }, Rows(slave, "select ID, cast(PAID as text), cast(AMOUNT as text) from PAY"));
        }

        [Theory]
        [InlineData(typeof(IvrSyner.Executor))]
        [InlineData(typeof(OraSyner.Executor))]
        public void MissingSlaveNodeIsLoggedAsAnError(Type executor)
        {
            File.WriteAllText(Path.Combine(BaseDir, executor.Namespace + ".cfg"),
                "<config><servers><master>Data Source=none.db</master></servers><syntables /></config>");
            // Deleting the day's error file first means the assertion reads only what this run
            // wrote.
            string errorLog = Path.Combine(BaseDir, "Log", DateTime.Now.ToString("yyyyMMdd"), "Error", executor.FullName + ".txt");
            File.Delete(errorLog);

            ((IExecutor)Activator.CreateInstance(executor)).Execute();

            Assert.Contains("没有从服务器节点配置:servers/slave", File.ReadAllText(errorLog));
        }

        private static string Database(string file)
        {
            string path = Path.Combine(BaseDir, file);
            // A fresh file per test keeps rows from an earlier run from satisfying the assertions.
            File.Delete(path);
            return "Data Source=" + path;
        }

        private static void WriteCfg(string file, string master, string slave, string tables)
        {
            File.WriteAllText(Path.Combine(BaseDir, file), "<config><servers><master>" + master + "</master><slave>" + slave
                + "</slave></servers><syntables>" + tables + "</syntables></config>");
        }

        private static void Run(string connStr, string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection(connStr))
            using (SqliteCommand cmd = new SqliteCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are named @p0, @p1, and so on by position in values; a null is
                    // bound as DBNull so the column gets SQL NULL.
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }

        private static List<string> Rows(string connStr, string sql)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection(connStr))
            using (SqliteCommand cmd = new SqliteCommand(sql, connection))
            {
                connection.Open();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string[] values = new string[reader.FieldCount];
                        for (int i = 0; i < values.Length; i++)
                        {
                            // NULL is spelled out so it stays distinct from an empty string, e.g.
                            // the row 2, master only, null joins to 2|master only|NULL.
                            values[i] = reader.IsDBNull(i) ? "NULL" : reader.GetValue(i).ToString();
                        }
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }
    }
}
