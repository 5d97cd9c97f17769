// Stand-in for Devart dotConnect for SQLite's SQLiteCommand: hands on to a System.Data.SQLite
// command, taking the stand-in connection and transaction for its own.
using System.Data;
using System.Data.Common;

namespace Devart.Data.SQLite
{
    /// <summary>
    /// A SQL statement run on a SQLite connection.
    /// </summary>
    public class SQLiteCommand : DbCommand
    {
        private readonly System.Data.SQLite.SQLiteCommand _inner;
        private SQLiteConnection _connection;
        private SQLiteTransaction _transaction;

        public SQLiteCommand()
            : this(new System.Data.SQLite.SQLiteCommand())
        {
        }

        internal SQLiteCommand(System.Data.SQLite.SQLiteCommand inner)
        {
            _inner = inner;
        }

        public override string CommandText { get { return _inner.CommandText; } set { _inner.CommandText = value; } }
        public override int CommandTimeout { get { return _inner.CommandTimeout; } set { _inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return _inner.CommandType; } set { _inner.CommandType = value; } }
        public override bool DesignTimeVisible { get { return _inner.DesignTimeVisible; } set { _inner.DesignTimeVisible = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return _inner.UpdatedRowSource; } set { _inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SQLiteConnection)value;
                _inner.Connection = _connection == null ? null : _connection.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set
            {
                _transaction = (SQLiteTransaction)value;
                _inner.Transaction = _transaction == null ? null : _transaction.Inner;
            }
        }

        public override void Cancel()
        {
            _inner.Cancel();
        }

        public override int ExecuteNonQuery()
        {
            return _inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return _inner.ExecuteScalar();
        }

        public override void Prepare()
        {
            _inner.Prepare();
        }

        /// <summary>
        /// Parameters made here, and the collection that DbParameterCollection returns, are
        /// System.Data.SQLite's types in this stub, whereas Devart's provider makes its own
        /// SQLiteParameter and SQLiteParameterCollection.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            return _inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return _inner.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
