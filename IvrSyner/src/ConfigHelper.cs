/*
 * Reads the XML configuration kept in the application's base directory and turns it into the
 * master and slave connection strings and the list of tables to sync. Every getter runs a relative
 * XPath against the root element of the document held in memory, so the root element may have any
 * name. Edits to the file after construction are not seen by that instance.
 */
using System;
using System.Collections.Generic;
using System.Xml;
namespace IvrSyner
{
    /// <summary>
    /// Reads IvrSyner.cfg once per instance; the file is loaded in the constructor, so a
    /// missing or malformed file throws when the object is created.
    /// </summary>
    public class ConfigHelper
    {
        private XmlDocument doc;
        /// <summary>
        /// The base directory's trailing backslash is trimmed before one is added back, so exactly
        /// one separator comes before the file name.
        /// </summary>
        private string cfgPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + @"\IvrSyner.cfg";
        public ConfigHelper()
        {
            doc = new XmlDocument();
            doc.Load(cfgPath);
        }

        /// <summary>
        /// 获取数据库连接字符串
        /// </summary>
        public string GetMasterConnectionStr()
        {
            XmlElement root = doc.DocumentElement;
            string selectNode = "servers/master";
            // SelectSingleNode returns the first match, so only the first servers/master element
            // is used if there are several.
            XmlNode node = root.SelectSingleNode(selectNode);
            if (node == null)
            {
                throw new Exception("没有主服务器节点配置:" + selectNode);
            }
            // Only trailing whitespace is removed; leading whitespace in the element text stays in
            // the connection string.
            return node.InnerText.TrimEnd();
        }
        public string GetSlaveConnectionStr()
        {
            XmlElement root = doc.DocumentElement;
            string selectNode = "servers/slave";
            XmlNode node = root.SelectSingleNode(selectNode);
            if (node == null)
            {
                throw new Exception("没有从服务器节点配置:" + selectNode);
            }
            return node.InnerText.TrimEnd();
        }
        /// <summary>
        /// Each syntables/table element becomes one SynTables, taking its name attribute and its
        /// key children in document order, with each key text trimmed on both sides. A table
        /// element with no key children gets an empty list.
        /// </summary>
        public List<SynTables> GetSynTables()
        {
            List<SynTables> syns = new List<SynTables>();
            XmlElement root = doc.DocumentElement;
            string selectNode = "syntables/table";
            XmlNodeList nodes = root.SelectNodes(selectNode);
            if (nodes == null)
            {
                throw new Exception("没有要同步的数据表节点配置:" + selectNode);
            }

            foreach (XmlNode node in nodes)
            {
                SynTables tab = new SynTables();
                string name = node.Attributes["name"].Value;
                tab.TabName = name;
                List<string> names = new List<string>();
                XmlNodeList keys = node.SelectNodes("key");
                foreach (XmlNode keynode in keys)
                {
                    string keyName = keynode.InnerText.Trim();
                    names.Add(keyName);
                }
                tab.Keys = names;
                syns.Add(tab);
            }
            return syns;
        }
    }
}
