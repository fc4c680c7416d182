/*
 * Covers an Ozon connection check and batch pushes of calculated offers. Each call gets the
 * GeneralSettings to use, and each update returns a MarketplaceUpdateResult.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IOzonApiClient
{
    Task<OzonConnectionCheckResult> CheckConnectionAsync(GeneralSettings settings, CancellationToken cancellationToken = default);

    Task<MarketplaceUpdateResult> UpdatePricesAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, CancellationToken cancellationToken = default);

    Task<MarketplaceUpdateResult> UpdateStocksAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, CancellationToken cancellationToken = default);
}
