/*
 * Stores products with EF Core. It reads the catalogue, merges a supplier's price-list rows into
 * that supplier's products, saves calculated offer prices, and records each product's sync status
 * per marketplace. Each write method loads tracked entities, changes them in memory and commits
 * once through SaveChangesAsync, so an exception before that call writes nothing. Within a
 * supplier, products are matched by trimmed supplier article, ignoring case. OfferId starts out
 * equal to that article and is later compared with marketplace offer ids.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Repositories;

public sealed class ProductRepository(AppDbContext db) : IProductRepository
{
    public async Task<IReadOnlyList<Product>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The list is read-only and untracked, ordered by supplier name and then by product name.
        return await db.Products.AsNoTracking().OrderBy(product => product.SupplierName).ThenBy(product => product.Name).ToListAsync(cancellationToken);
    }

    public async Task UpsertSupplierRowsAsync(Supplier supplier, IReadOnlyCollection<SupplierProductRow> rows, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(supplier);
        ArgumentNullException.ThrowIfNull(rows);

        var currentSupplierId = supplier.Id;
        var currentSupplierName = supplier.Name ?? string.Empty;
        var discountPercent = supplier.DiscountPercent;

        // New products store this Id as their SupplierId, so the supplier must already have a
        // database key.
        if (currentSupplierId <= 0) throw new InvalidOperationException("Поставщик должен быть сохранён в базе.");

        // Drops rows with a blank article, trims the fields, uses the article as the name when the
        // name is blank, and turns a null brand into empty. Rows are then deduplicated by article
        // ignoring case, and the first one is kept; "AB-1 " and "ab-1" become one row with article
        // "AB-1".
        var normalizedRows = rows.Where(row => !string.IsNullOrWhiteSpace(row.SupplierArticle)).Select(row => row with { SupplierArticle = row.SupplierArticle.Trim(), Name = string.IsNullOrWhiteSpace(row.Name) ? row.SupplierArticle.Trim() : row.Name.Trim(), Brand = row.Brand?.Trim() ?? string.Empty }).GroupBy(row => row.SupplierArticle, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToArray();
        // This throws before any product is touched, so a file with no usable rows leaves the
        // catalogue as it was.
        if (normalizedRows.Length == 0) throw new InvalidDataException("В прайсе не найдено ни одной корректной строки.");

        var existingProducts = await db.Products.Where(product => product.SupplierId == currentSupplierId).ToListAsync(cancellationToken);
        var currentArticles = normalizedRows.Select(row => row.SupplierArticle).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var existing in existingProducts)
        {
            // Products whose article is missing from this price list, or blank, are disabled
            // rather than deleted. The loop below re-enables the ones that are present.
            if (string.IsNullOrWhiteSpace(existing.SupplierArticle) || !currentArticles.Contains(existing.SupplierArticle.Trim())) existing.IsEnabled = false;
        }

        // If stored articles differ only in case or surrounding spaces, only the first product is
        // updated and the others stay disabled.
        var productsByArticle = existingProducts.Where(product => !string.IsNullOrWhiteSpace(product.SupplierArticle)).GroupBy(product => product.SupplierArticle.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var row in normalizedRows)
        {
            if (!productsByArticle.TryGetValue(row.SupplierArticle, out var product))
            {
                product = new Product { SupplierId = currentSupplierId, SupplierArticle = row.SupplierArticle, OfferId = row.SupplierArticle };
                db.Products.Add(product);
                // Adding the new product to the index keeps lookups consistent.
                productsByArticle[row.SupplierArticle] = product;
            }

            var wasDisabled = !product.IsEnabled;
            product.IsEnabled = true;
            // A product that was disabled has all three marketplace statuses reset to the pending
            // text, so it is pushed to the marketplaces again.
            if (wasDisabled)
            {
                product.OzonSyncStatus = "Ожидает обработки";
                product.WildberriesSyncStatus = "Ожидает обработки";
                product.YandexMarketSyncStatus = "Ожидает обработки";
            }
            product.SupplierName = currentSupplierName;
            product.Name = row.Name;
            product.Brand = row.Brand;
            product.SupplierPrice = row.SupplierPrice;
            // The supplier-level discount is copied onto every product in the list.
            product.DiscountPercent = discountPercent;
            product.SupplierStock = row.Stock;
            product.UpdatedAtUtc = DateTime.UtcNow;
            product.LastError = null;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateCalculatedAsync(IReadOnlyCollection<CalculatedOffer> offers, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(offers);
        if (offers.Count == 0) return;
        // When several offers share a ProductId, the last one wins.
        var index = offers.GroupBy(offer => offer.ProductId).ToDictionary(group => group.Key, group => group.Last());
        // All products are loaded, and those without an offer are skipped unchanged.
        var products = await db.Products.ToListAsync(cancellationToken);
        foreach (var product in products)
        {
            if (!index.TryGetValue(product.Id, out var offer)) continue;
            product.CostPrice = offer.CostPrice;
            product.AppliedMultiplier = offer.Multiplier;
            product.CalculatedPrice = offer.Price;
            product.MinimumPrice = offer.MinimumPrice;
            // Offer stock is written only to the Ozon stock field.
            product.OzonStock = offer.Stock;
            product.UpdatedAtUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateMarketplaceStatusesAsync(long supplierId, string marketplace, IReadOnlyCollection<string> processedOfferIds, IReadOnlyCollection<string> matchedOfferIds, IReadOnlyCollection<string> updatedOfferIds, IReadOnlyCollection<string> pendingOfferIds, CancellationToken cancellationToken = default)
    {
        var allProcessed = processedOfferIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty or all-blank processed list changes nothing and saves nothing.
        if (allProcessed.Count == 0) return;
        var matched = matchedOfferIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var updated = updatedOfferIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = pendingOfferIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var products = await db.Products.Where(product => product.SupplierId == supplierId).ToListAsync(cancellationToken);
        foreach (var product in products)
        {
            // A blank OfferId falls back to the supplier article.
            var productOfferId = string.IsNullOrWhiteSpace(product.OfferId) ? product.SupplierArticle : product.OfferId;
            if (string.IsNullOrWhiteSpace(productOfferId) || !allProcessed.Contains(productOfferId)) continue;

            // Pending beats updated, which beats matched. An id found in both the pending and
            // updated sets is therefore marked pending, and a processed id found in none of them
            // is marked not found.
            var status = pending.Contains(productOfferId) ? "Ожидает обработки"
                : updated.Contains(productOfferId) ? "Обновлён"
                : matched.Contains(productOfferId) ? "Найден, но не обновлён"
                : "Не найден в кабинете";

            // Any marketplace code other than Wildberries or Yandex Market, including an unknown
            // one, writes the Ozon status.
            if (string.Equals(marketplace, MarketplaceCodes.Wildberries, StringComparison.OrdinalIgnoreCase))
                product.WildberriesSyncStatus = status;
            else if (string.Equals(marketplace, MarketplaceCodes.YandexMarket, StringComparison.OrdinalIgnoreCase))
                product.YandexMarketSyncStatus = status;
            else
                product.OzonSyncStatus = status;
        }

        await db.SaveChangesAsync(cancellationToken);
    }
}
