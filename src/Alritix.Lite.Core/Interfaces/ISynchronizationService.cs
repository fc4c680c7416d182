/*
 * Runs synchronisation at three scopes: everything, one supplier, or one supplier on one
 * marketplace. LastSummary exposes text about a run.
 */
namespace Alritix.Lite.Core.Interfaces;

public interface ISynchronizationService
{
    string LastSummary { get; }

    Task RunFullSyncAsync(CancellationToken cancellationToken = default);

    Task RunSupplierSyncAsync(long supplierId, CancellationToken cancellationToken = default);

    Task RunSupplierMarketplaceSyncAsync(long supplierId, string marketplace, CancellationToken cancellationToken = default);
}
