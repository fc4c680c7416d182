/*
 * Sends product price and stock updates to the Ozon Seller API through a supplied HttpClient, and
 * can also run a connection probe. Price updates go out in chunks of 1000 offers and stock updates
 * in chunks of 100. Each chunk's payload is posted by PostProductCommandAsync, which turns the
 * per-item result array into success and failure sets. The chunk results are then merged into one
 * MarketplaceUpdateResult. When exactly one of price or minimum price is being updated, current
 * prices are fetched first so that the other field is resent with Ozon's value. Every request
 * carries the Client-Id and Api-Key headers, which EnsureConfigured checks first.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Infrastructure.Services;

/// <summary>Ozon Seller API client.</summary>
public sealed class OzonApiClient : IOzonApiClient
{
    /// <summary>
    /// Web defaults plus omitting nulls when writing; the snake_case payload names already start
    /// lowercase, so the camel-case policy leaves them as they are.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The client is supplied by the caller and is never disposed here.
    /// </summary>
    public OzonApiClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<OzonConnectionCheckResult> CheckConnectionAsync(GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        // A single trailing slash is forced onto the base URL so the relative path resolves
        // beneath it: a base ending in /api gives .../api/v1/product/info/list, whereas without
        // the slash the last segment would be replaced.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(settings.OzonApiBaseUrl.TrimEnd('/') + "/"), "v1/product/info/list"));
        request.Headers.TryAddWithoutValidation("Client-Id", settings.OzonClientId);
        request.Headers.TryAddWithoutValidation("Api-Key", settings.OzonApiKey);
        // The probe filters on a fixed offer id with limit 1, so success depends only on the HTTP
        // status, not on whether that offer exists.
        request.Content = JsonContent.Create(new { filter = new { offer_id = "__alritix_connection_check__" }, last_id = string.Empty, limit = 1 }, options: SerializerOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return new OzonConnectionCheckResult { IsSuccessful = response.IsSuccessStatusCode, Message = response.IsSuccessStatusCode ? "Ozon API connection succeeded." : $"Ozon API returned {(int)response.StatusCode}: {content}" };
    }

    public async Task<MarketplaceUpdateResult> UpdatePricesAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        // Returns an empty result without any request when Ozon is disabled or neither price flag
        // is set.
        if (!settings.OzonEnabled || (!settings.UpdatePrices && !settings.UpdateMinimumPrices)) return MarketplaceUpdateResult.Empty;
        EnsureConfigured(settings);
        var succeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        foreach (var chunk in offers.Chunk(1000))
        {
            // Both flags being equal can only mean both are true here, so every field comes from
            // the offer and no lookup is needed. A failed lookup throws and aborts the whole
            // update, discarding results from earlier chunks.
            var existing = settings.UpdatePrices == settings.UpdateMinimumPrices
                ? new Dictionary<string, OzonPriceSnapshot>(StringComparer.OrdinalIgnoreCase)
                : await GetCurrentPricesAsync(chunk.Select(x => x.OfferId).ToArray(), settings, cancellationToken).ConfigureAwait(false);
            var items = new List<object>();
            var accepted = new List<string>();
            foreach (var offer in chunk)
            {
                try
                {
                    existing.TryGetValue(offer.OfferId, out var current);
                    // In minimum-only mode the current Ozon price is required; if it is missing,
                    // the throw is caught below and only that offer is marked failed.
                    var price = settings.UpdatePrices
                        ? offer.Price
                        : current?.Price ?? throw new InvalidOperationException($"Ozon did not return the current price for {offer.OfferId}.");
                    // With no known minimum this yields 0, which is sent as an empty string.
                    var minimumPrice = settings.UpdateMinimumPrices ? offer.MinimumPrice : current?.MinimumPrice ?? 0m;
                    // old_price is resent only when positive. Both automatic pricing switches are
                    // set to DISABLED on every update.
                    items.Add(new { offer_id = offer.OfferId, price = FormatDecimal(price), old_price = current?.OldPrice is > 0m ? FormatDecimal(current.OldPrice) : "", min_price = minimumPrice > 0m ? FormatDecimal(minimumPrice) : "", auto_action_enabled = "DISABLED", price_strategy_enabled = "DISABLED" });
                    accepted.Add(offer.OfferId);
                }
                catch (Exception exception) { failed.Add(offer.OfferId); errors.Add($"{offer.OfferId}: {exception.Message}"); }
            }
            // Skips the request when every offer in the chunk failed while its item was being
            // built.
            if (accepted.Count == 0) continue;
            // Dry run reports the accepted offers as successful without posting anything.
            if (settings.DryRun) { foreach (var id in accepted) succeeded.Add(id); continue; }
            // Only the ids of items that actually made it into the payload are passed along, so
            // the per-item results line up with them.
            var result = await PostProductCommandAsync(settings, "v1/product/import/prices", new { prices = items }, accepted, "prices", cancellationToken).ConfigureAwait(false);
            foreach (var id in result.SuccessfulOfferIds) succeeded.Add(id);
            foreach (var id in result.FailedOfferIds) failed.Add(id);
            errors.AddRange(result.Errors);
        }
        // Processed counts every input offer, including those rejected before posting. Successful
        // counts distinct ids ignoring case, and duplicate error texts are dropped.
        return new MarketplaceUpdateResult { Processed = offers.Count, Successful = succeeded.Count, SuccessfulOfferIds = [.. succeeded], FailedOfferIds = [.. failed], Errors = [.. errors.Distinct(StringComparer.OrdinalIgnoreCase)] };
    }

    public async Task<MarketplaceUpdateResult> UpdateStocksAsync(IReadOnlyCollection<CalculatedOffer> offers, GeneralSettings settings, CancellationToken cancellationToken = default)
    {
        if (!settings.OzonEnabled || !settings.UpdateStocks) return MarketplaceUpdateResult.Empty;
        EnsureConfigured(settings);
        // Checked once before any chunk, so a non-numeric warehouse id fails the whole call.
        if (!long.TryParse(settings.OzonWarehouseId, out var warehouseId)) throw new InvalidOperationException("Ozon warehouse ID must be numeric.");
        var succeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        foreach (var chunk in offers.Chunk(100))
        {
            // Stock values are sent unvalidated, so every offer in the chunk is posted.
            var stocks = chunk.Select(x => new { offer_id = x.OfferId, stock = x.Stock, warehouse_id = warehouseId }).ToArray();
            var ids = chunk.Select(x => x.OfferId).ToArray();
            if (settings.DryRun) { foreach (var id in ids) succeeded.Add(id); continue; }
            var result = await PostProductCommandAsync(settings, "v2/products/stocks", new { stocks }, ids, "stocks", cancellationToken).ConfigureAwait(false);
            foreach (var id in result.SuccessfulOfferIds) succeeded.Add(id);
            foreach (var id in result.FailedOfferIds) failed.Add(id);
            errors.AddRange(result.Errors);
        }
        // Aggregated the same way as price updates.
        return new MarketplaceUpdateResult { Processed = offers.Count, Successful = succeeded.Count, SuccessfulOfferIds = [.. succeeded], FailedOfferIds = [.. failed], Errors = [.. errors.Distinct(StringComparer.OrdinalIgnoreCase)] };
    }

    private async Task<IReadOnlyDictionary<string, OzonPriceSnapshot>> GetCurrentPricesAsync(IReadOnlyCollection<string> offerIds, GeneralSettings settings, CancellationToken cancellationToken)
    {
        // Chunks hold at most 1000 ids, so one page with an empty last_id covers the whole chunk
        // and no paging follows.
        using var request = CreateRequest(settings, HttpMethod.Post, "v3/product/info/list", new { filter = new { offer_id = offerIds }, last_id = string.Empty, limit = Math.Min(offerIds.Count, 1000) });
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Ozon price lookup failed with {(int)response.StatusCode}: {body}");
        using var document = JsonDocument.Parse(body);
        var prices = new Dictionary<string, OzonPriceSnapshot>(StringComparer.OrdinalIgnoreCase);
        // A response without an items array yields an empty map, so in price-only mode every offer
        // then fails with a missing price.
        if (!document.RootElement.TryGetProperty("items", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array) return prices;
        foreach (var item in itemsElement.EnumerateArray())
        {
            var offerId = GetString(item, "offer_id"); if (string.IsNullOrWhiteSpace(offerId)) continue;
            // Price fields are read from a nested price object when one exists, otherwise from the
            // item itself.
            var source = item.TryGetProperty("price", out var priceElement) && priceElement.ValueKind == JsonValueKind.Object ? priceElement : item;
            // The first listed name carrying a parsable value wins, even if it is zero. For
            // example, price_value 0 stops the search before price is read.
            var price = GetDecimal(source, "price_value", "price", "marketing_price", "value", "old_price");
            var minimum = GetDecimal(source, "min_price");
            var old = GetDecimal(source, "old_price");
            // Offers without a positive price are left out, so the caller treats them as missing.
            if (price > 0m) prices[offerId] = new OzonPriceSnapshot(price, minimum, old);
        }
        return prices;
    }

    private async Task<MarketplaceUpdateResult> PostProductCommandAsync(GeneralSettings settings, string endpoint, object payload, IReadOnlyCollection<string> offerIds, string operationName, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(settings, HttpMethod.Post, endpoint, payload);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // An HTTP failure marks every id in the batch failed, each with its own error holding the
        // truncated body.
        if (!response.IsSuccessStatusCode) return new MarketplaceUpdateResult { Processed = offerIds.Count, FailedOfferIds = [.. offerIds], Errors = [.. offerIds.Select(id => $"{id}: {operationName} request failed with {(int)response.StatusCode}: {Truncate(body)}")] };
        // Starts by assuming success and demotes an id only when its result entry reports errors
        // or an explicit false update. Ids missing from the response therefore count as
        // successful.
        var successful = new HashSet<string>(offerIds, StringComparer.OrdinalIgnoreCase);
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(body);
            var results = document.RootElement.TryGetProperty("result", out var resultsElement) && resultsElement.ValueKind == JsonValueKind.Array ? resultsElement : default;
            // A body without a result array leaves every id successful.
            if (results.ValueKind != JsonValueKind.Array) return new MarketplaceUpdateResult { Processed = offerIds.Count, Successful = successful.Count, SuccessfulOfferIds = [.. successful], FailedOfferIds = [.. failed], Errors = [.. errors] };
            foreach (var result in results.EnumerateArray())
            {
                // A reported id that was not in the batch is still added to failed when it carries
                // errors.
                var id = GetString(result, "offer_id"); if (string.IsNullOrWhiteSpace(id)) continue;
                var itemErrors = new List<string>();
                // Each error becomes "message code"; when one part is blank only the other is
                // kept, and an entry with both blank is ignored.
                if (result.TryGetProperty("errors", out var errorsElement) && errorsElement.ValueKind == JsonValueKind.Array) foreach (var e in errorsElement.EnumerateArray()) { var code = GetString(e, "code"); var message = GetString(e, "message"); var text = string.Join(" ", new[] { message, code }.Where(x => !string.IsNullOrWhiteSpace(x))); if (!string.IsNullOrWhiteSpace(text)) itemErrors.Add(text); }
                // Only an explicit false counts as not updated; a missing or non-boolean updated
                // field leaves the id successful.
                var notUpdated = result.TryGetProperty("updated", out var updatedElement) && updatedElement.ValueKind is JsonValueKind.True or JsonValueKind.False && !updatedElement.GetBoolean();
                if (itemErrors.Count > 0 || notUpdated) { successful.Remove(id); failed.Add(id); errors.Add($"{id}: {operationName} update failed: {(itemErrors.Count > 0 ? string.Join("; ", itemErrors) : "Ozon did not confirm the change")}"); }
            }
        }
        catch (JsonException) { }
        // If the body is not valid JSON, the parse error is swallowed and the ids demoted so far
        // are returned; with nothing parsed, all ids stay successful.
        return new MarketplaceUpdateResult { Processed = offerIds.Count, Successful = successful.Count, SuccessfulOfferIds = [.. successful], FailedOfferIds = [.. failed], Errors = [.. errors] };
    }

    private HttpRequestMessage CreateRequest(GeneralSettings settings, HttpMethod method, string endpoint, object payload)
    {
        // The leading slash of the endpoint is trimmed so it appends to the base path instead of
        // replacing it.
        var request = new HttpRequestMessage(method, new Uri(new Uri(settings.OzonApiBaseUrl.TrimEnd('/') + "/"), endpoint.TrimStart('/')));
        request.Headers.TryAddWithoutValidation("Client-Id", settings.OzonClientId);
        request.Headers.TryAddWithoutValidation("Api-Key", settings.OzonApiKey);
        request.Content = JsonContent.Create(payload, options: SerializerOptions);
        return request;
    }

    /// <summary>
    /// A missing property gives an empty string. Non-string values give their raw JSON text, so the
    /// number 123 becomes "123".
    /// </summary>
    private static string GetString(JsonElement e, string p) => !e.TryGetProperty(p, out var v) ? string.Empty : v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : v.ToString();
    private static decimal GetDecimal(JsonElement e, params string[] names)
    {
        // Accepts JSON numbers or strings parsed in the invariant culture with NumberStyles.Any. A
        // present but unparsable value falls through to the next name, and 0 is returned when
        // nothing matches.
        foreach (var name in names) if (e.TryGetProperty(name, out var v)) { if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d; if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d; }
        return 0m;
    }
    /// <summary>
    /// Rounds to at most two decimals without trailing zeros: 12.50 gives "12.5" and 99.999 gives
    /// "100".
    /// </summary>
    private static string FormatDecimal(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Line breaks become spaces, and text longer than 240 characters is cut to 240 plus an
    /// ellipsis.
    /// </summary>
    private static string Truncate(string value) => string.IsNullOrWhiteSpace(value) ? "no response body" : (value.Replace("\r", " ").Replace("\n", " ").Trim() is var t && t.Length > 240 ? t[..240] + "…" : t);
    /// <summary>
    /// Called before any request is built, so missing credentials fail fast.
    /// </summary>
    private static void EnsureConfigured(GeneralSettings settings) { if (string.IsNullOrWhiteSpace(settings.OzonClientId) || string.IsNullOrWhiteSpace(settings.OzonApiKey)) throw new InvalidOperationException("Ozon Client-Id and Api-Key must be configured."); }
    /// <summary>
    /// Holds current Ozon values, each defaulting to 0 when absent from the lookup.
    /// </summary>
    private sealed record OzonPriceSnapshot(decimal Price, decimal MinimumPrice, decimal OldPrice);
}
