/*
 * Records each sync run as a SyncLogs row through EF Core. StartAsync saves a new row at once and
 * returns its key, and CompleteAsync later loads that row to fill in finish time, status, counts
 * and message. GetRecentAsync lists runs newest first, and ClearAsync empties the table.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Repositories;

public sealed class SyncLogRepository : ISyncLogRepository
{
    private readonly AppDbContext _db;
    public SyncLogRepository(AppDbContext db) => _db = db;

    public async Task<long> StartAsync(string operation, CancellationToken cancellationToken = default)
    {
        var log = new SyncLog { StartedAtUtc = DateTime.UtcNow, Operation = operation };
        _db.SyncLogs.Add(log);
        // Saving here lets EF Core set log.Id before it is returned.
        await _db.SaveChangesAsync(cancellationToken);
        return log.Id;
    }

    public async Task CompleteAsync(long id, string status, int read, int processed, int matched, int updated, int pending, int errors, string message, CancellationToken cancellationToken = default)
    {
        // SingleAsync throws if no row has this id.
        var log = await _db.SyncLogs.SingleAsync(x => x.Id == id, cancellationToken);
        log.FinishedAtUtc = DateTime.UtcNow; log.Status = status; log.ReadCount = read; log.ProcessedCount = processed;
        log.MatchedCount = matched; log.UpdatedCount = updated; log.PendingCount = pending; log.ErrorCount = errors; log.Message = message;
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SyncLog>> GetRecentAsync(int take = 100, CancellationToken cancellationToken = default) =>
        await _db.SyncLogs.AsNoTracking().OrderByDescending(x => x.StartedAtUtc).Take(take).ToListAsync(cancellationToken);

    /// <summary>
    /// Deletes all rows in one database command, without loading them or calling SaveChangesAsync.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default) => await _db.SyncLogs.ExecuteDeleteAsync(cancellationToken);
}
