/*
 * Declares the operations a Wildberries marketplace client must offer: checking a connection,
 * listing warehouses, reading product mappings, and pushing prices and stocks. The read methods
 * take the API token directly. The update methods take no token argument.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IWildberriesApiClient
{
    Task<WildberriesConnectionCheckResult> CheckConnectionAsync(string apiToken, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WildberriesWarehouse>> GetWarehousesAsync(string apiToken, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WildberriesProductMapping>> GetProductMappingsAsync(string apiToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// The updates take the calculated offers together with a mapping dictionary keyed by string,
    /// and both updates share the same parameter shape and result type.
    /// </summary>
    Task<MarketplaceUpdateResult> UpdatePricesAsync(
        IReadOnlyCollection<CalculatedOffer> offers,
        IReadOnlyDictionary<string, WildberriesProductMapping> mappings,
        GeneralSettings settings,
        CancellationToken cancellationToken = default);

    Task<MarketplaceUpdateResult> UpdateStocksAsync(
        IReadOnlyCollection<CalculatedOffer> offers,
        IReadOnlyDictionary<string, WildberriesProductMapping> mappings,
        GeneralSettings settings,
        CancellationToken cancellationToken = default);
}
