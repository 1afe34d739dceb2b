namespace Melnoren.Apis.Services.SqlServer.UnitOfWork
{
    /// <summary>
    /// Saves the changes pending on the scoped SqlServerDbContext, with or without a transaction.
    /// </summary>
    public interface ISqlUnitOfWork
    {
        Task BeginTransactionAsync(CancellationToken cancellationToken = default);
        Task CommitAsync(CancellationToken cancellationToken = default);
        Task CommitTransactionAsync(CancellationToken cancellationToken = default);
        Task RollbackAsync(CancellationToken cancellationToken = default);
    }
}
