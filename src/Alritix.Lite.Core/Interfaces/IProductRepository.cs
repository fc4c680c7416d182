/*
 * Persists products. Supplier file rows are upserted for a supplier, and calculated offers are
 * written back. After a marketplace push, the outcome for a supplier and marketplace is recorded
 * as four collections of offer ids: processed, matched, updated and pending.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IProductRepository
{
    Task<IReadOnlyList<Product>> GetAllAsync(CancellationToken cancellationToken = default);

    Task UpsertSupplierRowsAsync(Supplier supplier, IReadOnlyCollection<SupplierProductRow> rows, CancellationToken cancellationToken = default);

    Task UpdateCalculatedAsync(IReadOnlyCollection<CalculatedOffer> offers, CancellationToken cancellationToken = default);

    Task UpdateMarketplaceStatusesAsync(
        long supplierId,
        string marketplace,
        IReadOnlyCollection<string> processedOfferIds,
        IReadOnlyCollection<string> matchedOfferIds,
        IReadOnlyCollection<string> updatedOfferIds,
        IReadOnlyCollection<string> pendingOfferIds,
        CancellationToken cancellationToken = default);
}
