/*
 * Runs SynchronizationService end to end. A CSV price list on disk is read, matched to products,
 * priced with the supplier's rules and sent to Ozon, Wildberries or Yandex Market through one
 * TestHandler; afterwards the product statuses, the supplier's LastStatus, the sync log and
 * LastSummary are checked. PrepareAsync builds an initialized database with Ozon credentials, a
 * supplier pointing at the CSV and two price rules for the chosen marketplace. Each test owns its
 * context and disposes it through `await using var _`. The run lock tested near the end is shared
 * across service instances.
 */
using System.Text;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Alritix.Lite.Infrastructure.Repositories;

namespace Alritix.Lite.Tests;

public sealed class SynchronizationServiceTests
{
    /// <summary>
    /// Only A-1 survives parsing: the next row has no article, and B-2 is priced 0.
    /// </summary>
    private const string Csv = "Артикул;Наименование;Цена;Остаток\nA-1;Чайник;1000,5;10\n;Без артикула;100;1\nB-2;Без цены;0;5\n";

    /// <summary>
    /// Returns the context undisposed, and the caller takes ownership of it.
    /// </summary>
    private static async Task<(AppDbContext Db, Supplier Supplier, GeneralSettings Settings)> PrepareAsync(string marketplace)
    {
        var db = await TestData.CreateInitializedDbAsync();
        var settingsRepository = new GeneralSettingsRepository(db);
        var settings = await settingsRepository.GetAsync();
        settings.OzonClientId = "123";
        settings.OzonApiKey = "ozon-key";
        settings.OzonWarehouseId = "777";
        settings.OzonApiBaseUrl = "https://ozon.test";
        // DryRun keeps its stored value, and the first test shows that a run made with it sends
        // nothing.
        await settingsRepository.SaveAsync(settings);
        var supplier = await new SupplierRepository(db).SaveAsync(new Supplier
        {
            Name = "Альфа",
            PriceUrl = TestData.WriteFile(".csv", Encoding.UTF8.GetBytes(Csv)),
            FileType = "CSV",
            ArticleColumn = "Артикул",
            NameColumn = "Наименование",
            PriceColumn = "Цена",
            StockColumn = "Остаток",
        });
        // Costs up to 500 get ×3, and the open last rule gives ×2 for the rest.
        await new PriceRuleRepository(db).ReplaceForSupplierAsync(supplier.Id, marketplace, [new PriceRule { UpperCost = 500m, Multiplier = 3m }, new PriceRule { Multiplier = 2m }]);
        return (db, supplier, settings);
    }

    [Fact]
    public async Task Syncs_a_csv_supplier_to_ozon_in_dry_run_then_for_real()
    {
        var (db, supplier, settings) = await PrepareAsync(MarketplaceCodes.Ozon);
        await using var _ = db;
        // The answer marks A-1 updated for both the price call and the stock call.
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"result":[{"offer_id":"A-1","updated":true}]}"""));
        var service = TestData.CreateSync(db, handler);

        await service.RunSupplierMarketplaceSyncAsync(supplier.Id, MarketplaceCodes.Ozon);
        Assert.Empty(handler.Sent);
        // The dry run reports what would have been accepted, while no request reaches the handler.
        Assert.StartsWith("Результат тестового запуска Ozon: обработано строк прайса 1, совпало товаров 1, принято 1.", service.LastSummary);

        settings.DryRun = false;
        // The change has to be saved through the repository, because the service is given only
        // repositories to read settings from.
        await new GeneralSettingsRepository(db).SaveAsync(settings);
        await service.RunSupplierMarketplaceSyncAsync(supplier.Id, MarketplaceCodes.Ozon);

        // A real Ozon run sends two requests, prices and then stocks.
        Assert.Equal(2, handler.Sent.Count);
        Assert.Equal("Результат Ozon: обработано строк прайса 1, совпало товаров 1, принято 1, обновлено 1, отправлено 0, не обновлено 0.", service.LastSummary);
        var product = Assert.Single(await new ProductRepository(db).GetAllAsync());
        // A-1 costs 1000.5, above the 500 bound, so the applied multiplier is 2; 2009 and 9 are
        // the price and stock the service derives from that cost and the stock of 10.
        Assert.Equal(("A-1", 1000.5m, 2m, 2009m, 9, "Обновлён"), (product.OfferId, product.CostPrice, product.AppliedMultiplier, product.CalculatedPrice, product.OzonStock, product.OzonSyncStatus));
        Assert.Equal("Обработан Ozon", (await new SupplierRepository(db).GetAsync(supplier.Id))!.LastStatus);
        var log = (await new SyncLogRepository(db).GetRecentAsync())[0];
        Assert.Equal(("Ozon · Альфа", "Готово", 1), (log.Operation, log.DisplayStatus, log.UpdatedCount));
    }

    [Fact]
    public async Task Syncs_a_supplier_to_wildberries()
    {
        var (db, supplier, settings) = await PrepareAsync(MarketplaceCodes.Wildberries);
        await using var _ = db;
        settings.WildberriesEnabled = true;
        settings.WildberriesApiToken = "wb-token";
        settings.WildberriesWarehouseId = "55";
        settings.DryRun = false;
        await new GeneralSettingsRepository(db).SaveAsync(settings);
        // Answers are routed by path. The card list maps vendorCode A-1 to a card and a SKU, the
        // upload task returns the id 9001 that the summary must quote, and any other call gets a
        // 204.
        var handler = new TestHandler((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/content/v2/get/cards/list" => TestHandler.Json("""{"cards":[{"nmID":101,"vendorCode":"A-1","sizes":[{"skus":["2000000000011"]}]}],"cursor":{"total":1}}"""),
            "/api/v2/upload/task" => TestHandler.Json("""{"data":{"id":9001},"error":false}"""),
            _ => new HttpResponseMessage(System.Net.HttpStatusCode.NoContent),
        });

        var service = TestData.CreateSync(db, handler);
        await service.RunSupplierMarketplaceSyncAsync(supplier.Id, MarketplaceCodes.Wildberries);

        Assert.Equal(
            "Результат Wildberries: обработано строк прайса 1, совпало товаров 1, принято 1, обновлено 1, отправлено 0, не обновлено 0. Задачи на обновление: 9001.",
            service.LastSummary);
        // The third request sets stocks for warehouse 55 taken from settings.
        Assert.Equal("/api/v3/stocks/55", handler.Sent[2].Request.RequestUri!.AbsolutePath);
        var product = Assert.Single(await new ProductRepository(db).GetAllAsync());
        // A Wildberries run leaves the Ozon status as "not synchronized".
        Assert.Equal(("Обновлён", "Не синхронизирован"), (product.WildberriesSyncStatus, product.OzonSyncStatus));
    }

    [Fact]
    public async Task Syncs_a_supplier_to_yandex_market_and_skips_offers_missing_from_the_catalogue()
    {
        var (db, supplier, settings) = await PrepareAsync(MarketplaceCodes.YandexMarket);
        await using var _ = db;
        // Adds C-3 at 300, which passes parsing but is missing from the Yandex Market catalogue.
        File.AppendAllText(supplier.PriceUrl, "C-3;Утюг;300;2\n");
        settings.YandexMarketEnabled = true;
        settings.YandexMarketApiKey = "ym-key";
        settings.YandexMarketCampaignId = "12";
        settings.YandexMarketBusinessId = "34";
        settings.DryRun = false;
        await new GeneralSettingsRepository(db).SaveAsync(settings);
        // Offer mappings are requested under business id 34 and list only A-1.
        var handler = new TestHandler((request, _) => request.RequestUri!.AbsolutePath == "/v2/businesses/34/offer-mappings"
            ? TestHandler.Json("""{"status":"OK","result":{"offerMappings":[{"offer":{"offerId":"A-1"}}]}}""")
            : TestHandler.Json("""{"status":"OK"}"""));

        var service = TestData.CreateSync(db, handler);
        await service.RunSupplierMarketplaceSyncAsync(supplier.Id, MarketplaceCodes.YandexMarket);

        // Both rows match products, but only A-1 is accepted and updated; C-3 is counted as not
        // updated.
        Assert.StartsWith("Результат YandexMarket: обработано строк прайса 2, совпало товаров 2, принято 1, обновлено 1, отправлено 0, не обновлено 1.", service.LastSummary);
        Assert.Contains("C-3: пропущен, в Yandex.Market offer_id не найден в каталоге", service.LastSummary);
        var statuses = (await new ProductRepository(db).GetAllAsync()).ToDictionary(p => p.OfferId, p => p.YandexMarketSyncStatus);
        // C-3 is kept with a "not found in the account" status rather than dropped.
        Assert.Equal(("Обновлён", "Не найден в кабинете"), (statuses["A-1"], statuses["C-3"]));
    }

    [Fact]
    public async Task Runs_every_enabled_supplier_on_every_enabled_marketplace()
    {
        var (db, _, _) = await PrepareAsync(MarketplaceCodes.Ozon);
        await using var _ = db;
        var suppliers = new SupplierRepository(db);
        // Disabling the seeded supplier leaves Альфа as the only supplier expected to run.
        await suppliers.UpdateEnabledAsync((await suppliers.GetAllAsync()).Single(s => s.Name == "Стопит").Id, false);

        await TestData.CreateSync(db, new TestHandler((_, _) => TestHandler.Json("{}"))).RunFullSyncAsync();

        var log = Assert.Single(await new SyncLogRepository(db).GetRecentAsync());
        // DryRun is still on, so the full run logs a trial-run status for Ozon and nothing else.
        Assert.Equal(("Ozon · Альфа", "Пробный запуск выполнен"), (log.Operation, log.Status));
    }

    [Fact]
    public async Task Refuses_a_second_run_while_one_runs()
    {
        var (db, supplier, settings) = await PrepareAsync(MarketplaceCodes.Ozon);
        await using var _ = db;
        settings.DryRun = false;
        await new GeneralSettingsRepository(db).SaveAsync(settings);
        var entered = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        // The handler signals that the first run is inside an HTTP call and holds it there until
        // release is set.
        var handler = new TestHandler(async (_, _) =>
        {
            entered.TrySetResult();
            await release.Task;
            return TestHandler.Json("""{"result":[]}""");
        });
        var service = TestData.CreateSync(db, handler);

        var first = service.RunSupplierMarketplaceSyncAsync(supplier.Id, MarketplaceCodes.Ozon);
        // Waiting here makes sure the lock is held before the second attempt.
        await entered.Task;
        // A second service instance is refused as well, so the lock does not belong to a single
        // instance.
        var second = await Assert.ThrowsAsync<InvalidOperationException>(() => TestData.CreateSync(db, handler).RunFullSyncAsync());
        // Releasing and then awaiting the first run lets it finish and free the lock before the
        // next test.
        release.SetResult();
        await first;

        Assert.Equal("Синхронизация уже выполняется.", second.Message);
    }

    [Fact]
    public async Task Records_the_error_of_a_disabled_marketplace()
    {
        var (db, supplier, settings) = await PrepareAsync(MarketplaceCodes.Ozon);
        await using var _ = db;
        // With Ozon switched off, a supplier-marketplace run must fail and record the failure.
        settings.OzonEnabled = false;
        await new GeneralSettingsRepository(db).SaveAsync(settings);
        var service = TestData.CreateSync(db, new TestHandler((_, _) => TestHandler.Json("{}")));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunSupplierMarketplaceSyncAsync(supplier.Id, MarketplaceCodes.Ozon));
        // With Ozon off, no marketplace is left for a whole-supplier run.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunSupplierSyncAsync(supplier.Id));

        Assert.Equal("Маркетплейс Ozon выключен в настройках.", error.Message);
        Assert.StartsWith("Не выбран ни один маркетплейс", none.Message);
        // The error is stored on the supplier prefixed with the marketplace name, and it is logged
        // with an error status.
        Assert.Equal("Ozon: " + error.Message, (await new SupplierRepository(db).GetAsync(supplier.Id))!.LastStatus);
        var log = (await new SyncLogRepository(db).GetRecentAsync())[0];
        Assert.Equal(("Ошибка", error.Message), (log.DisplayStatus, log.Message));
    }
}
