// Stand-in for Devart dotConnect for SQLite's SQLiteProviderFactory: the ADO.NET factory
// registered under the invariant name "Devart.Data.SQLite"; it makes the stand-in's connections and
// commands, and System.Data.SQLite's parameters.
using System.Data.Common;

namespace Devart.Data.SQLite
{
    /// <summary>
    /// Creates the provider's ADO.NET objects.
    /// </summary>
    public sealed class SQLiteProviderFactory : DbProviderFactory
    {
        public static readonly SQLiteProviderFactory Instance = new SQLiteProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new SQLiteConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SQLiteCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new System.Data.SQLite.SQLiteParameter();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new SQLiteConnectionStringBuilder();
        }
    }
}
