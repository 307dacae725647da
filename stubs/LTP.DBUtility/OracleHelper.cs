// Stand-in for the LTP.DBUtility helper library and the Oracle server behind it; not the real
// library. It runs the callers' SQL on SQLite files (connection string "Data Source=<file>")
// through Mono.Data.Sqlite, and adds only the Oracle parts that this SQL needs and SQLite lacks:
// the user_tab_columns view, to_date and the one MERGE form the plug-ins write.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace LTP.DBUtility
{
    public static class OracleHelper
    {
        // Names upper-case as Oracle stores them; "VARCHAR2(20)" gives data_type VARCHAR2 and
        // data_length 20, "NUMBER(10,2)" data_precision 10 and data_scale 2. NUMBER and DATE have
        // Oracle's byte lengths, 22 and 7.
        private const string UserTabColumns = @"create temp view user_tab_columns as
            select table_name, column_id, column_name, data_type,
            case data_type when 'NUMBER' then 22 when 'DATE' then 7 else size end as data_length,
            case when data_type = 'NUMBER' then size end as data_precision,
            case when data_type = 'NUMBER' and size is not null then coalesce(scale, 0) end as data_scale,
            nullable, data_default from (
            select upper(m.name) as table_name, p.cid + 1 as column_id, upper(p.name) as column_name,
            upper(trim(case when instr(p.type, '(') > 0 then substr(p.type, 1, instr(p.type, '(') - 1) else p.type end)) as data_type,
            case when instr(p.type, '(') > 0 then cast(substr(p.type, instr(p.type, '(') + 1) as integer) end as size,
            case when instr(p.type, ',') > 0 then cast(substr(p.type, instr(p.type, ',') + 1) as integer) end as scale,
            case when p.""notnull"" then 'N' else 'Y' end as nullable, p.dflt_value as data_default
            from sqlite_master m, pragma_table_info(m.name) p where m.type = 'table')";

        private static readonly Regex Merge = new Regex(
            @"^\s*MERGE\s+INTO\s+(\w+)\s+(\w+)\s+USING\s+(\w+)\s+(\w+)\s+ON\s*\((.*?)\)\s*WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(.*?)\s+WHERE\s+(.*?)\s*WHEN\s+NOT\s+MATCHED\s+THEN\s+INSERT\s+VALUES\s*\((.*)\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        static OracleHelper()
        {
            SqliteFunction.RegisterFunction(typeof(ToDate));
        }

        public static DataSet Query(string connectionString, string SQLString)
        {
            using (SqliteConnection connection = Open(connectionString))
            {
                DataSet ds = new DataSet();
                new SqliteDataAdapter(SQLString, connection).Fill(ds);
                return ds;
            }
        }

        public static int ExecuteNonQuery(string connectionString, string SQLString)
        {
            using (SqliteConnection connection = Open(connectionString))
            {
                return Execute(connection, null, SQLString);
            }
        }

        /// <summary>
        /// Runs the list in one transaction: all or nothing.
        /// </summary>
        public static void ExecuteSqlTran(string connectionString, List<string> SQLStringList)
        {
            using (SqliteConnection connection = Open(connectionString))
            using (SqliteTransaction tx = connection.BeginTransaction())
            {
                foreach (string sql in SQLStringList)
                {
                    Execute(connection, tx, sql);
                }
                tx.Commit();
            }
        }

        private static SqliteConnection Open(string connectionString)
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            Execute(connection, null, UserTabColumns);
            return connection;
        }

        private static int Execute(SqliteConnection connection, SqliteTransaction tx, string sql)
        {
            int count = 0;
            foreach (string statement in Translate(sql))
            {
                using (SqliteCommand cmd = new SqliteCommand(statement, connection, tx))
                {
                    count += cmd.ExecuteNonQuery();
                }
            }
            return count;
        }

        /// <summary>
        /// SQLite has no MERGE: it runs as an UPDATE ... FROM on the matched rows and an
        /// INSERT ... SELECT of the rows with no match. Every other statement runs as given.
        /// </summary>
        private static string[] Translate(string sql)
        {
            Match m = Merge.Match(sql);
            if (!m.Success)
            {
                return new[] { sql };
            }
            string target = m.Groups[1].Value, c = m.Groups[2].Value;
            string source = m.Groups[3].Value, cu = m.Groups[4].Value;
            string on = m.Groups[5].Value;
            // SQLite wants the SET targets unqualified.
            string set = Regex.Replace(m.Groups[6].Value, @"\b" + c + @"\.(\w+)\s*=", "$1 =");
            return new[]
            {
                string.Format("update {0} as {1} set {2} from {3} as {4} where ({5}) and ({6})",
                    target, c, set, source, cu, on, m.Groups[7].Value),
                string.Format("insert into {0} select {1} from {2} as {3} where not exists (select 1 from {0} as {4} where {5})",
                    target, m.Groups[8].Value, source, cu, c, on)
            };
        }
    }

    /// <summary>
    /// Oracle's to_date for masks of yyyy, mm, dd, hh24, mi and ss; the date comes back in
    /// SQLite's text form, and '' gives null as in Oracle.
    /// </summary>
    [SqliteFunction(Name = "to_date", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class ToDate : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            string text = args[0] as string;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            string format = ((string)args[1]).Replace("mm", "MM").Replace("hh24", "HH").Replace("mi", "mm");
            return DateTime.ParseExact(text, format, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
