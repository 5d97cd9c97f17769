// Stand-in for Devart dotConnect for SQLite's SQLiteConnectionStringBuilder: the two keys the
// program sets, written as System.Data.SQLite reads them.
using System.Data.Common;

namespace Devart.Data.SQLite
{
    /// <summary>
    /// The connection string of a SQLite connection.
    /// </summary>
    public class SQLiteConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return ContainsKey("Data Source") ? (string)this["Data Source"] : null; }
            set { this["Data Source"] = value; }
        }

        public bool FailIfMissing
        {
            get { return ContainsKey("FailIfMissing") && bool.Parse(this["FailIfMissing"].ToString()); }
            set { this["FailIfMissing"] = value; }
        }
    }
}
