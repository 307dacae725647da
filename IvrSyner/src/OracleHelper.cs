/*
 * Copies each configured table from the master Oracle database to the slave. For each table it
 * reads the column list from the master's data dictionary and creates a staging table on the slave
 * with the same columns. It then loads every master row into that staging table as literal INSERT
 * statements and merges the staging table into the slave table on the configured key columns. The
 * staging table is dropped at the end. Tables are handled in configuration order, and an exception
 * on one table stops the pass. The ConfigHelper field is created with the object, so configuration
 * errors surface when an OracleHelper is constructed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LTP.DBUtility;
using System.Data;
using LogHelpler;
using System.Reflection;
using System.Globalization;

namespace IvrSyner
{
    public class OracleHelper
    {
        Loger log = new Loger(MethodInfo.GetCurrentMethod().DeclaringType);
        ConfigHelper cfg = new ConfigHelper();
        private DataSet GetColumnsOfTable(string tabName)
        {
            string conStr = cfg.GetMasterConnectionStr();
            StringBuilder sb = new StringBuilder();
                        // user_tab_columns lists only tables owned by the connecting user.
                        // Ordering by column_id makes every builder below walk the columns in the
                        // same order, which keeps the CREATE, the VALUES lists and the merge
                        // insert aligned by position.
                        sb.AppendFormat(@" select column_id, column_name, data_type, data_length,
            data_precision, data_scale,nullable,data_default from user_tab_columns where
            table_name = '{0}' order by column_id", tabName.Replace("'", "''"));
            log.LogDebug(sb.ToString());
            return LTP.DBUtility.OracleHelper.Query(conStr, sb.ToString());
        }

        private DataSet GetSourceData(string tabName)
        {
            string conStr = cfg.GetMasterConnectionStr();
            StringBuilder sb = new StringBuilder();
            // Reads the whole table into memory in one query.
            sb.AppendFormat(@"select * from {0}", tabName);
            return LTP.DBUtility.OracleHelper.Query(conStr, sb.ToString());
        }

        public void Syn()
        {
            // Fetched before the loop, so a missing slave node throws before any table is touched.
            string slaveConStr = cfg.GetSlaveConnectionStr();
            
            List<SynTables> tables = cfg.GetSynTables();
            log.Log("\r\n----------------------------开始-------------------------");
            foreach (SynTables tab in tables)
            {
                log.Log("开始同步数据表" + tab.TabName);
                // For example, CUSTOMER becomes CUSTOMERtpjz. The same concatenation is repeated
                // in GetExeStr, GetCreateTabStr and GetInsertStr2, and all of them must agree.
                string slaveTempName =tab.TabName+ "tpjz";
                // Tells the finally block whether an exception is already on its way out.
                bool failed = false;
                try
                {
                    //从主服务器取一下列结构
                    DataSet ds = GetColumnsOfTable(tab.TabName);
                    //从主服务器数据表字段获取要创建的临时表数据
                    string str = GetCreateTabStr(tab, ds);
                    log.LogDebug("开始创建临时表:"+str);
                    //在从服务器上创建临时表
                    LTP.DBUtility.OracleHelper.ExecuteNonQuery(slaveConStr, str);

                    //临时表创建后,把主服务器上的原始数据读出,全部insert到从服务器上的临时表中
                    SynSlaveTable(tab, slaveConStr);

                    log.Log("同步数据表结束" + tab.TabName);
                }
                catch
                {
                    failed = true;
                    // Rethrowing leaves the foreach, so later tables are not synced in this run.
                    throw;
                }
                finally
                {
                    // A staging table left behind makes the next create fail. That failure still
                    // reaches this drop, so the following run starts without it.
                    string dropSql = " drop table " + slaveTempName;
                    log.LogDebug("开始删除临时表:" + dropSql);
                    // Runs on success and failure alike; after a failure, such as a create table
                    // that failed, a drop error is passed over so the original exception stands.
                    try
                    {
                        LTP.DBUtility.OracleHelper.ExecuteNonQuery(slaveConStr, dropSql);
                    }
                    catch
                    {
                        // On the success path a drop error propagates and stops the remaining
                        // tables.
                        if (!failed) throw;
                    }
                }

            }
            log.Log("--------------------------------结束---------------------\r\n");
        }

        /// <summary>
        /// 同步一个表
        /// </summary>
        private void SynSlaveTable(SynTables tab, string conStr)
        {
            
            // Stays empty when the master table has no rows. Then no inserts and no merge are
            // built, and the slave table is left as it is.
            List<string> sqls = new List<string>();
            log.LogDebug(tab.TabName);
            foreach (string  key in tab.Keys)
            {
                log.LogDebug(key);
            }
            //开始从主服务器读取原始数据
            DataSet ds = GetSourceData(tab.TabName);
            if (ds.Tables.Count > 0)
            {
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Reads the column metadata again with the same query, so the column order
                    // matches the staging table created in Syn.
                    DataSet columnds = GetColumnsOfTable(tab.TabName);
                    sqls = GetExeStr(tab, ds,columnds,conStr);
                }
            }
            StringBuilder sb=new StringBuilder ();
            sb.Append ("-----------------------------------------------------------------开始----------------------------------------------------");
            foreach (string str in sqls)
            {
                sb.Append(str+"\r\n");
            }
            sb.Append("-----------------------------------------------------------------结束----------------------------------------------------");
            log.LogDebug (sb.ToString ());
            // The staging inserts come before the merge in the same list, so the merge reads a
            // fully loaded staging table.
            LTP.DBUtility.OracleHelper.ExecuteSqlTran(conStr,sqls);
        }
        private List<string> GetExeStr(SynTables tab,DataSet ds,DataSet columnDs,string conStr)
        {
            string slaveTempName = tab.TabName + "tpjz";
            List<string> sqlList = new List<string>();
            // One INSERT per source row plus one final MERGE, so 3 rows give 4 statements.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string str = GetInsertStr2(tab,row,columnDs);
                sqlList.Add(str);
                
            }
            
            //开始更新从服务器表，一次性更新
            //拼成update set
            string onStr = GetWhereStr(tab, columnDs);
            string updateSet = GetUpdateStr(tab, columnDs, onStr);
            string insertStr = GetInsertStr(tab, columnDs);
            
            StringBuilder sb = new StringBuilder();
            // With keys ID and columns ID, NAME this yields MERGE INTO T c USING Ttpjz cu ON (
            // c.ID = cu.ID ) WHEN MATCHED then update set c.NAME = cu.NAME where c.ID = cu.ID WHEN
            // NOT MATCHED THEN insert values (cu.ID ,cu.NAME ). Slave rows with no master
            // counterpart are kept.
            sb.AppendFormat(@"
                MERGE INTO {0} c
                USING {1}  cu ON ( {2} )
                WHEN MATCHED then
                {3}
                WHEN NOT MATCHED THEN
                {4}
              ",tab.TabName,slaveTempName,onStr,updateSet,insertStr);
            sqlList.Add(sb.ToString());


            return sqlList;
        }

        private string GetUpdateStr(SynTables tab, DataSet columnDs,string onStr)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("update set");
            foreach (DataRow row in columnDs.Tables[0].Rows)
            {
                 string columnName=row["column_name"].ToString();
                 // Key columns are left out because Oracle MERGE does not allow updating columns
                 // referenced in the ON clause.
                 if (!tab.Keys.Contains(columnName))
                 {
                    sb.AppendFormat(" c.{0} = cu.{0} ,", columnName);
                 }
            }

            string str = sb.ToString();
            str = str.TrimEnd(new char[] { ',' });
            str = str + " where " + onStr;
            return str;

        }

        private string GetWhereStr(SynTables tab,DataSet columnDs)
        {
            StringBuilder sb = new StringBuilder();

            foreach (DataRow row in columnDs.Tables[0].Rows)
            {
                string columnName = row["column_name"].ToString();
                // Contains is an exact, case-sensitive match against the dictionary name.
                // Configured keys that match no column are ignored, and keys are joined in column
                // order rather than configuration order.
                if (tab.Keys.Contains(columnName))
                {
                    sb.AppendFormat(" c.{0} = cu.{0}  and ",  columnName);
                }
            }
            string str = sb.ToString();

            if (str.EndsWith("and "))
            {
                // Turns " c.A = cu.A  and  c.B = cu.B  and " into " c.A = cu.A  and  c.B = cu.B
                // ".
                str =str.Substring(0,str.Length-"and ".Length);
            }
            return str;
        }

        private string GetInsertStr(SynTables tab,DataSet columnDs)
        {
            StringBuilder sb = new StringBuilder();
            // No column list is given, so the values rely on the slave table's column order
            // matching the master's column_id order.
            sb.AppendFormat( " insert values (");
            foreach (DataRow row in columnDs.Tables[0].Rows)
            {
                string columnName = row["column_name"].ToString();
                sb.AppendFormat("cu.{0} ,", columnName);
            }
            string str = sb.ToString();
            str = str.TrimEnd(new char[] { ',' });

            str = str + " )";
            return str;
        }

        private string GetCreateTabStr(SynTables tab, DataSet columnDs)
        {
            string slaveTempName = tab.TabName + "tpjz";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" create table " + slaveTempName);
            sb.AppendLine("(");
            foreach (DataRow row in columnDs.Tables[0].Rows)
            {
                string columnName = row["column_name"].ToString();
                string type = row["data_type"].ToString();
                int len=Convert .ToInt32(row["data_length"].ToString());
                // Character and RAW types get type(data_length), e.g. VARCHAR2(20); NUMBER gets its
                // precision and scale, e.g. NUMBER(10,2), and other types such as DATE stay bare.
                string size = type.Contains("CHAR") || type.Equals("RAW") ? "(" + len + ")"
                    : type.Equals("NUMBER") && row["data_precision"] != DBNull.Value ? "(" + row["data_precision"] + "," + row["data_scale"] + ")" : "";
                // Only the name, type and size go into each definition, so the staging table has
                // no defaults, NOT NULL constraints or keys.
                sb.AppendFormat(" {0} {1}{2},", columnName, type, size);
            }
            string str = sb.ToString();
            str = str.TrimEnd(new char[] { ',' });
            str = str + ")";
            return str;
        }

        private string GetInsertStr2(SynTables tab, DataRow row,DataSet columnDs)
        {
            string slaveTempName = tab.TabName + "tpjz";
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(" insert into {0} values (", slaveTempName);
            foreach (DataRow drow in columnDs.Tables[0].Rows)
            {
                string columnName = drow["column_name"].ToString();
                // Values are formatted under the invariant culture, dates as yyyy-MM-dd HH:mm:ss.
                object cell = row[columnName];
                string val = cell is DateTime ? ((DateTime)cell).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(cell, CultureInfo.InvariantCulture);
                string type = drow["data_type"].ToString();
                // The column's data type decides whether the text is emitted bare, wrapped in
                // to_date, or quoted.
                val = GetString(val, type);
                sb.AppendFormat(" {0} ,", val);
            }
            string str = sb.ToString();
            str = str.TrimEnd(new char[] { ',' });

            str = str + " )";
            return str;
        }

        private string GetString(string val,string type)
        {
            // A real empty string also becomes NULL, which is how Oracle treats an empty VARCHAR2
            // anyway.
            if (string.IsNullOrEmpty(val))
                return "NULL";
            // Type names are compared exactly, so a name such as TIMESTAMP(6) falls through to the
            // quoted branch.
            if (type.Equals("NUMBER"))
                return val;
            if (type.Equals("FLOAT"))
                return val;
            if (type.Equals("LONG"))
                return val;
            // This mask must match the .NET format used for DateTime cells in GetInsertStr2, so
            // the two must change together.
            if (type.Equals("DATE"))
                return string.Format("to_date('{0}','yyyy-mm-dd hh24:mi:ss')", val);
            // Types other than NUMBER, FLOAT, LONG and DATE are quoted, with embedded quotes doubled;
            // e.g. O'Neil becomes 'O''Neil'.
            return string.Format("'{0}'", val.Replace("'", "''"));
        }
    }
}
