/*
 * Calls the Yandex.Market Partner API with an Api-Key header. The campaign id is used for the
 * campaign check and stocks, and the business id for the catalogue and prices. SendAsync returns a
 * success flag, the body and a short error text instead of throwing on non-success status codes.
 * The check, diagnosis and catalogue lookup require all three settings first. The updates first
 * return an empty result when they are disabled. Updates go through SendInChunksAsync, which sends
 * chunks in order, or sends nothing in dry-run mode and counts every offer as successful.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Infrastructure.Services;

/// <summary>Yandex.Market Partner API client: the campaign, the business catalogue, prices and stocks.</summary>
public sealed class YandexMarketApiClient : IYandexMarketApiClient
{
    /// <summary>
    /// Null members are omitted, so a price entry carries only the fields that are set.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpClient _httpClient;

    public YandexMarketApiClient(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>
    /// Checks only the campaign request; missing settings throw instead of producing a failed
    /// result.
    /// </summary>
    public async Task<YandexMarketConnectionCheckResult> CheckConnectionAsync(GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        var campaign = await SendAsync(settings, HttpMethod.Get, $"v2/campaigns/{settings.YandexMarketCampaignId}", null, cancellationToken).ConfigureAwait(false);
        return new YandexMarketConnectionCheckResult { IsSuccessful = campaign.IsSuccess, Message = campaign.IsSuccess ? "Подключение к Yandex.Market выполнено." : "Yandex.Market вернул " + campaign.Error };
    }

    public async Task<YandexMarketDiagnosticResult> DiagnoseAsync(GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        var campaign = await SendAsync(settings, HttpMethod.Get, $"v2/campaigns/{settings.YandexMarketCampaignId}", null, cancellationToken).ConfigureAwait(false);
        // The catalogue sample posts an empty body with limit 10; only the number of offer ids
        // parsed from the answer is reported.
        var catalogue = await SendAsync(settings, HttpMethod.Post, $"v2/businesses/{settings.YandexMarketBusinessId}/offer-mappings?limit=10", new { }, cancellationToken).ConfigureAwait(false);
        var sampleCount = catalogue.IsSuccess ? ParseOfferIds(catalogue.Body).Count : 0;
        return new YandexMarketDiagnosticResult
        {
            CampaignAccess = campaign.IsSuccess,
            BusinessAccess = catalogue.IsSuccess,
            OfferCountSample = sampleCount,
            CampaignMessage = campaign.IsSuccess ? $"Кампания {settings.YandexMarketCampaignId} доступна." : "Кампания Yandex.Market: " + campaign.Error,
            BusinessMessage = catalogue.IsSuccess ? $"Каталог доступен, товаров в выборке: {sampleCount}." : "Каталог Yandex.Market: " + catalogue.Error,
        };
    }

    /// <summary>
    /// Returns which of the given ids exist in the business catalogue. Ids are de-duplicated
    /// ignoring case and sent in batches of 200, so 450 distinct ids take 3 requests. A failed
    /// batch throws, and the batches already read are lost.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetExistingOfferIdsAsync(IReadOnlyCollection<string> offerIds, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in offerIds.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(200))
        {
            var response = await SendAsync(settings, HttpMethod.Post, $"v2/businesses/{settings.YandexMarketBusinessId}/offer-mappings", new { offerIds = chunk }, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess) throw new HttpRequestException("Не удалось проверить товары в каталоге Yandex.Market: " + response.Error);
            existing.UnionWith(ParseOfferIds(response.Body));
        }

        return existing;
    }

    public Task<MarketplaceUpdateResult> UpdatePricesAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        // Skips only when both price and minimum price updates are off; either one alone still
        // sends requests.
        if (!settings.YandexMarketEnabled || (!settings.UpdatePrices && !settings.UpdateMinimumPrices)) return Task.FromResult(MarketplaceUpdateResult.Empty);
        EnsureConfigured(settings);
        // Chunks of 500 per request. Value and currency are sent only when UpdatePrices is on.
        // minimumForBestseller is sent only when UpdateMinimumPrices is on and the minimum is
        // above 0. Nulls are dropped, so with only minimums on and a MinimumPrice of 0 the price
        // object is empty.
        return SendInChunksAsync(offers, settings, 500, "prices", HttpMethod.Post, $"v2/businesses/{settings.YandexMarketBusinessId}/offer-prices/updates", chunk => new
        {
            offers = chunk.Select(x => new
            {
                offerId = x.OfferId,
                price = new
                {
                    value = settings.UpdatePrices ? x.Price : (decimal?)null,
                    currencyId = settings.UpdatePrices ? "RUR" : null,
                    minimumForBestseller = settings.UpdateMinimumPrices && x.MinimumPrice > 0m ? x.MinimumPrice : (decimal?)null,
                },
            }),
        }, cancellationToken);
    }

    public Task<MarketplaceUpdateResult> UpdateStocksAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        // Returns an empty result without any request when Yandex.Market or stock updating is off.
        if (!settings.YandexMarketEnabled || !settings.UpdateStocks) return Task.FromResult(MarketplaceUpdateResult.Empty);
        EnsureConfigured(settings);
        // Stocks are sent per campaign in chunks of 2000, using the offer id as sku and a single
        // item carrying the count.
        return SendInChunksAsync(offers, settings, 2000, "stocks", HttpMethod.Put, $"v2/campaigns/{settings.YandexMarketCampaignId}/offers/stocks", chunk => new
        {
            skus = chunk.Select(x => new { sku = x.OfferId, items = new[] { new { count = x.Stock } } }),
        }, cancellationToken);
    }

    /// <summary>
    /// Unlike the Wildberries flow, offers are not checked before sending. Each chunk succeeds or
    /// fails as a whole, and its one error is copied to every id in it.
    /// </summary>
    private async Task<MarketplaceUpdateResult> SendInChunksAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, int chunkSize, string operationName, HttpMethod method, string path, Func<CalculatedOffer[], object> createPayload, CancellationToken cancellationToken)
    {
        var succeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        foreach (var chunk in offers.Chunk(chunkSize))
        {
            var ids = chunk.Select(x => x.OfferId).ToArray();
            // Dry run sends nothing and marks every offer as successful.
            if (settings.DryRun) { succeeded.UnionWith(ids); continue; }
            var response = await SendAsync(settings, method, path, createPayload(chunk), cancellationToken).ConfigureAwait(false);
            if (response.IsSuccess) { succeeded.UnionWith(ids); continue; }
            failed.UnionWith(ids);
            errors.AddRange(ids.Select(id => $"{id}: {operationName} update failed: {response.Error}"));
        }

        // Processed is the input count and Successful the number of distinct succeeded ids,
        // ignoring case. No task ids are collected here.
        return new MarketplaceUpdateResult { Processed = offers.Count, Successful = succeeded.Count, SuccessfulOfferIds = [.. succeeded], FailedOfferIds = [.. failed], Errors = [.. errors.Distinct(StringComparer.OrdinalIgnoreCase)] };
    }

    /// <summary>
    /// Sends one request and reads the body whatever the status; the error text has the form "code:
    /// excerpt".
    /// </summary>
    private async Task<(bool IsSuccess, string Body, string Error)> SendAsync(GeneralSettings settings, HttpMethod method, string path, object? payload, CancellationToken cancellationToken)
    {
        // When the HttpClient has a BaseAddress, it overrides the default Partner API host.
        using var request = new HttpRequestMessage(method, new Uri(_httpClient.BaseAddress ?? new Uri(MarketplaceDefaults.YandexMarketPartnerApiBaseUrl), path));
        // The API key is sent unvalidated in its own Api-Key header.
        request.Headers.TryAddWithoutValidation("Api-Key", settings.YandexMarketApiKey);
        if (payload is not null) request.Content = JsonContent.Create(payload, options: SerializerOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response.IsSuccessStatusCode, body, $"{(int)response.StatusCode}: {Truncate(body)}");
    }

    /// <summary>
    /// Reads result.offerMappings[].offer.offerId. Any missing level yields an empty list, and
    /// entries without an id, or with a null one, are skipped.
    /// </summary>
    private static List<string> ParseOfferIds(string body)
    {
        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("result", out var result) || !result.TryGetProperty("offerMappings", out var mappings) || mappings.ValueKind != JsonValueKind.Array) return [];
        return mappings.EnumerateArray()
            .Select(x => x.TryGetProperty("offer", out var offer) && offer.TryGetProperty("offerId", out var id) ? id.GetString() : null)
            .OfType<string>()
            .ToList();
    }

    /// <summary>
    /// Makes error texts fit on one line. A blank body gives a fixed note, line breaks become
    /// spaces, and text over 240 characters is cut to 240 plus an ellipsis.
    /// </summary>
    private static string Truncate(string value) => string.IsNullOrWhiteSpace(value) ? "no response body" : (value.Replace("\r", " ").Replace("\n", " ").Trim() is var t && t.Length > 240 ? t[..240] + "…" : t);
    /// <summary>
    /// API key, campaign id and business id must all be non-blank, even for calls that use only one
    /// of the two ids.
    /// </summary>
    private static void EnsureConfigured(GeneralSettings settings) { if (string.IsNullOrWhiteSpace(settings.YandexMarketApiKey) || string.IsNullOrWhiteSpace(settings.YandexMarketCampaignId) || string.IsNullOrWhiteSpace(settings.YandexMarketBusinessId)) throw new InvalidOperationException("Укажите API Key, ID кампании и ID кабинета Yandex.Market."); }
}
