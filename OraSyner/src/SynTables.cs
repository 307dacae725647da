/*
 * Holds one configured table: its name as read from the config, and the key column names that the
 * MERGE uses to match rows; both properties are plain get/set without checks.
 */
using System.Collections.Generic;

namespace OraSyner
{
    /// <summary>
    /// 同步表的配置
    /// </summary>
    public class SynTables
    {
        //表名
        private string tabName;
        /// <summary>
        /// 表名
        /// </summary>
        public string TabName
        {
            get { return tabName; }
            set { tabName = value; }
        }
        /// <summary>
        /// 该表的主键
        /// </summary>
        private List<string> _keys;

        public List<string> Keys
        {
            get { return _keys; }
            set { _keys = value; }
        }
    }
}
