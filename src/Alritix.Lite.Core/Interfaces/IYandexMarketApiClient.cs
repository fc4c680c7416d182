/*
 * Declares the operations a Yandex Market client must offer. Every method takes GeneralSettings
 * instead of a separate token, covering connection checks, diagnostics, offer lookup, and price
 * and stock updates.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IYandexMarketApiClient
{
    Task<YandexMarketConnectionCheckResult> CheckConnectionAsync(GeneralSettings settings, CancellationToken cancellationToken = default);

    Task<YandexMarketDiagnosticResult> DiagnoseAsync(GeneralSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a collection of offer ids and returns a read-only set of strings, which suits
    /// membership tests.
    /// </summary>
    Task<IReadOnlySet<string>> GetExistingOfferIdsAsync(IReadOnlyCollection<string> offerIds, GeneralSettings settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the Wildberries client, these updates take no mapping dictionary.
    /// </summary>
    Task<MarketplaceUpdateResult> UpdatePricesAsync(
        IReadOnlyCollection<CalculatedOffer> offers,
        GeneralSettings settings,
        CancellationToken cancellationToken = default);

    Task<MarketplaceUpdateResult> UpdateStocksAsync(
        IReadOnlyCollection<CalculatedOffer> offers,
        GeneralSettings settings,
        CancellationToken cancellationToken = default);
}
