// Stand-in for Devart dotConnect for SQLite's SQLiteConnection: a connection that hands every call
// on to a System.Data.SQLite connection, and names this stand-in's factory as its own, so that
// Entity Framework reaches the provider registered as "Devart.Data.SQLite".
using System.Data;
using System.Data.Common;

namespace Devart.Data.SQLite
{
    /// <summary>
    /// A SQLite connection.
    /// </summary>
    public class SQLiteConnection : DbConnection
    {
        internal readonly System.Data.SQLite.SQLiteConnection Inner = new System.Data.SQLite.SQLiteConnection();

        public SQLiteConnection()
        {
            Inner.StateChange += (sender, e) => OnStateChange(e);
        }

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override int ConnectionTimeout { get { return Inner.ConnectionTimeout; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        protected override DbProviderFactory DbProviderFactory { get { return SQLiteProviderFactory.Instance; } }

        public override void ChangeDatabase(string databaseName)
        {
            Inner.ChangeDatabase(databaseName);
        }

        public override void Close()
        {
            Inner.Close();
        }

        public override void Open()
        {
            Inner.Open();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SQLiteTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SQLiteCommand(Inner.CreateCommand()) { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
