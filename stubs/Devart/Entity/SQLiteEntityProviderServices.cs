// Stand-in for Devart dotConnect for SQLite's Entity Framework 6 provider services: hands the work
// on to System.Data.SQLite.EF6's provider services, with commands that run on the stand-in
// connection. A database is a file, created empty; its tables come from the migrations.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;

namespace Devart.Data.SQLite.Entity
{
    /// <summary>
    /// The Entity Framework provider registered under <see cref="SQLiteConnectionInfo.InvariantName"/>.
    /// </summary>
    public sealed class SQLiteEntityProviderServices : DbProviderServices
    {
        /// <summary>
        /// The manifest token of every connection: the stored models do not depend on a file's path.
        /// </summary>
        public const string ManifestToken = "SQLite";

        public static readonly SQLiteEntityProviderServices Instance = new SQLiteEntityProviderServices();

        private static readonly DbProviderServices Inner = (DbProviderServices)((IServiceProvider)System.Data.SQLite.EF6.SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        private SQLiteEntityProviderServices()
        {
            SQLiteFunctions.Register();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return new CommandDefinition(Inner.CreateCommandDefinition(providerManifest, commandTree));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Inner.GetProviderManifest(manifestToken);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder(connection.ConnectionString) { FailIfMissing = true };
            using (var probe = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString))
            {
                try
                {
                    probe.Open();
                    return true;
                }
                catch (System.Data.SQLite.SQLiteException)
                {
                    return false;
                }
            }
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            using (var create = new System.Data.SQLite.SQLiteConnection(connection.ConnectionString))
            {
                create.Open();
            }
        }

        /// <summary>
        /// Makes System.Data.SQLite's commands as stand-in commands, which take the stand-in connection.
        /// </summary>
        private class CommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition _inner;

            public CommandDefinition(DbCommandDefinition inner)
            {
                _inner = inner;
            }

            public override DbCommand CreateCommand()
            {
                return new SQLiteCommand((System.Data.SQLite.SQLiteCommand)_inner.CreateCommand());
            }
        }
    }
}
