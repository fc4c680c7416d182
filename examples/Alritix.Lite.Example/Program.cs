// The caller's part, as the seller's desktop tool does it: settings for one marketplace, a supplier with its price list,
// the real SynchronizationService, one sync of that supplier on that marketplace, and what it left behind.
//   dotnet run --project examples/Alritix.Lite.Example -- <Ozon|Wildberries|YandexMarket> <price list path or URL>
//       [--stub http://127.0.0.1:5080] [--token demo-token] [--warehouse 55] [--campaign 12] [--business 34]
//       [--db alritix-example.db] [--dry-run]
using Alritix.Lite.Core.Models;
using Alritix.Lite.Core.Services;
using Alritix.Lite.Infrastructure.Data;
using Alritix.Lite.Infrastructure.Repositories;
using Alritix.Lite.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

// Configures one marketplace and one supplier in a local SQLite database, runs a single sync of
// that pair through SynchronizationService, then prints the supplier's products and the newest
// sync log entry. The database is created first because every repository below shares the same
// context. Settings, the supplier and its price rules are all saved before the sync starts, and
// the sync is given those same repositories. Whether the sync succeeds or throws, the table and
// log are still printed, so the state it left behind is visible either way.
if (args.Length < 2 || !MarketplaceCodes.All.Contains(args[0]))
{
    Console.Error.WriteLine("Использование: Alritix.Lite.Example <Ozon|Wildberries|YandexMarket> <путь или ссылка на прайс> [--stub URL] [--token T] [--warehouse ID] [--campaign ID] [--business ID] [--db файл] [--dry-run]");
    return 2;
}

// Returns the argument that follows "--name". If the flag is absent, or is the last argument with
// nothing after it, the fallback is used instead: "--token x" gives "x", while a trailing
// "--token" gives "demo-token".
string Option(string name, string fallback) => Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var marketplace = args[0];
var priceUrl = Uri.TryCreate(args[1], UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http") ? args[1] : Path.GetFullPath(args[1]);
var stub = Option("stub", "http://127.0.0.1:5080");
var token = Option("token", "demo-token");
var warehouse = Option("warehouse", "55");

await using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={Option("db", "alritix-example.db")}").Options);
await new DatabaseInitializer(db).InitializeAsync();

var settingsRepository = new GeneralSettingsRepository(db);
var settings = await settingsRepository.GetAsync();
settings.OzonEnabled = marketplace == MarketplaceCodes.Ozon;
settings.WildberriesEnabled = marketplace == MarketplaceCodes.Wildberries;
settings.YandexMarketEnabled = marketplace == MarketplaceCodes.YandexMarket;
// One token is written into all three marketplaces' credentials, because the stub checks a single
// token.
settings.OzonClientId = "1";
settings.OzonApiKey = settings.WildberriesApiToken = settings.YandexMarketApiKey = token;
settings.OzonWarehouseId = settings.WildberriesWarehouseId = warehouse;
settings.OzonApiBaseUrl = stub;
settings.YandexMarketCampaignId = Option("campaign", "12");
settings.YandexMarketBusinessId = Option("business", "34");
settings.DryRun = args.Contains("--dry-run");
await settingsRepository.SaveAsync(settings);

var suppliers = new SupplierRepository(db);
// A supplier that already has this PriceUrl is reused, so running the example again updates the
// same row instead of adding another supplier.
var supplier = (await suppliers.GetAllAsync()).FirstOrDefault(s => s.PriceUrl == priceUrl) ?? new Supplier { Name = "Пример: " + Path.GetFileName(priceUrl) };
supplier.PriceUrl = priceUrl;
// For example, "prices.xlsx" gives "XLSX", and a link gives "LINK". The column names set below
// must match the headers in the price list.
supplier.FileType = priceUrl.StartsWith("http") ? "LINK" : Path.GetExtension(priceUrl).TrimStart('.').ToUpperInvariant();
supplier.ArticleColumn = "Артикул";
supplier.NameColumn = "Наименование";
supplier.BrandColumn = "Бренд";
supplier.PriceColumn = "Цена";
supplier.StockColumn = "Остаток";
supplier = await suppliers.SaveAsync(supplier);

var rules = new PriceRuleRepository(db);
// Rules are seeded only when this supplier has none for this marketplace, so rules edited between
// runs are kept.
if ((await rules.GetForSupplierAsync(supplier.Id, marketplace)).Count == 0)
    await rules.ReplaceForSupplierAsync(supplier.Id, marketplace, [new PriceRule { UpperCost = 500m, Multiplier = 2m }, new PriceRule { Multiplier = 1.6m }]);

// Wildberries and Yandex.Market share this client. Ozon's client and the file reader get their own
// clients with no base address.
var marketplaceHttp = new HttpClient { BaseAddress = new Uri(stub) };
var products = new ProductRepository(db);
var logs = new SyncLogRepository(db);
var sync = new SynchronizationService(
    suppliers,
    new SupplierFileReader(new HttpClient()),
    products,
    rules,
    settingsRepository,
    new PriceRuleCalculator(),
    new OzonApiClient(new HttpClient()),
    new WildberriesApiClient(marketplaceHttp),
    new YandexMarketApiClient(marketplaceHttp),
    logs);

var exitCode = 0;
try
{
    // Any exception stops only the sync. It sets exit code 1, and the report below still runs.
    await sync.RunSupplierMarketplaceSyncAsync(supplier.Id, marketplace);
    Console.WriteLine(sync.LastSummary);
}
catch (Exception ex)
{
    Console.Error.WriteLine("Синхронизация не выполнена: " + ex.Message);
    exitCode = 1;
}

Console.WriteLine();
Console.WriteLine($"{"Артикул",-10} {"Себест.",10} {"Коэф.",6} {"Цена",10} {"Остаток",8}  Статус {marketplace}");
// Only this supplier's enabled products are listed. The status column is picked to match the
// marketplace that was synced.
foreach (var product in (await products.GetAllAsync()).Where(p => p.SupplierId == supplier.Id && p.IsEnabled))
{
    var status = marketplace == MarketplaceCodes.Wildberries ? product.WildberriesSyncStatus
        : marketplace == MarketplaceCodes.YandexMarket ? product.YandexMarketSyncStatus
        : product.OzonSyncStatus;
    Console.WriteLine($"{product.OfferId,-10} {product.CostPrice,10:0.##} {product.AppliedMultiplier,6:0.##} {product.CalculatedPrice,10:0.##} {product.OzonStock,8}  {status}");
}

Console.WriteLine();
Console.WriteLine("Поставщик: " + (await suppliers.GetAsync(supplier.Id))!.DisplayStatus);
// Takes the single most recent log entry, which is expected to be the one written by the sync
// above.
var log = (await logs.GetRecentAsync(1))[0];
Console.WriteLine($"Журнал: {log.Operation} · {log.DisplayStatus} · {log.DisplayMessage}");
// 2 means bad usage, 1 means the sync threw, and 0 means it completed.
return exitCode;
