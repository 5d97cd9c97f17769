// Stand-in for Devart dotConnect for SQLite's SQLiteTransaction: hands on to a System.Data.SQLite
// transaction and reports the stand-in connection as its own.
using System.Data;
using System.Data.Common;

namespace Devart.Data.SQLite
{
    /// <summary>
    /// A transaction of a SQLite connection.
    /// </summary>
    public class SQLiteTransaction : DbTransaction
    {
        private readonly SQLiteConnection _connection;
        internal readonly System.Data.SQLite.SQLiteTransaction Inner;

        internal SQLiteTransaction(SQLiteConnection connection, System.Data.SQLite.SQLiteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        // A finished transaction has no connection.
        protected override DbConnection DbConnection { get { return Inner.Connection == null ? null : _connection; } }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
