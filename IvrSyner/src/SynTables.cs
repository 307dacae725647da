using System.Collections.Generic;

namespace IvrSyner
{
    /// <summary>
    /// One configured table: the table's name and the key column names that the merge uses to match
    /// slave rows to master rows.
    /// </summary>
    public class SynTables
    {
        string tabName;
        public string TabName
        {
            get { return tabName; }
            set { tabName = value; }
        }

        List<string> _keys;
        public List<string> Keys
        {
            get { return _keys; }
            set { _keys = value; }
        }
    }
}
