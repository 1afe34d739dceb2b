/*
 * Wraps an OracleDbContext so that saves can be grouped into one database transaction.
 * BeginTransactionAsync stores the transaction in a field. CommitTransactionAsync commits it and
 * RollbackAsync discards it, and both clear the field afterwards so a new transaction can begin.
 * CommitAsync only saves and, on failure, rolls back any open transaction. Failures from either
 * commit method surface as CaughtableException with the original message, and disposing releases
 * an open transaction and the context itself.
 */
using Melnoren.Apis.Services.Oracle;
using Melnoren.Commons.Exceptions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Melnoren.Apis.Services.Oracle.UnitOfWork
{
    public class OracleUnitOfWork(OracleDbContext dbContext) : IOracleUnitOfWork, IDisposable
    {
        private readonly OracleDbContext _dbContext = dbContext;
        /// <summary>
        /// Null whenever no transaction is open; CommitTransactionAsync and RollbackAsync reset it
        /// to null after releasing it.
        /// </summary>
        private IDbContextTransaction _transaction;
        private bool _disposed;

        public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            _transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Without an open transaction, SaveChangesAsync runs in its own transaction;
                // inside one, the changes stay uncommitted until CommitTransactionAsync.
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                await RollbackAsync(cancellationToken);
                throw new CaughtableException("Lỗi Commit DB: " + ex.Message);
            }
        }

        public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // A transaction begun through BeginTransactionAsync is the one committed; without
                // one, a new transaction is begun here. Either way it is released once committed.
                if (_transaction == null)
                    await BeginTransactionAsync(cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken);
                await _transaction.CommitAsync(cancellationToken);
                await _transaction.DisposeAsync();
                _transaction = null;
            }
            catch (Exception ex)
            {
                await RollbackAsync(cancellationToken);
                throw new CaughtableException("Lỗi Commit DB: " + ex.Message);
            }

        }

        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            // Does nothing when no transaction has been started; a rolled back one is released.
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
            // The context is disposed together with this unit of work, so it must not be used
            // after Dispose.
            if (!_disposed && disposing)
            {
                _transaction?.Dispose();
                _dbContext.Dispose();
            }

            _disposed = true;
        }
    }
}
