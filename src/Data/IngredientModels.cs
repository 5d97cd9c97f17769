/*
 * Maps the ingredients and units tables of a SQLite database to Entity Framework entities, through
 * a context whose connection is built from the static Location path.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Devart.Data.SQLite;
using System.Data.Entity;

namespace Paprika.Data {
    public class IngredientContext : DbContext {
        public DbSet<Ingredient> Ingredients { get; set; }
        public DbSet<Unit> Units { get; set; }
        /// <summary>
        /// Must be set before a context is constructed, because each new context reads it when
        /// building its connection string.
        /// </summary>
        public static string Location { get; set; }

        /// <summary>
        /// With FailIfMissing off, a missing file at Location does not make the open fail. The true
        /// argument lets the context own the connection and dispose it together with itself.
        /// </summary>
        public IngredientContext()
            : base(new SQLiteConnection() {
                ConnectionString = new SQLiteConnectionStringBuilder() {
                    DataSource = Location,
                    FailIfMissing = false
                }.ConnectionString
            },
            true
            ) {
        }
    }

    [Table("ingredients")]
    public class Ingredient {
        /// <summary>
        /// The Column attributes bind each property to the table's own column names, such as _id
        /// for the key.
        /// </summary>
        [Column("_id")]
        public virtual int Id { get; set; }
        [Column("aisle")]
        public virtual string Aisle { get; set; }
        [Column("name")]
        public virtual string Name { get; set; }
        [Column("pluralized")]
        public virtual string Pluralized { get; set; }
    }

    [Table("units")]
    public class Unit {
        [Column("_id")]
        public virtual int Id { get; set; }
        [Column("canonical")]
        public virtual string Canonical { get; set; }
        [Column("name")]
        public virtual string Name { get; set; }
        [Column("pluralized")]
        public virtual string Pluralized { get; set; }
    }
}
