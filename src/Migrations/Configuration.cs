/*
 * Configures Entity Framework migrations for PaprikaContext. Automatic migrations are off, so
 * schema changes need explicit migrations. SQL comes from the Devart SQLite generator, and seeding
 * adds nothing.
 */
using System.Data.Entity.Migrations;
using Paprika.Data;
using Devart.Data.SQLite.Entity;
using Devart.Data.SQLite.Entity.Migrations;

namespace Paprika.Migrations
{
    using System.Data.Entity;

    internal sealed class Configuration : DbMigrationsConfiguration<PaprikaContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            this.SetSqlGenerator(SQLiteConnectionInfo.InvariantName, new SQLiteEntityMigrationSqlGenerator());
        }

        protected override void Seed(Paprika.Data.PaprikaContext context)
        {
        }
    }
}
