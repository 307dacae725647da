/*
 * Loads an XML config file named OraSyner.cfg from the application's base directory once, at
 * construction, and answers every query from that in-memory document. Two methods read the master
 * and slave connection strings from servers/master and servers/slave under the root element. A
 * third builds the list of tables to synchronize from syntables/table elements, each with a name
 * attribute and any number of key children. Edits to the file after construction are not seen by
 * an existing instance.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace OraSyner
{
    /// <summary>
    /// 配置文件操作类
    /// </summary>
    public class ConfigHelper
    {
        //配置xml文档
        private XmlDocument doc;
        //配置文件的路径
        private string cfgPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(new char[] { '\\' }) + "\\OraSyner.cfg";
        /// <summary>
        /// 配置文件操作类
        /// </summary>
        public ConfigHelper()
        {
            doc = new XmlDocument();
            // Load throws if the file is missing or not well-formed XML, so no ConfigHelper can be
            // created without a readable config.
            doc.Load(cfgPath);
        }
        /// <summary>
        /// 获取主数据库的连接字符串
        /// </summary>
        /// <returns></returns>
        public string GetMasterConnectionStr()
        {
            XmlElement root = doc.DocumentElement;
            string xmlPath = "servers/master";
            XmlNode node = root.SelectSingleNode(xmlPath);
            if (node == null)
            {
                throw new Exception("没有主服务器节点配置:" + xmlPath);
            }
            // Only trailing whitespace is trimmed; leading whitespace in the element text stays in
            // the connection string.
            return node.InnerText.TrimEnd();
        }
        /// <summary>
        /// 获取从数据库的连接字符串
        /// </summary>
        /// <returns></returns>
        public string GetSlaveConnectionStr()
        {
            XmlElement root = doc.DocumentElement;
            string xmlPath = "servers/slave";
            XmlNode node = root.SelectSingleNode(xmlPath);
            if (node == null)
            {
                throw new Exception("没有从服务器节点配置:" + xmlPath);
            }
            return node.InnerText.TrimEnd();
        }
        /// <summary>
        /// 获取要同步的表集合
        /// </summary>
        /// <returns></returns>
        public List<SynTables> GetSynTables()
        {
            List<SynTables> synList = new List<SynTables>();
            XmlElement root = doc.DocumentElement;
            string xmlPath = "syntables/table";
            XmlNodeList tablist = root.SelectNodes(xmlPath);
            if (tablist == null)
            {
                throw new Exception("没有要同步的数据表节点配置:" + xmlPath);
            }
            foreach (XmlNode tabNode in tablist)
            {
                SynTables st = new SynTables();
                string name = tabNode.Attributes["name"].Value;
                st.TabName = name;
                List<string> keys = new List<string>();
                XmlNodeList nodes = tabNode.SelectNodes("key");
                foreach (XmlNode key in nodes)
                {
                    // Key text must match the column_name values read from Oracle exactly, because
                    // the statement builders compare them with a case-sensitive List.Contains.
                    string strKey = key.InnerText.Trim();
                    keys.Add(strKey);
                }
                st.Keys = keys;
                synList.Add(st);
            }
            return synList;
        }
    }
}
