/*
 * Exercises WildberriesApiClient against a fake HTTP handler. The handler answers each request
 * from a lambda over the request and its body, and it keeps every request and body in Sent for
 * later checks. The shared Offers and Mappings give one mapped offer with stock, one mapped offer
 * with zero stock, and one offer, C-3, with no card. That lets each update test see success,
 * refusal and the unmapped case. Assertions read Sent by index, so they depend on the order and
 * number of calls the client makes.
 */
using System.Net;
using System.Text.Json;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Services;

namespace Alritix.Lite.Tests;

public sealed class WildberriesApiClientTests
{
    /// <summary>
    /// C-3 has no entry in Mappings, which drives the unmapped-offer failures. The last argument is
    /// the stock amount: A-1's stocks body carries amount 5.
    /// </summary>
    private static readonly CalculatedOffer[] Offers =
    [
        new(1, "A-1", 100m, 2m, 199m, 0m, 199m, 5),
        new(2, "B-2", 50m, 2m, 99m, 0m, 99m, 0),
        new(3, "C-3", 50m, 2m, 99m, 0m, 99m, 1),
    ];

    /// <summary>
    /// Keys ignore letter case. The barcode here is what the stocks update sends as sku, and NmId
    /// is what the price update sends as nmID.
    /// </summary>
    private static readonly Dictionary<string, WildberriesProductMapping> Mappings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A-1"] = new() { VendorCode = "A-1", NmId = 101, Barcode = "2000000000011" },
        ["B-2"] = new() { VendorCode = "B-2", NmId = 102, Barcode = "2000000000028" },
    };

    /// <summary>
    /// DryRun is off so updates reach the handler. Tests flip DryRun or the warehouse id on their
    /// own instance.
    /// </summary>
    private static GeneralSettings CreateSettings() => new() { WildberriesEnabled = true, WildberriesApiToken = "wb-token", WildberriesWarehouseId = "55", DryRun = false };

    private static WildberriesApiClient CreateClient(TestHandler handler) => new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5999") });

    [Fact]
    public async Task Checks_the_three_apis_and_reports_a_wrong_token()
    {
        // The token is compared as the raw Authorization header value, with no scheme prefix. Any
        // other token gets 401 from every endpoint.
        var handler = new TestHandler((request, _) => request.Headers.Authorization?.ToString() != "wb-token"
            ? TestHandler.Json("""{"title":"unauthorized"}""", HttpStatusCode.Unauthorized)
            : request.RequestUri!.AbsolutePath switch
            {
                "/api/v3/warehouses" => TestHandler.Json("""[{"id":55,"name":"Склад 1"},{"id":56,"name":"Склад 2"}]"""),
                "/content/v2/get/cards/list" => TestHandler.Json("""{"cards":[{"nmID":101,"vendorCode":"A-1"}],"cursor":{"total":1}}"""),
                _ => TestHandler.Json("""{"data":{"listGoods":[]}}"""),
            });
        var client = CreateClient(handler);

        var ok = await client.CheckConnectionAsync("wb-token");
        var refused = await client.CheckConnectionAsync("wrong");

        Assert.True(ok.IsSuccessful);
        // Two warehouses and one card in the cards response yield (2, 1).
        Assert.Equal((2, 1), (ok.WarehouseCount, ok.ProductCountSample));
        Assert.False(refused.MarketplaceAccess || refused.ContentAccess || refused.PricesAccess);
        // The prices check reports the status code and the raw response body in its message.
        Assert.Equal("Wildberries Prices вернул 401: {\"title\":\"unauthorized\"}", refused.PricesMessage);
        // Sent[2] is the third request of the first check, so the check calls warehouses, content
        // and prices in that order.
        Assert.Equal("/api/v2/list/goods/filter", handler.Sent[2].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task Lists_warehouses_and_every_card_page_by_page()
    {
        // The second card page is served only when the request body carries the first page's
        // cursor nmID 100. The first page holds 100 cards and the second holds 1.
        var handler = new TestHandler((request, body) => request.RequestUri!.AbsolutePath == "/api/v3/warehouses"
            ? TestHandler.Json("""[{"id":55,"name":"Склад продавца","officeId":3}]""")
            : body.Contains("\"nmID\":100")
                ? TestHandler.Json("""{"cards":[{"nmID":200,"vendorCode":"B-2","sizes":[{"skus":["2000000000028"]}]}],"cursor":{"updatedAt":"2026-12-01T10:00:00Z","nmID":200,"total":1}}""")
                : TestHandler.Json(JsonSerializer.Serialize(new
                {
                    cards = Enumerable.Range(1, 100).Select(i => new { nmID = i, vendorCode = $"V-{i}", sizes = new[] { new { skus = new[] { $"bar-{i}" } } } }),
                    cursor = new { updatedAt = "2026-12-01T09:00:00Z", nmID = 100, total = 100 },
                })));
        var client = CreateClient(handler);

        var warehouse = Assert.Single(await client.GetWarehousesAsync("wb-token"));
        var mappings = await client.GetProductMappingsAsync("wb-token");

        Assert.Equal((55L, "Склад продавца"), (warehouse.Id, warehouse.Name));
        // The 100 cards from page one plus 1 from page two give 101. Any further request would
        // carry cursor nmID 200 and get page one again, so this count also shows paging stops
        // after the short page.
        Assert.Equal(101, mappings.Count);
        // The barcode comes from the first sku of the first size.
        Assert.Equal(("V-1", 1L, "bar-1"), (mappings[0].VendorCode, mappings[0].NmId, mappings[0].Barcode));
        Assert.Equal(("B-2", 200L, "2000000000028"), (mappings[100].VendorCode, mappings[100].NmId, mappings[100].Barcode));
        // Sent[0] is the warehouses call, so Sent[2] is the second card page, whose cursor repeats
        // the first page's updatedAt.
        var cursor = JsonDocument.Parse(handler.Sent[2].Body).RootElement.GetProperty("settings").GetProperty("cursor");
        Assert.Equal("2026-12-01T09:00:00Z", cursor.GetProperty("updatedAt").GetString());
    }

    [Fact]
    public async Task Updates_prices_by_card_and_fails_unmapped_offers_and_refused_chunks()
    {
        // This captured flag switches the handler to a 400 refusal between calls.
        var refuse = false;
        var handler = new TestHandler((_, _) => refuse
            ? TestHandler.Json("""{"data":null,"error":true,"errorText":"Invalid price"}""", HttpStatusCode.BadRequest)
            : TestHandler.Json("""{"data":{"id":9001,"alreadyExists":false},"error":false,"errorText":""}"""));
        var client = CreateClient(handler);
        var settings = CreateSettings();

        var result = await client.UpdatePricesAsync(Offers, Mappings, settings);
        refuse = true;
        var refused = await client.UpdatePricesAsync(Offers.Take(1).ToArray(), Mappings, settings);
        settings.DryRun = true;
        var dryRun = await client.UpdatePricesAsync(Offers, Mappings, settings);

        // A-1 and B-2 are mapped and succeed together under the single task id 9001, while C-3
        // fails with no card.
        Assert.Equal(["A-1", "B-2"], result.SuccessfulOfferIds);
        Assert.Equal([9001L], result.TaskIds);
        Assert.Equal(["C-3"], result.FailedOfferIds);
        Assert.Contains("C-3: карточка Wildberries с таким артикулом продавца не найдена", result.Errors);
        var sent = JsonDocument.Parse(handler.Sent[0].Body).RootElement.GetProperty("data")[0];
        // The price goes out as an integer, 199 for A-1, keyed by its nmID 101.
        Assert.Equal((101L, 199L), (sent.GetProperty("nmID").GetInt64(), sent.GetProperty("price").GetInt64()));
        Assert.Equal(["A-1"], refused.FailedOfferIds);
        Assert.Contains("Invalid price", Assert.Single(refused.Errors));
        // The dry run counts the two mapped offers as successful.
        Assert.Equal(2, dryRun.Successful);
        // One request for the first call, one for the refused call and none for the dry run make
        // 2.
        Assert.Equal(2, handler.Sent.Count);
    }

    [Fact]
    public async Task Updates_stocks_by_barcode_on_the_warehouse()
    {
        // A body with B-2's barcode gets a 409 with a NotFound item; any other body gets 204 No
        // Content.
        var handler = new TestHandler((_, body) => body.Contains("2000000000028")
            ? TestHandler.Json("""[{"code":"NotFound","data":[{"sku":"2000000000028"}],"message":"Товар не найден"}]""", HttpStatusCode.Conflict)
            : new HttpResponseMessage(HttpStatusCode.NoContent));
        var client = CreateClient(handler);
        var settings = CreateSettings();

        var result = await client.UpdateStocksAsync(Offers.Take(1).ToArray(), Mappings, settings);
        var refused = await client.UpdateStocksAsync(Offers.Skip(1).ToArray(), Mappings, settings);
        settings.WildberriesWarehouseId = "главный";

        Assert.Equal(["A-1"], result.SuccessfulOfferIds);
        Assert.Equal(HttpMethod.Put, handler.Sent[0].Request.Method);
        // The path takes warehouse id 55 from settings.
        Assert.Equal("/api/v3/stocks/55", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        // Stocks are keyed by barcode, with the amount taken from the offer.
        Assert.Equal("""{"stocks":[{"sku":"2000000000011","amount":5}]}""", handler.Sent[0].Body);
        // B-2 fails on the 409 and C-3 for lack of a mapping. Sorting keeps the check independent
        // of their order.
        Assert.Equal(["B-2", "C-3"], refused.FailedOfferIds.Order());
        Assert.Contains(refused.Errors, e => e.StartsWith("B-2: stocks update failed: 409") && e.Contains("Товар не найден"));
        // With the non-numeric warehouse id set above, the call throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.UpdateStocksAsync(Offers, Mappings, settings));
    }
}
