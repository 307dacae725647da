/*
 * Copies the rows of each configured table from the master Oracle database into the same-named
 * table on the slave. For each table, Syn reads the column list from the master's user_tab_columns
 * and creates a staging table on the slave named with a tpjz suffix. SynSlaveTable then reads
 * every master row, turns each into a literal INSERT into the staging table, and appends one MERGE
 * that updates slave rows matching on the key columns and inserts the rest. That batch runs
 * through ExecuteSqlTran on the slave, and the staging table is dropped afterwards whether or not
 * those steps succeeded. Connection strings and the table list all come from the one ConfigHelper
 * held by the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LTP.DBUtility;
using System.Data;
using System.Reflection;
using System.Globalization;
using LogHelpler;

namespace OraSyner
{
    /// <summary>
    /// Oracle数据库同步操作类
    /// 
    /// 
    /// 使用语法
    /// MERGE INTO c
    ///USING (select 1 as "ID",5 as name from dual) cu
    ///ON (c.ID = cu.ID)
    ///WHEN MATCHED THEN   
    ///  update set c.name = cu.name
    ///When not matched then
    ///  insert (id, name) values (cu.id, cu.name)
    /// </summary>
    public class OracleHelper
    {
        //日志操作类
        Loger log = new Loger(MethodBase.GetCurrentMethod().DeclaringType); 
        /// <summary>
        /// 配置文件操作类
        /// </summary>
        private ConfigHelper cfg = new ConfigHelper(); 
        /// <summary>
        /// 获取某个表的结构
        /// </summary>
        /// <param name="tabName"></param>
        /// <returns></returns>
        private DataSet GetColumnsOfTable(string tabName)
        {
            // Column metadata is always read from the master and ordered by column_id, so every
            // builder below walks columns in definition order; table_name is compared exactly, so
            // the configured name must be in the case Oracle stores it.
            string conStr = cfg.GetMasterConnectionStr();
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(@" select column_id, column_name, data_type, data_length,
            data_precision, data_scale,nullable,data_default from user_tab_columns where
            table_name = '{0}' order by column_id", tabName == null ? null : tabName.Replace("'", "''"));
            log.LogDebug(sb.ToString());
            return LTP.DBUtility.OracleHelper.Query(conStr, sb.ToString());
        }
        /// <summary>
        /// 获取同步的源数据
        /// </summary>
        /// <param name="tabName"></param>
        /// <returns></returns>
        private DataSet GetSourceData(string tabName)
        {
            string conStr = cfg.GetMasterConnectionStr();
            StringBuilder sb = new StringBuilder();
            // Reads every row of the master table, with the table name placed into the SQL as
            // written in the config.
            sb.AppendFormat("select * from {0}", tabName);
            return LTP.DBUtility.OracleHelper.Query(conStr, sb.ToString());
        }
        /// <summary>
        ///  同步数据表
        /// </summary>
        public void Syn()
        {
            // The slave connection is used to create, fill, merge and drop the staging table; all
            // reads go to the master through the helper methods.
            string conStr = cfg.GetSlaveConnectionStr();
            List<SynTables> synTabs = cfg.GetSynTables();
            log.Log("\r\n----------------------------开始-------------------------");
            foreach (var item in synTabs)
            {
                log.Log("开始同步数据表" + item.TabName);               
                // For a table T1 this gives T1tpjz; Oracle folds the unquoted name to upper case
                // when it creates the table.
                string newtab = item.TabName + "tpjz";
                bool failed = false;
                try
                {
                    //获取要同步的表的结构构建DataSet
                    DataSet columnDs = GetColumnsOfTable(item.TabName);
                    //构建创建临时表的字符串
                    string createTabStr = GetCreateTabStr(item, columnDs);
                    log.LogDebug("开始创建临时表:" + createTabStr);
                    //创建临时表
                    LTP.DBUtility.OracleHelper.ExecuteNonQuery(conStr, createTabStr);
                    //同步临时表数据
                    SynSlaveTable(item, conStr);
                    log.Log("同步数据表结束" + item.TabName);
                }
                catch
                {
                    failed = true;
                    // Rethrowing means a failure on one table ends the loop, so later tables in
                    // the list are not synchronized in this run.
                    throw;
                }
                finally
                {
                    //删除临时表
                    string droptab = " drop table " + newtab;
                    log.LogDebug("开始删除临时表:" + droptab);
                    // This runs even when creation failed; after a failure a drop error is passed
                    // over so the original exception stands.
                    try
                    {
                        LTP.DBUtility.OracleHelper.ExecuteNonQuery(conStr, droptab);
                    }
                    catch
                    {
                        // When the table's sync succeeded, a failure to drop the staging table
                        // still propagates and stops the loop.
                        if (!failed) throw;
                    }
                }
            }
            // Reached only when every configured table finished without an exception.
            log.Log("--------------------------------结束---------------------\r\n");
        }
        /// <summary>
        /// 同步某个表
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="conStr"></param>
        private void SynSlaveTable(SynTables tab, string conStr)
        {
            //操作语句集合
            List<string> execList = new List<string>(); 
            log.LogDebug(tab.TabName);
            foreach (var item in tab.Keys)
            {
                log.LogDebug(item);
            }
            //获取主服务器的数据集合
            DataSet sourceDs = GetSourceData(tab.TabName);
            // When the master table is empty or the query returns no table, no statements are
            // built and the empty list is still passed to ExecuteSqlTran below.
            if (sourceDs.Tables.Count > 0 && sourceDs.Tables[0].Rows.Count > 0)
            {
                //获取该数据表的结构
                DataSet columnDs = GetColumnsOfTable(tab.TabName);
                //构建同步语句
                execList = GetExeStr(tab, sourceDs, columnDs, conStr);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("-----------------------------------------------------------------开始----------------------------------------------------");
            foreach (var item in execList)
            {
                sb.Append(item+"\r\n");
            }
            sb.Append("-----------------------------------------------------------------结束----------------------------------------------------");
            log.LogDebug(sb.ToString());
            //批量执行SQL语句
            LTP.DBUtility.OracleHelper.ExecuteSqlTran(conStr, execList);
        }
        /// <summary>
        /// 构建同步的字符串
        ///  语句创建分两步
        ///    1 先把目标DataSet插入到创建的临时表中
        ///    2 然后构建同步的DataSet
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        private List<string> GetExeStr(SynTables tab, DataSet ds, DataSet columnDs, string conStr)
        {
            string newTab = tab.TabName + "tpjz";
            List<string> exeList = new List<string>();
            // One INSERT per master row, so a table with 1,000 rows yields 1,001 statements, the
            // last being the MERGE.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string s = GetInsertStr2(tab, row, columnDs);
                exeList.Add(s);
            }
            //条件
            string onString = GetWhereStr(tab, columnDs);
            //更新string
            string updateString = GetUpdateStr(tab, columnDs, onString);
            //插入string
            string insertStr = GetInsertStr(tab, columnDs);

            StringBuilder sb = new StringBuilder();
            // Alias c is the slave table and cu the staging copy; the ON condition compares key
            // columns, the update sets every other column, and the insert writes all columns by
            // position.
            sb.AppendFormat(
              @"
                MERGE INTO {0} c
                USING {1}  cu ON ( {2} )
                WHEN MATCHED then
                {3}
                WHEN NOT MATCHED THEN
                {4}
              ", tab.TabName, newTab, onString, updateString, insertStr);
            exeList.Add(sb.ToString());

            return exeList;
        }
        /// <summary>
        /// 构建更新语句
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="columnDs"></param>
        /// <param name="onStr"></param>
        private string GetUpdateStr(SynTables tab, DataSet columnDs, string onStr)
        {
            StringBuilder sb = new StringBuilder();
            // Key columns are left out because Oracle MERGE cannot update columns referenced in
            // the ON clause; for columns ID, NAME, AGE with key ID this yields update set c.NAME =
            // cu.NAME , c.AGE = cu.AGE followed by the where clause.
            sb.Append("update set");
            foreach (DataRow col in columnDs.Tables[0].Rows)
            {
                string name = col["column_name"].ToString();
                // A key written in a different case from column_name is not found here and is
                // treated as an ordinary updated column.
                if (!tab.Keys.Contains(name))
                {
                    sb.AppendFormat(" c.{0} = cu.{0} ,", name);
                }
            }
            string s = sb.ToString().TrimEnd(',');
            // The WHERE repeats the ON condition, which always holds for matched rows.
            s += " where " + onStr;
            return s;
        }
        /// <summary>
        /// 构建On语句
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="columnDs"></param>
        /// <returns></returns>
        private string GetWhereStr(SynTables tab, DataSet columnDs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataRow col in columnDs.Tables[0].Rows)
            {
                string name = col["column_name"].ToString();
                if (tab.Keys.Contains(name))
                {
                    // Only configured keys that name a real column contribute; a key with no
                    // matching column is ignored, and if none match the returned string is empty.
                    sb.AppendFormat(" c.{0} = cu.{0}  and ", name);
                }
            }
            //把最后一个and去除
            string s = sb.ToString();
            if (s.EndsWith("and "))
            {
                // Strips the trailing "and ", so " c.ID = cu.ID  and  c.NO = cu.NO  and " ends
                // with the second comparison.
                s = s.Substring(0, s.Length - "and ".Length);
            }
            return s;
        }
        /// <summary>
        /// 构建插入语句
        /// </summary>
        /// <param name="tab"></param>
        /// <returns></returns>
        private string GetInsertStr(SynTables tab, DataSet columnDs)
        {
            StringBuilder sb = new StringBuilder();
            // No column list is given, so values go in by position, which relies on the slave
            // table having the master's columns in column_id order.
            sb.AppendFormat(" insert values (");
            foreach (DataRow col in columnDs.Tables[0].Rows)
            {
                string name = col["column_name"].ToString();

                sb.AppendFormat("cu.{0} ,", name);
            }
            // Trimming the last comma and appending the bracket turns columns ID and NAME into "
            // insert values (cu.ID ,cu.NAME  )".
            string s = sb.ToString().TrimEnd(',');
            s += " )";
            return s;
        }
        /// <summary>
        /// 构建创建临时表的语句
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="columnDs"></param>
        /// <returns></returns>
        private string GetCreateTabStr(SynTables tab, DataSet columnDs)
        {
            string newTab = tab.TabName + "tpjz";
            StringBuilder sb = new StringBuilder();
            // The staging table copies only column names and types, with no constraints, keys,
            // defaults or nullability.
            sb.AppendLine(" create table "+newTab);
            sb.AppendLine("(");
            foreach (DataRow row in columnDs.Tables[0].Rows)
            {
                string colName = row["column_name"].ToString();
                string typeName = row["data_type"].ToString();
                // data_length is the byte size, so only character and RAW types take it; NUMBER
                // takes its precision and scale, e.g. NUMBER(10,2), and types such as DATE none.
                int length = Convert.ToInt32(row["data_length"].ToString());
                // VARCHAR2 with data_length 50 becomes VARCHAR2(50); a NUMBER whose data_precision
                // is NULL takes no size, so it stays plain NUMBER.
                string size = typeName.Contains("CHAR") || typeName.Equals("RAW") ? "(" + length + ")"
                    : typeName.Equals("NUMBER") && row["data_precision"] != DBNull.Value ? "(" + row["data_precision"] + "," + row["data_scale"] + ")" : "";
                sb.AppendFormat(" {0} {1}{2},", colName, typeName, size);
            }
            // Removing the final comma before the closing bracket leaves " ID NUMBER(10,0), NAME
            // VARCHAR2(50)" as the column list.
            string sqlStr = sb.ToString().TrimEnd(',');
            return sqlStr + ")";
        }
        /// <summary>
        /// 构建插入语句
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="columnDs"></param>
        /// <returns></returns>
        private string GetInsertStr2(SynTables tab, DataRow row, DataSet columnDs)
        {
            string newTab = tab.TabName + "tpjz";
            StringBuilder sb = new StringBuilder();
            // Values go in by position, in column_id order, which matches the staging table
            // GetCreateTabStr built from the same metadata.
            sb.AppendFormat(" insert into {0} values (",newTab);
            foreach (DataRow col in columnDs.Tables[0].Rows)
            {
                string name = col["column_name"].ToString();
                // Values are formatted under the invariant culture, so DBNull becomes an empty
                // string and dates are written as yyyy-MM-dd HH:mm:ss.
                object cell = row[name];
                string value = cell is DateTime ? ((DateTime)cell).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(cell, CultureInfo.InvariantCulture);
                string colType = col["data_type"].ToString();
                value = GetString(value,colType);
                sb.AppendFormat(" {0} ,", value);
            }
            string s = sb.ToString().TrimEnd(',');
            s += " )";
            return s;
        }
        /// <summary>
        /// 根据类型获取适合于SQL的语句
        /// </summary>
        /// <param name="val"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private string GetString(string val, string type)
        {
            // Only these three type names are emitted bare; DATE goes through to_date and every
            // other type becomes a quoted string literal.
            bool isNumeric = type.Equals("NUMBER") || type.Equals("FLOAT") || type.Equals("LONG");
            if (isNumeric && string.IsNullOrEmpty(val))
            {
                // An empty string here comes from a DBNull cell, so NULL numeric values are
                // written as the keyword null rather than an empty literal.
                return "null";
            }
            if (type.Equals("NUMBER"))
            {
                // Numbers come from invariant formatting, e.g. 12.5 with a dot, which Oracle reads
                // as a numeric literal.
                return val;
            }
            else if (type.Equals("FLOAT"))
            {
                return val;
            }
            else if (type.Equals("LONG"))
            {
                return val;
            }
            else if (type.Equals("DATE"))
            {
                // The mask matches the yyyy-MM-dd HH:mm:ss text produced for DateTime cells; a
                // NULL date arrives as an empty string and to_date of an empty string gives NULL
                // in Oracle.
                return string.Format("to_date('{0}','yyyy-mm-dd hh24:mi:ss')", val);
            }
            else
                return string.Format("'{0}'", val == null ? null : val.Replace("'", "''"));
        }
    }
}
