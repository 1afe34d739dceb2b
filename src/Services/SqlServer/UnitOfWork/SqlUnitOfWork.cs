/*
 * Wraps the scoped SqlServerDbContext so callers can save changes either plainly or inside a
 * database transaction tracked in _transaction. The usual order is an optional
 * BeginTransactionAsync, then changes made through the same context, then CommitTransactionAsync.
 * If saving fails, any open transaction is rolled back and a CaughtableException carrying the
 * original message is thrown.
 */
using Melnoren.Commons.Exceptions;

using Microsoft.EntityFrameworkCore.Storage;

namespace Melnoren.Apis.Services.SqlServer.UnitOfWork
{
    public class SqlUnitOfWork : ISqlUnitOfWork, IDisposable
    {
        private readonly SqlServerDbContext _dbContext;
        /// <summary>
        /// Null whenever no transaction is open. It is set by BeginTransactionAsync and cleared
        /// after a commit or rollback.
        /// </summary>
        private IDbContextTransaction? _transaction;
        private bool _disposed = false;
        public SqlUnitOfWork(SqlServerDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            // A second call before a commit or rollback replaces this reference, so the earlier
            // transaction is no longer tracked here.
            _transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        }

        /// <summary>
        /// Saves without opening a transaction; on failure only a transaction already begun is
        /// rolled back.
        /// </summary>
        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                await RollbackAsync(cancellationToken);
                // Only the original message is carried over, as text in the new exception; the
                // caught exception itself is not attached.
                throw new CaughtableException("Lỗi Commit DB: " + ex.Message);
            }
        }

        /// <summary>
        /// Commits the transaction begun through BeginTransactionAsync, or opens its own when none
        /// is open, and releases it once committed.
        /// </summary>
        public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (_transaction == null)
                    await BeginTransactionAsync(cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken);
                // The branch above guarantees _transaction is set once BeginTransactionAsync
                // returns, which is why the null-forgiving operator holds.
                await _transaction!.CommitAsync(cancellationToken);
                await _transaction.DisposeAsync();
                // Clearing it lets the next CommitTransactionAsync or BeginTransactionAsync start
                // a fresh transaction.
                _transaction = null;
            }
            catch (Exception ex)
            {
                await RollbackAsync(cancellationToken);
                throw new CaughtableException("Lỗi Commit DB: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when no transaction has been started; a rolled back one is released.
        /// </summary>
        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            if (_transaction != null)
            {
                await _transaction.RollbackAsync(cancellationToken);
                await _transaction.DisposeAsync();
                _transaction = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _transaction?.Dispose();
                    // The context passed in is disposed here along with any open transaction. The
                    // _disposed flag makes repeated Dispose calls do nothing.
                    _dbContext.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
