using System.Data;
using Alritix.Lite.Core.Enums;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Data;

/// <summary>First-run setup: applies the schema the app ships with, idempotently.</summary>
public sealed class DatabaseInitializer
{
    private readonly AppDbContext db;

    public DatabaseInitializer(AppDbContext db)
    {
        this.db = db;
    }

    public async Task InitializeAsync()
    {
        // On a database that already has tables, this changes nothing, so the three column checks
        // that follow cover older files.
        await db.Database.EnsureCreatedAsync();
        await EnsureSupplierPasswordColumnAsync();
        await EnsureProductColumnsAsync();
        await EnsureSettingsColumnsAsync();

        // The new row takes its defaults from GeneralSettings. It is staged here and written by
        // the save further down.
        if (!await db.GeneralSettings.AnyAsync())
            db.GeneralSettings.Add(new GeneralSettings());

        if (!await db.Suppliers.AnyAsync())
        {
            var stopit = new Supplier
            {
                Name = "Стопит",
                FileType = SupplierFileType.Xml,
                DiscountPercent = 0m,
                IsEnabled = true,
            };
            db.Suppliers.Add(stopit);
            // Saving here gives stopit its generated Id, which the price rules below need as their
            // SupplierId.
            await db.SaveChangesAsync();

            // The rules are ordered by SortOrder 1 to 3 with UpperCost values of 300, 400 and
            // null.
            db.PriceRules.AddRange(
                new PriceRule { SupplierId = stopit.Id, Marketplace = MarketplaceCodes.Ozon, UpperCost = 300m, Multiplier = 4.5m, SortOrder = 1 },
                new PriceRule { SupplierId = stopit.Id, Marketplace = MarketplaceCodes.Ozon, UpperCost = 400m, Multiplier = 4.2m, SortOrder = 2 },
                new PriceRule { SupplierId = stopit.Id, Marketplace = MarketplaceCodes.Ozon, UpperCost = null, Multiplier = 3.9m, SortOrder = 3 });
        }

        // Writes the staged settings row and price rules. If both tables already had data, nothing
        // is pending.
        await db.SaveChangesAsync();
        // Runs on every start. The IsProtected checks make repeated runs leave values that are
        // already encrypted as they are.
        await ProtectSecretsAsync();
    }

    /// <summary>
    /// Encrypts marketplace keys and supplier passwords that are still stored in plain text.
    /// </summary>
    private async Task ProtectSecretsAsync()
    {
        // Lets the method skip the database write when every secret is empty or already protected.
        var changed = false;

        // Only the row with Id 1 is examined. If no such row exists, the settings keys are
        // skipped.
        var settings = await db.GeneralSettings.SingleOrDefaultAsync(s => s.Id == 1);
        if (settings != null)
        {
            // Null and empty values are skipped. Values that are already protected are left alone
            // so they are not encrypted twice.
            if (!string.IsNullOrEmpty(settings.OzonApiKey) && !SecretProtector.IsProtected(settings.OzonApiKey))
            {
                settings.OzonApiKey = SecretProtector.Protect(settings.OzonApiKey);
                changed = true;
            }

            if (!string.IsNullOrEmpty(settings.WildberriesApiToken) && !SecretProtector.IsProtected(settings.WildberriesApiToken))
            {
                settings.WildberriesApiToken = SecretProtector.Protect(settings.WildberriesApiToken);
                changed = true;
            }

            if (!string.IsNullOrEmpty(settings.YandexMarketApiKey) && !SecretProtector.IsProtected(settings.YandexMarketApiKey))
            {
                settings.YandexMarketApiKey = SecretProtector.Protect(settings.YandexMarketApiKey);
                changed = true;
            }
        }

        // Loads every supplier so that each password can be checked in memory.
        var suppliers = await db.Suppliers.ToListAsync();
        foreach (var supplier in suppliers)
        {
            if (!string.IsNullOrEmpty(supplier.Password) && !SecretProtector.IsProtected(supplier.Password))
            {
                supplier.Password = SecretProtector.Protect(supplier.Password);
                changed = true;
            }
        }

        if (changed)
            await db.SaveChangesAsync();
    }

    /// <summary>
    /// EF Core's EnsureCreated only builds a database that has no tables yet, so the
    /// column is added here when it is missing.
    /// </summary>
    private async Task EnsureSupplierPasswordColumnAsync()
    {
        // Uses the context's own connection. It is left open here, so later EF Core calls run on
        // it.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // Each row returned describes one column, with the column name at ordinal 1.
        command.CommandText = "PRAGMA table_info(Suppliers)";
        var exists = false;
        await using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // The comparison ignores case, as SQLite does with column names.
                if (string.Equals(reader.GetString(1), "Password", StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (!exists)
        {
            await using var alter = connection.CreateCommand();
            // The column is nullable, so existing rows get NULL, which ProtectSecretsAsync then
            // skips.
            alter.CommandText = "ALTER TABLE Suppliers ADD COLUMN Password TEXT NULL";
            await alter.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Adds the product columns that a database created by an earlier version lacks.
    /// </summary>
    private async Task EnsureProductColumnsAsync()
    {
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        // Gathers the existing column names once, compared without regard to case, before any
        // ALTER runs.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(Products)";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                columns.Add(reader.GetString(1));
        }

        // Each missing name is added on its own as a nullable INTEGER. Names already present are
        // skipped, so a second run issues no ALTER. The names come from this fixed array.
        foreach (var column in new[] { "IsSupplierAssociate", "YandexMarketSku", "WbNmId" })
        {
            if (columns.Contains(column))
                continue;

            await using var command = connection.CreateCommand();
            command.CommandText = $"ALTER TABLE Products ADD COLUMN {column} INTEGER NULL";
            await command.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Adds the settings columns that a database created by an earlier version lacks.
    /// </summary>
    private async Task EnsureSettingsColumnsAsync()
    {
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(GeneralSettings)";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                columns.Add(reader.GetString(1));
        }

        // Same approach as for Products, but these columns are added as nullable TEXT.
        foreach (var column in new[] { "YandexMarketApiKey", "YandexMarketCampaignId", "YandexMarketBusinessId" })
        {
            if (columns.Contains(column))
                continue;

            await using var command = connection.CreateCommand();
            command.CommandText = $"ALTER TABLE GeneralSettings ADD COLUMN {column} TEXT NULL";
            await command.ExecuteNonQueryAsync();
        }
    }
}
