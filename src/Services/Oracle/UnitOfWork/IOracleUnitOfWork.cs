namespace Melnoren.Apis.Services.Oracle.UnitOfWork
{
    /// <summary>
    /// Saves the changes pending on the scoped OracleDbContext, with or without a transaction.
    /// </summary>
    public interface IOracleUnitOfWork
    {
        Task BeginTransactionAsync(CancellationToken cancellationToken = default);
        Task CommitAsync(CancellationToken cancellationToken = default);
        Task CommitTransactionAsync(CancellationToken cancellationToken = default);
        Task RollbackAsync(CancellationToken cancellationToken = default);
    }
}
