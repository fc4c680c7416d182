/*
 * Exercises YandexMarketApiClient through the same recording handler. Its settings give campaign
 * 12 and business 34, so each test can check which id lands in which path. Connection checks go by
 * campaign, catalogue lookups and prices by business, and stocks by campaign with the offer id as
 * sku. Refusals are checked to surface the status code and the server's error message, and dry
 * runs to send nothing.
 */
using System.Net;
using System.Text.Json;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Services;

namespace Alritix.Lite.Tests;

public sealed class YandexMarketApiClientTests
{
    /// <summary>
    /// A-1 has differing prices, 199 and 189, so the price body shows which value goes where; B-2
    /// has zero stock.
    /// </summary>
    private static readonly CalculatedOffer[] Offers = [new(1, "A-1", 100m, 2m, 199m, 0m, 189m, 5), new(2, "B-2", 50m, 2m, 99m, 0m, 99m, 0)];

    private static GeneralSettings CreateSettings() => new()
    {
        YandexMarketEnabled = true,
        YandexMarketApiKey = "ym-key",
        YandexMarketCampaignId = "12",
        YandexMarketBusinessId = "34",
        DryRun = false,
    };

    private static YandexMarketApiClient CreateClient(TestHandler handler) => new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5999") });

    /// <summary>
    /// Builds an OK offer-mappings response listing the given offer ids.
    /// </summary>
    private static HttpResponseMessage Catalogue(params string[] offerIds)
        => TestHandler.Json(JsonSerializer.Serialize(new { status = "OK", result = new { offerMappings = offerIds.Select(id => new { offer = new { offerId = id } }) } }));

    [Fact]
    public async Task Checks_and_diagnoses_the_campaign_and_the_catalogue()
    {
        // The key travels in an Api-Key header. GET requests get the campaign, and any other
        // request gets the two-offer catalogue.
        var handler = new TestHandler((request, _) => request.Headers.GetValues("Api-Key").Single() != "ym-key"
            ? TestHandler.Json("""{"status":"ERROR","errors":[{"code":"UNAUTHORIZED","message":"Invalid Api-Key"}]}""", HttpStatusCode.Unauthorized)
            : request.Method == HttpMethod.Get ? TestHandler.Json("""{"campaign":{"id":12}}""") : Catalogue("A-1", "B-2"));
        var client = CreateClient(handler);
        var settings = CreateSettings();

        var connection = await client.CheckConnectionAsync(settings);
        var diagnostic = await client.DiagnoseAsync(settings);
        settings.YandexMarketApiKey = "wrong";
        var refused = await client.CheckConnectionAsync(settings);
        var refusedDiagnostic = await client.DiagnoseAsync(settings);

        Assert.True(connection.IsSuccessful);
        Assert.Equal("/v2/campaigns/12", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        Assert.True(diagnostic.IsSuccessful);
        // The diagnostic's catalogue request returns two offer mappings, so the sample count is 2.
        Assert.Equal(2, diagnostic.OfferCountSample);
        Assert.False(refused.IsSuccessful);
        Assert.Contains("401", refused.Message);
        Assert.Contains("Invalid Api-Key", refused.Message);
        // With a wrong key neither the campaign nor the business check passes.
        Assert.False(refusedDiagnostic.CampaignAccess || refusedDiagnostic.BusinessAccess);
    }

    [Fact]
    public async Task Tells_which_offer_ids_are_in_the_catalogue()
    {
        // A body naming FAIL gets 403; otherwise only A-1 is listed.
        var handler = new TestHandler((_, body) => body.Contains("FAIL") ? TestHandler.Json("{}", HttpStatusCode.Forbidden) : Catalogue("A-1"));
        var client = CreateClient(handler);

        var existing = await client.GetExistingOfferIdsAsync(["A-1", "B-2"], CreateSettings());

        // B-2 was asked about but not returned, so only A-1 comes back.
        Assert.Equal(["A-1"], existing);
        Assert.Equal("/v2/businesses/34/offer-mappings", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("""{"offerIds":["A-1","B-2"]}""", handler.Sent[0].Body);
        // A non-success status surfaces as HttpRequestException rather than an empty result.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetExistingOfferIdsAsync(["FAIL"], CreateSettings()));
    }

    [Fact]
    public async Task Updates_prices_in_roubles_and_fails_a_refused_chunk()
    {
        var refuse = false;
        var handler = new TestHandler((_, _) => refuse
            ? TestHandler.Json("""{"status":"ERROR","errors":[{"code":"BAD_REQUEST","message":"Price too low"}]}""", HttpStatusCode.BadRequest)
            : TestHandler.Json("""{"status":"OK"}"""));
        var client = CreateClient(handler);
        var settings = CreateSettings();

        var result = await client.UpdatePricesAsync(Offers, settings);
        refuse = true;
        var refused = await client.UpdatePricesAsync(Offers, settings);
        settings.DryRun = true;
        var dryRun = await client.UpdatePricesAsync(Offers, settings);

        Assert.Equal(2, result.Successful);
        Assert.Equal("/v2/businesses/34/offer-prices/updates", handler.Sent[0].Request.RequestUri!.AbsolutePath);
        var price = JsonDocument.Parse(handler.Sent[0].Body).RootElement.GetProperty("offers")[0].GetProperty("price");
        // value carries 199 and minimumForBestseller carries 189, both decimals in RUR.
        Assert.Equal((199m, "RUR", 189m), (price.GetProperty("value").GetDecimal(), price.GetProperty("currencyId").GetString(), price.GetProperty("minimumForBestseller").GetDecimal()));
        // A refused chunk fails every offer in it, each with its own error line.
        Assert.Equal(["A-1", "B-2"], refused.FailedOfferIds);
        Assert.Contains(refused.Errors, e => e.StartsWith("A-1: prices update failed: 400") && e.Contains("Price too low"));
        Assert.Equal(2, dryRun.Successful);
        // Both offers went in one request per call, and the dry run sent none.
        Assert.Equal(2, handler.Sent.Count);
    }

    [Fact]
    public async Task Updates_stocks_of_the_campaign_by_offer_id()
    {
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"status":"OK"}"""));
        var settings = CreateSettings();

        var result = await CreateClient(handler).UpdateStocksAsync(Offers, settings);

        Assert.Equal(2, result.Successful);
        Assert.Equal((HttpMethod.Put, "/v2/campaigns/12/offers/stocks"), (handler.Sent[0].Request.Method, handler.Sent[0].Request.RequestUri!.AbsolutePath));
        // Each offer id becomes a sku with one count item, and zero stock is still sent.
        Assert.Equal("""{"skus":[{"sku":"A-1","items":[{"count":5}]},{"sku":"B-2","items":[{"count":0}]}]}""", handler.Sent[0].Body);
    }
}
