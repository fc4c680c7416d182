// Stand-in for the Ozon Seller API, the Wildberries seller APIs and the Yandex.Market Partner API on one address,
// for running the example on a machine that can't reach the marketplaces. It serves only the endpoints and fields
// that OzonApiClient, WildberriesApiClient and YandexMarketApiClient call, and holds one seller's cabinet in memory:
//   dotnet run --project stubs/MarketplaceStub -- --urls http://127.0.0.1:5080 --token demo-token
//       --offers A-100,B-200 --warehouse 55 --campaign 12 --business 34
// A wrong token gets 401; an unknown offer or warehouse gets the error the client reads; accepted prices and stocks
// are kept, come back from the read endpoints and are printed here.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

// Runs one in-memory seller cabinet shared by all three marketplaces. A price or stock accepted
// through one marketplace's endpoint is stored per offer id and is returned by the other
// marketplaces' read endpoints too. Wildberries ids are derived from the order of the offers: the
// first offer gets nmID 100001 and barcode "20" followed by that number padded to 11 digits, for
// example 2000000100001. A request that names an unknown offer, warehouse, campaign or business
// gets an error, and Ozon reports such errors per item.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();

var token = app.Configuration["token"] ?? "demo-token";
var offers = (app.Configuration["offers"] ?? "A-100,B-200").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var warehouse = app.Configuration["warehouse"] ?? "55";
var campaign = app.Configuration["campaign"] ?? "12";
var business = app.Configuration["business"] ?? "34";
var known = offers.ToHashSet();
var nmIds = offers.Select((offer, index) => (offer, nmId: 100001L + index)).ToDictionary(x => x.offer, x => x.nmId);
var barcodes = offers.ToDictionary(offer => offer, offer => $"20{nmIds[offer]:D11}");
var prices = new ConcurrentDictionary<string, decimal>();
var minimumPrices = new ConcurrentDictionary<string, decimal>();
var stocks = new ConcurrentDictionary<string, int>();
var taskId = 0L;

// Wildberries takes the token in Authorization, Ozon and Yandex.Market in Api-Key.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? string.Empty;
    var key = path.StartsWith("/api/") || path.StartsWith("/content/") ? context.Request.Headers.Authorization.ToString() : context.Request.Headers["Api-Key"].ToString();
    if (key == token)
    {
        await next();
        return;
    }

    Console.WriteLine($"401 {context.Request.Method} {path}: неверный токен");
    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    await context.Response.WriteAsJsonAsync(new { status = "ERROR", message = "Unauthorized: invalid API token", errors = new[] { new { code = "UNAUTHORIZED", message = "Invalid API token" } } });
});

void Accept(string marketplace, string what, string offer, object value) => Console.WriteLine($"{marketplace}: {what} {offer} = {value}");
string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
decimal Number(JsonElement element) => element.ValueKind == JsonValueKind.String ? decimal.Parse(element.GetString()!, CultureInfo.InvariantCulture) : element.GetDecimal();
object[] OzonErrors(bool ok, string code, string message) => ok ? [] : [new { code, message }];

// Ozon Seller API.
app.MapPost("/v1/product/info/list", () => Results.Json(new { items = Array.Empty<object>() }));
app.MapPost("/v3/product/info/list", (JsonElement body) => Results.Json(new
{
    items = body.GetProperty("filter").GetProperty("offer_id").EnumerateArray().Select(x => x.GetString()!)
        .Where(offer => known.Contains(offer) && prices.ContainsKey(offer))
        .Select(offer => new { offer_id = offer, price = Text(prices[offer]), old_price = "0", min_price = Text(minimumPrices.GetValueOrDefault(offer)) }),
}));
app.MapPost("/v1/product/import/prices", (JsonElement body) => Results.Json(new
{
    result = body.GetProperty("prices").EnumerateArray().Select(item =>
    {
        var offer = item.GetProperty("offer_id").GetString()!;
        var ok = known.Contains(offer);
        if (ok)
        {
            prices[offer] = Number(item.GetProperty("price"));
            if (item.GetProperty("min_price").GetString() is { Length: > 0 } min) minimumPrices[offer] = decimal.Parse(min, CultureInfo.InvariantCulture);
            Accept("Ozon", "цена", offer, prices[offer]);
        }

        return new { offer_id = offer, updated = ok, errors = OzonErrors(ok, "PRODUCT_IS_NOT_CREATED", "Product not found") };
    }).ToArray(),
}));
app.MapPost("/v2/products/stocks", (JsonElement body) => Results.Json(new
{
    result = body.GetProperty("stocks").EnumerateArray().Select(item =>
    {
        var offer = item.GetProperty("offer_id").GetString()!;
        var warehouseOk = item.GetProperty("warehouse_id").ToString() == warehouse;
        var ok = known.Contains(offer) && warehouseOk;
        if (ok)
        {
            stocks[offer] = item.GetProperty("stock").GetInt32();
            Accept("Ozon", "остаток", offer, stocks[offer]);
        }

        return new { offer_id = offer, updated = ok, errors = OzonErrors(ok, warehouseOk ? "PRODUCT_IS_NOT_CREATED" : "WAREHOUSE_NOT_FOUND", warehouseOk ? "Product not found" : "Warehouse not found") };
    }).ToArray(),
}));

// Wildberries: marketplace, content and prices APIs.
app.MapGet("/api/v3/warehouses", () => Results.Json(new[] { new { id = long.Parse(warehouse), name = "Склад продавца" } }));
app.MapPost("/content/v2/get/cards/list", (JsonElement body) =>
{
    var cursor = body.GetProperty("settings").GetProperty("cursor");
    var limit = cursor.GetProperty("limit").GetInt32();
    var after = cursor.TryGetProperty("nmID", out var nmId) ? nmId.GetInt64() : 0;
    var page = offers.Where(offer => nmIds[offer] > after).Take(limit).ToArray();
    return Results.Json(new
    {
        cards = page.Select(offer => new { nmID = nmIds[offer], vendorCode = offer, sizes = new[] { new { skus = new[] { barcodes[offer] } } } }),
        cursor = new { updatedAt = "2026-12-01T00:00:00Z", nmID = page.Length > 0 ? nmIds[page[^1]] : after, total = page.Length },
    });
});
app.MapGet("/api/v2/list/goods/filter", () => Results.Json(new
{
    data = new { listGoods = offers.Select(offer => new { nmID = nmIds[offer], vendorCode = offer, sizes = new[] { new { price = prices.GetValueOrDefault(offer) } } }) },
}));
app.MapPost("/api/v2/upload/task", (JsonElement body) =>
{
    var items = body.GetProperty("data").EnumerateArray().Select(x => (nmId: x.GetProperty("nmID").GetInt64(), price: x.GetProperty("price").GetDecimal())).ToArray();
    var unknown = items.Where(x => !nmIds.ContainsValue(x.nmId)).Select(x => x.nmId).ToArray();
    if (unknown.Length > 0) return Results.Json(new { data = (object?)null, error = true, errorText = "Unknown nmID: " + string.Join(", ", unknown) }, statusCode: 400);
    foreach (var (nm, price) in items)
    {
        var offer = nmIds.First(x => x.Value == nm).Key;
        prices[offer] = price;
        Accept("Wildberries", "цена", offer, price);
    }

    return Results.Json(new { data = new { id = Interlocked.Increment(ref taskId), alreadyExists = false }, error = false, errorText = string.Empty });
});
app.MapPut("/api/v3/stocks/{warehouseId}", (string warehouseId, JsonElement body) =>
{
    if (warehouseId != warehouse) return Results.Json(new { code = "NotFound", message = "Склад не найден" }, statusCode: 404);
    var items = body.GetProperty("stocks").EnumerateArray().Select(x => (sku: x.GetProperty("sku").GetString()!, amount: x.GetProperty("amount").GetInt32())).ToArray();
    var unknown = items.Where(x => !barcodes.ContainsValue(x.sku)).Select(x => new { x.sku }).ToArray();
    if (unknown.Length > 0) return Results.Json(new[] { new { code = "NotFound", data = unknown, message = "Товар не найден" } }, statusCode: 409);
    foreach (var (sku, amount) in items)
    {
        var offer = barcodes.First(x => x.Value == sku).Key;
        stocks[offer] = amount;
        Accept("Wildberries", "остаток", offer, amount);
    }

    return Results.NoContent();
});

// Yandex.Market Partner API.
IResult YandexError(int status, string code, string message) => Results.Json(new { status = "ERROR", errors = new[] { new { code, message } } }, statusCode: status);
app.MapGet("/v2/campaigns/{campaignId}", (string campaignId) => campaignId != campaign
    ? YandexError(404, "NOT_FOUND", "Campaign not found")
    : Results.Json(new { campaign = new { id = long.Parse(campaign), business = new { id = long.Parse(business) } } }));
app.MapPost("/v2/businesses/{businessId}/offer-mappings", (string businessId, int? limit, JsonElement body) =>
{
    if (businessId != business) return YandexError(404, "NOT_FOUND", "Business not found");
    var requested = body.TryGetProperty("offerIds", out var ids) ? ids.EnumerateArray().Select(x => x.GetString()!).Where(known.Contains) : offers.Take(limit ?? 100);
    return Results.Json(new
    {
        status = "OK",
        result = new { offerMappings = requested.Select(offer => new { offer = new { offerId = offer, basicPrice = prices.TryGetValue(offer, out var price) ? new { value = price, currencyId = "RUR" } : null } }) },
    });
});
app.MapPost("/v2/businesses/{businessId}/offer-prices/updates", (string businessId, JsonElement body) =>
{
    var items = body.GetProperty("offers").EnumerateArray().ToArray();
    var unknown = items.Select(x => x.GetProperty("offerId").GetString()!).Where(offer => !known.Contains(offer)).ToArray();
    if (businessId != business || unknown.Length > 0) return YandexError(400, "OFFER_NOT_FOUND", "Offers not found: " + string.Join(", ", unknown));
    foreach (var item in items)
    {
        var offer = item.GetProperty("offerId").GetString()!;
        var price = item.GetProperty("price");
        if (price.TryGetProperty("value", out var value)) prices[offer] = value.GetDecimal();
        if (price.TryGetProperty("minimumForBestseller", out var minimum)) minimumPrices[offer] = minimum.GetDecimal();
        Accept("YandexMarket", "цена", offer, prices.GetValueOrDefault(offer));
    }

    return Results.Json(new { status = "OK" });
});
app.MapPut("/v2/campaigns/{campaignId}/offers/stocks", (string campaignId, JsonElement body) =>
{
    var items = body.GetProperty("skus").EnumerateArray().Select(x => (sku: x.GetProperty("sku").GetString()!, count: x.GetProperty("items")[0].GetProperty("count").GetInt32())).ToArray();
    var unknown = items.Where(x => !known.Contains(x.sku)).Select(x => x.sku).ToArray();
    if (campaignId != campaign || unknown.Length > 0) return YandexError(400, "OFFER_NOT_FOUND", "Offers not found: " + string.Join(", ", unknown));
    foreach (var (sku, count) in items)
    {
        stocks[sku] = count;
        Accept("YandexMarket", "остаток", sku, count);
    }

    return Results.Json(new { status = "OK" });
});

Console.WriteLine($"Заглушка площадок: токен {token}, товары {string.Join(", ", offers)}, склад {warehouse}, кампания {campaign}, кабинет {business}.");
app.Run();
