// Stand-in for Devart dotConnect for SQLite's SQLiteConnectionInfo: the provider's invariant name.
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
