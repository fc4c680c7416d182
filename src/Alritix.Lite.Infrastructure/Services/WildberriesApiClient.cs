/*
 * Talks to three Wildberries hosts, putting the raw token in the Authorization header. Every
 * request goes through SendAsync, which returns a success flag, the body and a short error text
 * instead of throwing on non-success status codes. Cards are listed page by page with a cursor to
 * build product mappings. The price and stock updates look those mappings up by offer id in a
 * dictionary supplied by the caller. Both updates share UpdateAsync: it first rejects offers
 * without a usable mapping, then sends the rest in chunks of 1000, or sends nothing in dry-run
 * mode. It merges per-offer success, failure and errors into one MarketplaceUpdateResult.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Infrastructure.Services;

/// <summary>Wildberries seller API client: warehouses and stocks (marketplace API), cards (content API), prices.</summary>
public sealed class WildberriesApiClient : IWildberriesApiClient
{
    /// <summary>
    /// Page size for GetProductMappingsAsync. It is also the paging threshold: a cursor total below
    /// this value ends the loop.
    /// </summary>
    private const int CardsPageSize = 100;
    /// <summary>
    /// Web defaults plus WhenWritingNull: null members are left out of the JSON, so the first cards
    /// request sends no updatedAt or nmID in its cursor.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpClient _httpClient;

    public WildberriesApiClient(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>
    /// Probes each of the three APIs once, one after another, and reports each one separately. A
    /// failed status on one host does not skip the others.
    /// </summary>
    public async Task<WildberriesConnectionCheckResult> CheckConnectionAsync(string apiToken, CancellationToken cancellationToken = default)
    {
        var warehouses = await SendAsync(apiToken, HttpMethod.Get, MarketplaceDefaults.WildberriesMarketplaceApiBaseUrl, "api/v3/warehouses", null, cancellationToken).ConfigureAwait(false);
        // A sample of 10 cards with no cursor position; only the number of parsed cards is
        // reported.
        var cards = await SendAsync(apiToken, HttpMethod.Post, MarketplaceDefaults.WildberriesContentApiBaseUrl, "content/v2/get/cards/list", CreateCardsRequest(10, null, null), cancellationToken).ConfigureAwait(false);
        // Asks for a single good; the body of this response is never parsed, only the status
        // decides access.
        var prices = await SendAsync(apiToken, HttpMethod.Get, MarketplaceDefaults.WildberriesPricesApiBaseUrl, "api/v2/list/goods/filter?limit=1&offset=0", null, cancellationToken).ConfigureAwait(false);
        // Counts are parsed only from successful responses and are 0 otherwise; the failure
        // message carries the status code and a body excerpt instead.
        var warehouseCount = warehouses.IsSuccess ? ParseWarehouses(warehouses.Body).Count : 0;
        var sampleCount = cards.IsSuccess ? ParseCards(cards.Body).Count : 0;
        return new WildberriesConnectionCheckResult
        {
            MarketplaceAccess = warehouses.IsSuccess,
            ContentAccess = cards.IsSuccess,
            PricesAccess = prices.IsSuccess,
            WarehouseCount = warehouseCount,
            ProductCountSample = sampleCount,
            MarketplaceMessage = warehouses.IsSuccess ? $"Доступ есть, складов: {warehouseCount}." : "Wildberries Marketplace вернул " + warehouses.Error,
            ContentMessage = cards.IsSuccess ? $"Доступ есть, карточек в выборке: {sampleCount}." : "Wildberries Content вернул " + cards.Error,
            PricesMessage = prices.IsSuccess ? "Доступ есть." : "Wildberries Prices вернул " + prices.Error,
        };
    }

    /// <summary>
    /// Unlike CheckConnectionAsync, a failed status throws HttpRequestException, with the status
    /// code and body excerpt in the message.
    /// </summary>
    public async Task<IReadOnlyList<WildberriesWarehouse>> GetWarehousesAsync(string apiToken, CancellationToken cancellationToken = default)
    {
        var response = await SendAsync(apiToken, HttpMethod.Get, MarketplaceDefaults.WildberriesMarketplaceApiBaseUrl, "api/v3/warehouses", null, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccess) throw new HttpRequestException("Не удалось получить склады Wildberries: " + response.Error);
        return ParseWarehouses(response.Body);
    }

    /// <summary>
    /// Walks the whole cards list. The cursor updatedAt and nmID from each response become the
    /// position for the next request, and cards from every page are appended in order.
    /// </summary>
    public async Task<IReadOnlyList<WildberriesProductMapping>> GetProductMappingsAsync(string apiToken, CancellationToken cancellationToken = default)
    {
        var mappings = new List<WildberriesProductMapping>();
        // Both are null on the first request, so the serializer leaves them out and the cursor
        // carries only the limit.
        string? updatedAt = null;
        long? nmId = null;
        while (true)
        {
            var response = await SendAsync(apiToken, HttpMethod.Post, MarketplaceDefaults.WildberriesContentApiBaseUrl, "content/v2/get/cards/list", CreateCardsRequest(CardsPageSize, updatedAt, nmId), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess) throw new HttpRequestException("Не удалось получить карточки Wildberries: " + response.Error);
            using var document = JsonDocument.Parse(response.Body);
            var page = ReadCards(document.RootElement);
            mappings.AddRange(page);
            // An empty page or a response without a cursor ends paging; that page's cards, if any,
            // were already added.
            if (page.Count == 0 || !document.RootElement.TryGetProperty("cursor", out var cursor)) break;
            // A missing or non-integer total counts as 0, which then ends the loop below.
            var total = cursor.TryGetProperty("total", out var totalElement) && totalElement.TryGetInt32(out var t) ? t : 0;
            // A total smaller than CardsPageSize ends paging. For example, a page reporting total
            // 100 leads to another request, and a later page reporting 37 ends the loop.
            if (total < CardsPageSize) break;
            // Next cursor position. A missing nmID, or one that is not an int64, becomes null and
            // is then omitted from the next request.
            updatedAt = cursor.TryGetProperty("updatedAt", out var updatedAtElement) ? updatedAtElement.GetString() : null;
            nmId = cursor.TryGetProperty("nmID", out var nmIdElement) && nmIdElement.TryGetInt64(out var id) ? id : null;
        }

        return mappings;
    }

    /// <summary>
    /// Returns MarketplaceUpdateResult.Empty without any request when Wildberries or price updating
    /// is switched off. A blank token throws only after that check.
    /// </summary>
    public Task<MarketplaceUpdateResult> UpdatePricesAsync(IReadOnlyCollection<CalculatedOffer> offers, IReadOnlyDictionary<string, WildberriesProductMapping> mappings, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        if (!settings.WildberriesEnabled || !settings.UpdatePrices) return Task.FromResult(MarketplaceUpdateResult.Empty);
        EnsureConfigured(settings);
        // Chunks of 1000 and no per-mapping check, so any card found by offer id can take a price.
        // The lambda returns either an error text or a task id for each chunk.
        return UpdateAsync(offers, mappings, settings, 1000, "prices", _ => null, async (chunk, token) =>
        {
            // Prices are sent as whole numbers per nmID. Math.Round on a decimal rounds halves to
            // even by default, so 1518.5 becomes 1518 and 1519.5 becomes 1520.
            var data = chunk.Select(x => new { nmID = x.Mapping.NmId, price = (long)Math.Round(x.Offer.Price) }).ToArray();
            var response = await SendAsync(settings.WildberriesApiToken, HttpMethod.Post, MarketplaceDefaults.WildberriesPricesApiBaseUrl, "api/v2/upload/task", new { data }, token).ConfigureAwait(false);
            // On a failed HTTP status, the whole chunk fails with the status text and no task id.
            if (!response.IsSuccess) return (response.Error, null);
            using var document = JsonDocument.Parse(response.Body);
            var root = document.RootElement;
            // A 2xx body can still set error to true. In that case errorText, or the fallback word
            // "ошибка", becomes the chunk's error.
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.True)
                return (root.TryGetProperty("errorText", out var text) ? text.GetString() ?? "ошибка" : "ошибка", null);
            // On success, data.id is returned as the upload task id and ends up in the result's
            // TaskIds. A missing or non-integer id is not an error and just yields no task id.
            return (null, root.TryGetProperty("data", out var task) && task.TryGetProperty("id", out var id) && id.TryGetInt64(out var taskId) ? taskId : null);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns an empty result without any request when Wildberries or stock updating is off; the
    /// token is checked only after that.
    /// </summary>
    public Task<MarketplaceUpdateResult> UpdateStocksAsync(IReadOnlyCollection<CalculatedOffer> offers, IReadOnlyDictionary<string, WildberriesProductMapping> mappings, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        if (!settings.WildberriesEnabled || !settings.UpdateStocks) return Task.FromResult(MarketplaceUpdateResult.Empty);
        EnsureConfigured(settings);
        // The warehouse setting is stored as text and must parse as a long, because it becomes
        // part of the stocks path.
        if (!long.TryParse(settings.WildberriesWarehouseId, out var warehouseId)) throw new InvalidOperationException("ID склада Wildberries должен быть числом.");
        // Stocks are addressed by barcode, so cards without one are rejected per offer before any
        // request instead of failing a whole chunk.
        return UpdateAsync(offers, mappings, settings, 1000, "stocks", mapping => string.IsNullOrWhiteSpace(mapping.Barcode) ? "у карточки Wildberries нет баркода" : null, async (chunk, token) =>
        {
            // Each chunk of up to 1000 becomes one PUT to the configured warehouse, with the
            // calculated stock sent as the amount.
            var stocks = chunk.Select(x => new { sku = x.Mapping.Barcode, amount = x.Offer.Stock }).ToArray();
            var response = await SendAsync(settings.WildberriesApiToken, HttpMethod.Put, MarketplaceDefaults.WildberriesMarketplaceApiBaseUrl, $"api/v3/stocks/{warehouseId}", new { stocks }, token).ConfigureAwait(false);
            // This call yields no task id, only success or the error text.
            return (response.IsSuccess ? null : response.Error, null);
        }, cancellationToken);
    }

    /// <summary>
    /// Shared flow of both updates: check each offer against the mappings, send the accepted offers
    /// chunk by chunk through sendChunk, and collect the outcomes. Offer ids compare ignoring case,
    /// so ids that differ only in case count once in the success and failure sets.
    /// </summary>
    private static async Task<MarketplaceUpdateResult> UpdateAsync(
        IReadOnlyCollection<CalculatedOffer> offers,
        IReadOnlyDictionary<string, WildberriesProductMapping> mappings,
        GeneralSettings settings,
        int chunkSize,
        string operationName,
        Func<WildberriesProductMapping, string?> validate,
        Func<IReadOnlyList<(CalculatedOffer Offer, WildberriesProductMapping Mapping)>, CancellationToken, Task<(string? Error, long? TaskId)>> sendChunk,
        CancellationToken cancellationToken)
    {
        var succeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        var taskIds = new List<long>();
        var accepted = new List<(CalculatedOffer Offer, WildberriesProductMapping Mapping)>();
        // Each offer is rejected for one of two reasons, no card under its OfferId or the message
        // from validate; every other offer is queued for sending.
        foreach (var offer in offers)
        {
            var problem = !mappings.TryGetValue(offer.OfferId, out var mapping)
                ? "карточка Wildberries с таким артикулом продавца не найдена"
                : validate(mapping);
            // When problem is null the lookup succeeded, so mapping is not null here.
            if (problem is null) accepted.Add((offer, mapping!));
            else { failed.Add(offer.OfferId); errors.Add($"{offer.OfferId}: {problem}"); }
        }

        // Chunk keeps input order; for example, 2500 accepted offers are sent as 1000, 1000 and
        // 500.
        foreach (var chunk in accepted.Chunk(chunkSize))
        {
            var ids = chunk.Select(x => x.Offer.OfferId).ToArray();
            // Dry run marks every accepted offer as successful without any request; offers
            // rejected above still count as failed.
            if (settings.DryRun) { succeeded.UnionWith(ids); continue; }
            var (error, taskId) = await sendChunk(chunk, cancellationToken).ConfigureAwait(false);
            // Task ids are collected from every chunk that returns one.
            if (taskId is not null) taskIds.Add(taskId.Value);
            // A chunk succeeds or fails as a whole, and its single error text is repeated for
            // every offer id in it.
            if (error is null) { succeeded.UnionWith(ids); continue; }
            failed.UnionWith(ids);
            errors.AddRange(ids.Select(id => $"{id}: {operationName} update failed: {error}"));
        }

        // Processed counts all input offers, rejected ones included, while Successful counts
        // distinct succeeded ids. Duplicate error lines are dropped ignoring case.
        return new MarketplaceUpdateResult { Processed = offers.Count, Successful = succeeded.Count, TaskIds = [.. taskIds], SuccessfulOfferIds = [.. succeeded], FailedOfferIds = [.. failed], Errors = [.. errors.Distinct(StringComparer.OrdinalIgnoreCase)] };
    }

    /// <summary>
    /// Sends one request and reads the body whatever the status. The error text has the form "code:
    /// excerpt" and is only used by callers when IsSuccess is false.
    /// </summary>
    private async Task<(bool IsSuccess, string Body, string Error)> SendAsync(string apiToken, HttpMethod method, string baseUrl, string path, object? payload, CancellationToken cancellationToken)
    {
        // When the HttpClient has a BaseAddress, it replaces the per-API host, so all three APIs
        // then go to that one address.
        using var request = new HttpRequestMessage(method, new Uri(_httpClient.BaseAddress ?? new Uri(baseUrl), path));
        // The token is sent as the whole Authorization value with no scheme prefix;
        // TryAddWithoutValidation skips header format checks on it.
        request.Headers.TryAddWithoutValidation("Authorization", apiToken);
        if (payload is not null) request.Content = JsonContent.Create(payload, options: SerializerOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response.IsSuccessStatusCode, body, $"{(int)response.StatusCode}: {Truncate(body)}");
    }

    /// <summary>
    /// Shared by the connection probe, with a limit of 10, and by the paged listing, with
    /// CardsPageSize and the cursor position.
    /// </summary>
    private static object CreateCardsRequest(int limit, string? updatedAt, long? nmId)
        => new { settings = new { cursor = new { limit, updatedAt, nmID = nmId }, filter = new { withPhoto = -1 } } };

    /// <summary>
    /// A root that is not an array gives an empty list. A missing id or name becomes 0 or empty,
    /// but an id that is present and not an integer throws from GetInt64.
    /// </summary>
    private static List<WildberriesWarehouse> ParseWarehouses(string body)
    {
        using var document = JsonDocument.Parse(body);
        return document.RootElement.ValueKind != JsonValueKind.Array ? [] : document.RootElement.EnumerateArray()
            .Select(x => new WildberriesWarehouse { Id = x.TryGetProperty("id", out var id) ? id.GetInt64() : 0, Name = x.TryGetProperty("name", out var name) ? name.GetString() ?? string.Empty : string.Empty })
            .ToList();
    }

    private static List<WildberriesProductMapping> ParseCards(string body)
    {
        using var document = JsonDocument.Parse(body);
        return ReadCards(document.RootElement);
    }

    /// <summary>
    /// Used by ParseCards for the probe, and directly by paging, which reads the cursor from the
    /// same parsed document.
    /// </summary>
    private static List<WildberriesProductMapping> ReadCards(JsonElement root)
    {
        if (!root.TryGetProperty("cards", out var cards) || cards.ValueKind != JsonValueKind.Array) return [];
        // Barcode is the first non-blank sku across all sizes in order. A card without sizes or
        // skus gets an empty barcode, which the stock update then rejects.
        return cards.EnumerateArray().Select(card => new WildberriesProductMapping
        {
            VendorCode = card.TryGetProperty("vendorCode", out var vendorCode) ? vendorCode.GetString() ?? string.Empty : string.Empty,
            NmId = card.TryGetProperty("nmID", out var nmId) ? nmId.GetInt64() : 0,
            Barcode = card.TryGetProperty("sizes", out var sizes) && sizes.ValueKind == JsonValueKind.Array
                ? sizes.EnumerateArray().SelectMany(size => size.TryGetProperty("skus", out var skus) ? skus.EnumerateArray().Select(sku => sku.GetString()) : []).FirstOrDefault(sku => !string.IsNullOrWhiteSpace(sku)) ?? string.Empty
                : string.Empty,
        }).ToList();
    }

    /// <summary>
    /// Makes error texts fit on one line. A blank body gives a fixed note, line breaks become
    /// spaces, and text over 240 characters keeps the first 240 plus an ellipsis.
    /// </summary>
    private static string Truncate(string value) => string.IsNullOrWhiteSpace(value) ? "no response body" : (value.Replace("\r", " ").Replace("\n", " ").Trim() is var t && t.Length > 240 ? t[..240] + "…" : t);
    /// <summary>
    /// Only the token is checked here. The updates call this after their enabled checks, so a
    /// disabled update never throws for a missing token.
    /// </summary>
    private static void EnsureConfigured(GeneralSettings settings) { if (string.IsNullOrWhiteSpace(settings.WildberriesApiToken)) throw new InvalidOperationException("Укажите API-токен Wildberries."); }
}
