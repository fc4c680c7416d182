/*
 * Exercises the data layer against real SQLite files in the temp folder. DatabaseInitializer
 * creates and seeds the schema, and the repositories read and write suppliers, settings, price
 * rules, products and sync logs. SecretProtector keeps passwords and API keys encrypted in the
 * stored rows, while the repositories hand them back as plain text. Most tests start from
 * TestData.CreateInitializedDbAsync, so the seeded supplier and its three Ozon price rules are
 * present and appear in the assertions. Raw rows are read with AsNoTracking to see what the
 * database holds rather than an entity the context already tracks.
 */
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Alritix.Lite.Infrastructure.Repositories;
using Alritix.Lite.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Tests;

public sealed class DataTests
{
    [Fact]
    public async Task Initializer_seeds_once_and_restores_columns_older_databases_lack()
    {
        // A fixed path lets the second context below open the same file the first one altered.
        var path = Path.Combine(Path.GetTempPath(), $"alritix-{Guid.NewGuid():N}.db");
        await using (var db = TestData.CreateDb(path))
        {
            await new DatabaseInitializer(db).InitializeAsync();
            // Dropping columns and writing a plain key imitate a database made before these
            // columns existed and before keys were encrypted; the second InitializeAsync must
            // restore both columns and encrypt the key.
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Suppliers DROP COLUMN Password");
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE GeneralSettings DROP COLUMN YandexMarketApiKey");
            await db.Database.ExecuteSqlRawAsync("UPDATE GeneralSettings SET OzonApiKey = 'plain-key'");
        }

        // A fresh context makes the second initializer work from the altered file, not from state
        // cached in the first context.
        await using (var db = TestData.CreateDb(path))
        {
            await new DatabaseInitializer(db).InitializeAsync();

            // Single shows that the repeated initialization did not seed the supplier a second
            // time.
            var supplier = Assert.Single(await db.Suppliers.ToListAsync());
            Assert.Equal("Стопит", supplier.Name);
            var rules = await new PriceRuleRepository(db).GetForSupplierAsync(supplier.Id, MarketplaceCodes.Ozon);
            // The three seeded Ozon rules come back in order, with upper bounds 300 and 400 and an
            // open-ended last rule.
            Assert.Equal([300m, 400m, null], rules.Select(r => r.UpperCost));
            var raw = await db.GeneralSettings.AsNoTracking().SingleAsync();
            // The stored value has been encrypted by the initializer, and the repository below
            // decrypts it back to the original text.
            Assert.True(SecretProtector.IsProtected(raw.OzonApiKey));
            Assert.Equal("plain-key", (await new GeneralSettingsRepository(db).GetAsync()).OzonApiKey);
        }
    }

    [Fact]
    public async Task Supplier_repository_saves_lists_toggles_and_deletes()
    {
        await using var db = await TestData.CreateInitializedDbAsync();
        var repository = new SupplierRepository(db);

        // SaveAsync returns the stored entity, and its Id drives the calls that follow; saving it
        // again with a new password updates the row rather than adding one.
        var saved = await repository.SaveAsync(new Supplier { Name = "Альфа", Login = "user", Password = "secret" });
        saved.Password = "secret-2";
        await repository.SaveAsync(saved);
        await repository.UpdateEnabledAsync(saved.Id, false);
        await repository.UpdateStatusAsync(saved.Id, "Обработан Ozon", DateTime.UtcNow);

        // The raw row holds the password encrypted, while GetAsync returns it decrypted, together
        // with the enabled flag and the status set by the two update calls.
        var raw = await db.Suppliers.AsNoTracking().SingleAsync(s => s.Id == saved.Id);
        Assert.True(SecretProtector.IsProtected(raw.Password));
        var loaded = await repository.GetAsync(saved.Id);
        Assert.Equal("secret-2", loaded!.Password);
        Assert.False(loaded.IsEnabled);
        Assert.Equal("Обработан Ozon", loaded.LastStatus);
        // The list holds the new supplier and the seeded one, in this order.
        Assert.Equal(["Альфа", "Стопит"], (await repository.GetAllAsync()).Select(s => s.Name));

        // A price rule and a product are attached to the supplier so that DeleteAsync can be shown
        // to remove them along with it.
        await new PriceRuleRepository(db).ReplaceForSupplierAsync(saved.Id, MarketplaceCodes.Ozon, [new PriceRule { Multiplier = 2m }]);
        await new ProductRepository(db).UpsertSupplierRowsAsync(saved, [new SupplierProductRow("A-1", "Товар", "", 10m, 1)]);
        await repository.DeleteAsync(saved.Id);

        Assert.Null(await repository.GetAsync(saved.Id));
        Assert.False(await db.PriceRules.AnyAsync(r => r.SupplierId == saved.Id));
        Assert.False(await db.Products.AnyAsync(p => p.SupplierId == saved.Id));
    }

    [Fact]
    public async Task Settings_repository_stores_secrets_encrypted()
    {
        await using var db = await TestData.CreateInitializedDbAsync();
        var repository = new GeneralSettingsRepository(db);
        var settings = await repository.GetAsync();
        settings.OzonApiKey = "ozon-key";
        settings.WildberriesApiToken = "wb-token";
        // DryRun is saved with the secrets to check that plain settings survive the same save and
        // reload.
        settings.DryRun = false;

        await repository.SaveAsync(settings);

        var raw = await db.GeneralSettings.AsNoTracking().SingleAsync();
        Assert.True(SecretProtector.IsProtected(raw.OzonApiKey));
        Assert.True(SecretProtector.IsProtected(raw.WildberriesApiToken));
        var loaded = await repository.GetAsync();
        Assert.Equal(("ozon-key", "wb-token", false), (loaded.OzonApiKey, loaded.WildberriesApiToken, loaded.DryRun));
    }

    [Fact]
    public async Task Price_rule_repository_replaces_one_marketplace_only()
    {
        await using var db = await TestData.CreateInitializedDbAsync();
        var repository = new PriceRuleRepository(db);
        var supplierId = (await db.Suppliers.SingleAsync()).Id;

        // The rules are given without SortOrder; the repository numbers them 1 and 2 in list order
        // and leaves the supplier's three Ozon rules untouched.
        await repository.ReplaceForSupplierAsync(supplierId, MarketplaceCodes.Wildberries, [new PriceRule { UpperCost = 100m, Multiplier = 3m }, new PriceRule { Multiplier = 2m }]);

        var wildberries = await repository.GetForSupplierAsync(supplierId, MarketplaceCodes.Wildberries);
        Assert.Equal([(100m, 3m, 1), (null, 2m, 2)], wildberries.Select(r => (r.UpperCost, r.Multiplier, r.SortOrder)));
        Assert.Equal(3, (await repository.GetForSupplierAsync(supplierId, MarketplaceCodes.Ozon)).Count);
    }

    [Fact]
    public async Task Product_repository_merges_price_rows_and_stores_results()
    {
        await using var db = await TestData.CreateInitializedDbAsync();
        // The supplier's 5% discount is expected to be copied onto its products.
        var supplier = await new SupplierRepository(db).SaveAsync(new Supplier { Name = "Альфа", DiscountPercent = 5m });
        var repository = new ProductRepository(db);

        // The row with a blank offer id is dropped, so only A-1 and B-2 are stored.
        await repository.UpsertSupplierRowsAsync(supplier, [new("A-1", "Чайник", "", 100m, 3), new("B-2", "", "Бренд", 50m, 1), new(" ", "Пусто", "", 1m, 1)]);
        // B-2 is missing from this price list, so it is disabled but kept.
        await repository.UpsertSupplierRowsAsync(supplier, [new("A-1", "Чайник", "", 120m, 4)]);
        // This snapshot is checked further down, after B-2 has come back.
        var afterMissing = await repository.GetAllAsync();
        // The lowercase "a-1" matches the stored "A-1" without creating a second product. B-2
        // returns enabled, its empty name falls back to the offer id, and its Ozon status reads
        // "awaiting processing".
        await repository.UpsertSupplierRowsAsync(supplier, [new("a-1", "Чайник", "", 120m, 4), new("B-2", "", "", 55m, 2)]);

        Assert.False(afterMissing.Single(p => p.OfferId == "B-2").IsEnabled);
        var products = await repository.GetAllAsync();
        Assert.Equal(2, products.Count);
        var kettle = products.Single(p => p.OfferId == "A-1");
        Assert.Equal((120m, 4, 5m, "Альфа"), (kettle.SupplierPrice, kettle.SupplierStock, kettle.DiscountPercent, kettle.SupplierName));
        var returned = products.Single(p => p.OfferId == "B-2");
        Assert.True(returned.IsEnabled);
        Assert.Equal(("B-2", "Ожидает обработки"), (returned.Name, returned.OzonSyncStatus));
        // A batch whose only row has a blank offer id is rejected as a whole, unlike the first
        // batch, where such a row was dropped beside valid ones.
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.UpsertSupplierRowsAsync(supplier, [new(" ", "", "", 1m, 1)]));

        // This calculated offer gives the kettle a multiplier of 2, a final price of 229 and an
        // Ozon stock of 3.
        await repository.UpdateCalculatedAsync([new CalculatedOffer(kettle.Id, "A-1", 114m, 2m, 229m, 0m, 229m, 3)]);
        // Only the YandexMarket status follows these lists. A-1, present in the third list,
        // becomes "updated", while B-2, present only in the first two, becomes "found but not
        // updated".
        await repository.UpdateMarketplaceStatusesAsync(supplier.Id, MarketplaceCodes.YandexMarket, ["A-1", "B-2"], ["A-1", "B-2"], ["A-1"], []);

        products = await repository.GetAllAsync();
        kettle = products.Single(p => p.OfferId == "A-1");
        Assert.Equal((229m, 2m, 3), (kettle.CalculatedPrice, kettle.AppliedMultiplier, kettle.OzonStock));
        Assert.Equal(("Обновлён", "Не синхронизирован"), (kettle.YandexMarketSyncStatus, kettle.OzonSyncStatus));
        Assert.Equal("Найден, но не обновлён", products.Single(p => p.OfferId == "B-2").YandexMarketSyncStatus);
    }

    [Fact]
    public async Task Sync_log_repository_starts_completes_lists_and_clears()
    {
        await using var db = await TestData.CreateInitializedDbAsync();
        var repository = new SyncLogRepository(db);

        // Two runs are started so that GetRecentAsync(1) must pick the later one, the only one
        // completed.
        var first = await repository.StartAsync("Ozon · Альфа");
        var second = await repository.StartAsync("Ozon · Бета");
        await repository.CompleteAsync(second, "Выполнено", 10, 8, 8, 8, 0, 0, "Результат Ozon");

        var recent = await repository.GetRecentAsync(1);
        var log = Assert.Single(recent);
        // The stored status "Выполнено" is shown as "Готово" through DisplayStatus.
        Assert.Equal((second, "Готово", "Результат Ozon"), (log.Id, log.DisplayStatus, log.Message));
        Assert.NotNull(log.FinishedAtUtc);
        Assert.NotEqual(first, second);

        // ClearAsync removes every log, so the parameterless GetRecentAsync returns nothing.
        await repository.ClearAsync();
        Assert.Empty(await repository.GetRecentAsync());
    }

    [Fact]
    public void Secret_protector_round_trips_and_refuses_a_value_protected_elsewhere()
    {
        var protectedValue = SecretProtector.Protect("ключ");
        Assert.True(SecretProtector.IsProtected(protectedValue));
        // Protecting the same text twice gives different results, so the output is not a fixed
        // function of the input.
        Assert.NotEqual(protectedValue, SecretProtector.Protect("ключ"));
        Assert.Equal("ключ", SecretProtector.Unprotect(protectedValue));
        // A value that was never protected is returned unchanged.
        Assert.Equal("plain", SecretProtector.Unprotect("plain"));

        // A value not produced by Protect in this process must make Unprotect fail with a message
        // about another computer, instead of being returned as plain text like "plain" above.
        var foreign = "dpapi:v1:" + Convert.ToBase64String(new byte[48]);
        var error = Assert.Throws<InvalidOperationException>(() => SecretProtector.Unprotect(foreign));
        Assert.Contains("другом компьютере", error.Message);
    }
}
