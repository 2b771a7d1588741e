using System;
using System.Data;
using System.Data.SqlClient;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    /// <summary>
    /// Wraps the SqlTransaction of a DataAccessBase. A nested transaction shares the outer one:
    /// committing it does nothing, rolling it back rolls back the outer transaction.
    /// </summary>
    public class DataAccessTransaction : IDbTransaction
    {
        private readonly DataAccessTransaction _outer;
        private bool _ended;

        public DataAccessTransaction(SqlTransaction inner)
        {
            Inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        private DataAccessTransaction(DataAccessTransaction outer)
        {
            _outer = outer;
            Inner = outer.Inner;
        }

        public SqlTransaction Inner { get; private set; }

        public event EventHandler Committed;

        public event EventHandler RolledBack;

        public IDbConnection Connection
        {
            get { return Inner.Connection; }
        }

        public IsolationLevel IsolationLevel
        {
            get { return Inner.IsolationLevel; }
        }

        public DataAccessTransaction NestTransaction()
        {
            return new DataAccessTransaction(this);
        }

        public void Commit()
        {
            if (_ended)
                throw new InvalidOperationException("The transaction has already ended.");
            _ended = true;
            if (_outer != null)
                return;

            Inner.Commit();
            Committed?.Invoke(this, EventArgs.Empty);
        }

        public void Rollback()
        {
            if (_ended)
                throw new InvalidOperationException("The transaction has already ended.");
            _ended = true;
            if (_outer != null)
            {
                if (!_outer._ended)
                    _outer.Rollback();
                return;
            }

            Inner.Rollback();
            RolledBack?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A transaction disposed without Commit is rolled back.
        /// </summary>
        public void Dispose()
        {
            if (!_ended)
                Rollback();
            if (_outer == null)
                Inner.Dispose();
        }
    }
}
