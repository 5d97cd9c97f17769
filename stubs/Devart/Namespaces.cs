// Stand-in for Devart dotConnect for SQLite: compile shells, filled in by the database work.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;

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

    /// <summary>
    /// A SQLite connection.
    /// </summary>
    public class SQLiteConnection : DbConnection
    {
        private readonly System.Data.SQLite.SQLiteConnection _inner = new System.Data.SQLite.SQLiteConnection();

        public override string ConnectionString { get { return _inner.ConnectionString; } set { _inner.ConnectionString = value; } }
        public override string Database { get { return _inner.Database; } }
        public override string DataSource { get { return _inner.DataSource; } }
        public override string ServerVersion { get { return _inner.ServerVersion; } }
        public override System.Data.ConnectionState State { get { return _inner.State; } }
        public override void ChangeDatabase(string databaseName) { _inner.ChangeDatabase(databaseName); }
        public override void Close() { _inner.Close(); }
        public override void Open() { _inner.Open(); }
        protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel) { return _inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return _inner.CreateCommand(); }
    }
}

namespace Devart.Data.SQLite.Entity
{
    /// <summary>
    /// The provider's invariant name, as the migrations configuration registers its generator.
    /// </summary>
    public static class SQLiteConnectionInfo
    {
        public const string InvariantName = "Devart.Data.SQLite";
    }
}

namespace Devart.Data.SQLite.Entity.Migrations
{
    /// <summary>
    /// Writes SQLite SQL for migration operations.
    /// </summary>
    public class SQLiteEntityMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            throw new System.NotImplementedException();
        }
    }
}
