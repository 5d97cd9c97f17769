// Stand-in for Devart dotConnect for SQLite's migration SQL generator: writes SQLite SQL for the
// migration operations the program's migrations use, without the "dbo." schema.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;

namespace Devart.Data.SQLite.Entity.Migrations
{
    /// <summary>
    /// Writes SQLite SQL for migration operations. A table's foreign keys are written into its
    /// CREATE TABLE, as SQLite cannot add them later; an index name is prefixed with its table's,
    /// as SQLite's index names are per database.
    /// </summary>
    public class SQLiteEntityMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            ProviderManifest = SQLiteEntityProviderServices.Instance.GetProviderManifest(providerManifestToken);
            var operations = migrationOperations.ToList();
            var created = operations.OfType<CreateTableOperation>().Select(t => t.Name).ToList();
            var foreignKeys = operations.OfType<AddForeignKeyOperation>().ToList();
            var statements = new List<MigrationStatement>();

            foreach (var operation in operations)
            {
                if (operation is CreateTableOperation)
                    statements.Add(Statement(CreateTable((CreateTableOperation)operation, foreignKeys)));
                else if (operation is AddForeignKeyOperation && created.Contains(((AddForeignKeyOperation)operation).DependentTable))
                    continue;
                else if (operation is CreateIndexOperation)
                    statements.Add(Statement(CreateIndex((CreateIndexOperation)operation)));
                else if (operation is AddColumnOperation)
                    statements.Add(Statement(string.Format("ALTER TABLE {0} ADD COLUMN {1}", Name(((AddColumnOperation)operation).Table), Column(((AddColumnOperation)operation).Column, true))));
                else if (operation is DropColumnOperation)
                    statements.Add(Statement(string.Format("ALTER TABLE {0} DROP COLUMN {1}", Name(((DropColumnOperation)operation).Table), Name(((DropColumnOperation)operation).Name))));
                else if (operation is RenameColumnOperation)
                    statements.Add(Statement(string.Format("ALTER TABLE {0} RENAME COLUMN {1} TO {2}", Name(((RenameColumnOperation)operation).Table), Name(((RenameColumnOperation)operation).Name), Name(((RenameColumnOperation)operation).NewName))));
                else if (operation is SqlOperation)
                    statements.Add(new MigrationStatement { Sql = ((SqlOperation)operation).Sql, SuppressTransaction = ((SqlOperation)operation).SuppressTransaction });
                else if (operation is HistoryOperation)
                    statements.AddRange(((HistoryOperation)operation).CommandTrees.Select(t => Statement(Insert((DbInsertCommandTree)t))));
                else
                    throw new NotSupportedException("SQLite migrations do not support " + operation.GetType().Name + ".");
            }

            return statements;
        }

        private string CreateTable(CreateTableOperation table, List<AddForeignKeyOperation> foreignKeys)
        {
            var parts = table.Columns.Select(c => Column(c, false)).ToList();
            if (!table.Columns.Any(c => c.IsIdentity))
                parts.Add("PRIMARY KEY (" + string.Join(", ", table.PrimaryKey.Columns.Select(Name)) + ")");
            foreach (var foreignKey in foreignKeys.Where(k => k.DependentTable == table.Name))
            {
                parts.Add(string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2})",
                    string.Join(", ", foreignKey.DependentColumns.Select(Name)), Name(foreignKey.PrincipalTable), string.Join(", ", foreignKey.PrincipalColumns.Select(Name))));
            }
            return "CREATE TABLE " + Name(table.Name) + " (" + string.Join(", ", parts) + ")";
        }

        private string CreateIndex(CreateIndexOperation index)
        {
            return string.Format("CREATE {0}INDEX {1} ON {2} ({3})",
                index.IsUnique ? "UNIQUE " : "", Name(Unqualified(index.Table) + "_" + index.Name), Name(index.Table), string.Join(", ", index.Columns.Select(Name)));
        }

        /// <summary>
        /// An identity column is SQLite's row id. A NOT NULL column added to a table takes its type's
        /// default, which SQLite gives the existing rows.
        /// </summary>
        private string Column(ColumnModel column, bool added)
        {
            if (column.IsIdentity)
                return Name(column.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
            var sql = Name(column.Name) + " " + (column.StoreType ?? ProviderManifest.GetStoreType(column.TypeUsage).EdmType.Name);
            if (column.IsNullable == false)
                sql += " NOT NULL";
            if (column.DefaultValueSql != null)
                sql += " DEFAULT (" + column.DefaultValueSql + ")";
            else if (column.DefaultValue != null || (added && column.IsNullable == false))
                sql += " DEFAULT " + Literal(column.DefaultValue ?? column.ClrDefaultValue);
            return sql;
        }

        private string Insert(DbInsertCommandTree tree)
        {
            var table = ((DbScanExpression)tree.Target.Expression).Target;
            var clauses = tree.SetClauses.Cast<DbSetClause>().ToList();
            return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Name(table.Table ?? table.Name),
                string.Join(", ", clauses.Select(c => Name(((DbPropertyExpression)c.Property).Property.Name))),
                string.Join(", ", clauses.Select(c => Literal(c.Value is DbConstantExpression ? ((DbConstantExpression)c.Value).Value : null))));
        }

        private static MigrationStatement Statement(string sql)
        {
            return new MigrationStatement { Sql = sql };
        }

        /// <summary>
        /// Quotes a table or column name, without its schema.
        /// </summary>
        private static string Name(string name)
        {
            return "\"" + Unqualified(name) + "\"";
        }

        private static string Unqualified(string name)
        {
            return name.Substring(name.IndexOf('.') + 1);
        }

        private static string Literal(object value)
        {
            if (value == null)
                return "NULL";
            if (value is byte[])
                return "X'" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is DateTime)
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
            if (value is string)
                return "'" + ((string)value).Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
