/*
 * Records sync runs in two steps. StartAsync opens an entry for an operation and returns its id;
 * CompleteAsync needs that id to fill in status, counters and message.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface ISyncLogRepository
{
    Task<long> StartAsync(string operation, CancellationToken cancellationToken = default);

    Task CompleteAsync(long id, string status, int read, int processed, int matched, int updated, int pending, int errors, string message, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SyncLog>> GetRecentAsync(int take = 100, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
