/*
 * Drives OzonApiClient through a TestHandler and checks both the JSON it sends to the Ozon seller
 * API and how it reads the answers. The cases cover a connection check, price and stock updates,
 * price updates that keep the current price when UpdatePrices is off, HTTP refusals and dry runs.
 * The two Offers share one shape, and CreateSettings gives a live configuration with a numeric
 * warehouse id that each test adjusts before calling the client.
 */
using System.Net;
using System.Text.Json;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Services;

namespace Alritix.Lite.Tests;

public sealed class OzonApiClientTests
{
    /// <summary>
    /// Each offer carries the product id, the offer id, a final price of 199 or 99 and a stock of 5
    /// or 0.
    /// </summary>
    private static readonly CalculatedOffer[] Offers =
    [
        new(1, "A-1", 100m, 2m, 199m, 0m, 199m, 5),
        new(2, "B-2", 50m, 2m, 99m, 0m, 99m, 0),
    ];

    private static GeneralSettings CreateSettings() => new()
    {
        OzonClientId = "123",
        OzonApiKey = "key",
        OzonWarehouseId = "777",
        OzonApiBaseUrl = "https://ozon.test",
        DryRun = false,
    };

    [Fact]
    public async Task Checks_the_connection_and_updates_prices_and_stocks()
    {
        // One canned answer serves all three calls and marks both offers as updated.
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"result":[{"offer_id":"A-1","updated":true},{"offer_id":"B-2","updated":true}]}"""));
        var client = new OzonApiClient(new HttpClient(handler));
        var settings = CreateSettings();

        var connection = await client.CheckConnectionAsync(settings);
        var prices = await client.UpdatePricesAsync(Offers, settings);
        var stocks = await client.UpdateStocksAsync(Offers, settings);

        Assert.True(connection.IsSuccessful);
        Assert.Equal(["A-1", "B-2"], prices.SuccessfulOfferIds);
        Assert.Equal(2, stocks.Successful);
        Assert.Equal(
            ["/v1/product/info/list", "/v1/product/import/prices", "/v2/products/stocks"],
            handler.Sent.Select(x => x.Request.RequestUri!.AbsolutePath));
        Assert.All(handler.Sent, x => Assert.Equal("key", x.Request.Headers.GetValues("Api-Key").Single()));
        var price = JsonDocument.Parse(handler.Sent[1].Body).RootElement.GetProperty("prices")[0];
        // Prices are sent as strings without decimals, and the calculated price fills both price
        // and min_price.
        Assert.Equal(("A-1", "199", "199"), (price.GetProperty("offer_id").GetString(), price.GetProperty("price").GetString(), price.GetProperty("min_price").GetString()));
        var stock = JsonDocument.Parse(handler.Sent[2].Body).RootElement.GetProperty("stocks")[0];
        // The warehouse id from settings, the text "777", is sent as a JSON number.
        Assert.Equal((5, 777L), (stock.GetProperty("stock").GetInt32(), stock.GetProperty("warehouse_id").GetInt64()));
    }

    [Fact]
    public async Task Keeps_the_current_price_when_only_the_minimum_is_updated_and_reads_item_errors()
    {
        // The client first reads current prices from /v3/product/info/list and only then sends the
        // update; every other path gets an item-level refusal for A-1.
        var handler = new TestHandler((request, _) => request.RequestUri!.AbsolutePath == "/v3/product/info/list"
            ? TestHandler.Json("""{"items":[{"offer_id":"A-1","marketing_price":"220","price":"250.00","old_price":"300","min_price":"150"}]}""")
            : TestHandler.Json("""{"result":[{"offer_id":"A-1","updated":false,"errors":[{"code":"PRICE_TOO_LOW","message":"Цена ниже допустимой"}]}]}"""));
        var settings = CreateSettings();
        // With UpdatePrices off, only the minimum price comes from the calculation.
        settings.UpdatePrices = false;

        var result = await new OzonApiClient(new HttpClient(handler)).UpdatePricesAsync(Offers, settings);

        var sent = JsonDocument.Parse(handler.Sent[1].Body).RootElement.GetProperty("prices");
        Assert.Equal(1, sent.GetArrayLength());
        // The current "250.00" is sent as "250" with old price 300, while min_price is the
        // calculated 199. B-2 is left out because Ozon returned no current price for it.
        Assert.Equal(("250", "300", "199"), (sent[0].GetProperty("price").GetString(), sent[0].GetProperty("old_price").GetString(), sent[0].GetProperty("min_price").GetString()));
        // Both offers fail: B-2 because its price is missing, A-1 because Ozon answered updated
        // false. The item error is reported as the message followed by the code.
        Assert.Equal(["A-1", "B-2"], result.FailedOfferIds.Order());
        Assert.Contains(result.Errors, e => e.StartsWith("B-2: Ozon did not return the current price"));
        Assert.Contains("A-1: prices update failed: Цена ниже допустимой PRICE_TOO_LOW", result.Errors);
    }

    [Fact]
    public async Task Reports_refusals_and_sends_nothing_in_dry_run()
    {
        // Every request gets a 401 with a JSON body.
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"message":"Invalid Api-Key"}""", HttpStatusCode.Unauthorized));
        var client = new OzonApiClient(new HttpClient(handler));
        var settings = CreateSettings();

        var connection = await client.CheckConnectionAsync(settings);
        var stocks = await client.UpdateStocksAsync(Offers, settings);
        settings.DryRun = true;
        var dryRun = await client.UpdatePricesAsync(Offers, settings);
        // A warehouse id that is not a number is refused with an exception, even while DryRun is
        // still on.
        settings.OzonWarehouseId = "склад";

        Assert.False(connection.IsSuccessful);
        Assert.Contains("401", connection.Message);
        Assert.Equal(["A-1", "B-2"], stocks.FailedOfferIds);
        Assert.Contains("A-1: stocks request failed with 401: {\"message\":\"Invalid Api-Key\"}", stocks.Errors);
        Assert.Equal(2, dryRun.Successful);
        // Only the connection check and the stock request reached the handler; the dry-run price
        // update sent nothing yet counted both offers as successful.
        Assert.Equal(2, handler.Sent.Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.UpdateStocksAsync(Offers, settings));
    }
}
