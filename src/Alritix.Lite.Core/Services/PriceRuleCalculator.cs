/*
 * Prices one product against rule bands. It applies the discount to the supplier price, picks the
 * lowest band covering that cost, and multiplies. It then rounds up to a value ending in 9 and
 * derives the stock to publish from the settings.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Services;

public sealed class PriceRuleCalculator : IPriceRuleCalculator
{
    public CalculatedOffer Calculate(
        Product product,
        IReadOnlyList<PriceRule> rules,
        GeneralSettings settings)
    {
        // Discounts above 100% would give a negative cost, so the cost is clamped to zero.
        var discountedCost = Math.Max(
            0,
            product.SupplierPrice * (1 - product.DiscountPercent / 100m));

        // Bounded bands come first in ascending UpperCost, then the unlimited ones; SortOrder
        // breaks ties.
        var orderedRules = rules
            .OrderBy(c => c.UpperCost.HasValue ? 0 : 1)
            .ThenBy(c => c.UpperCost)
            .ThenBy(c => c.SortOrder)
            .ToArray();

        // For example, with bands of 100 and 500 and a cost of 250, the 500 band is picked. A cost
        // of 600 needs an unlimited band, or the method throws.
        var matchedRule = orderedRules
            .FirstOrDefault(c => c.UpperCost.HasValue && discountedCost <= c.UpperCost.Value)
            ?? orderedRules.FirstOrDefault(c => !c.UpperCost.HasValue)
            ?? throw new InvalidOperationException($"Нет правила для цены {product.SupplierName}.");

        var price = RoundUpToNine(discountedCost * matchedRule.Multiplier);
        var oldPrice = 0m;
        var stock = (int)Math.Floor(Math.Clamp(
            product.SupplierStock - settings.StockReserve,
            0,
            settings.MaxStockToPublish));

        return new CalculatedOffer(
            product.Id,
            product.OfferId,
            discountedCost,
            matchedRule.Multiplier,
            price,
            oldPrice,
            price,
            stock);
    }

    /// <summary>
    /// For example, 123 gives 129, 130 also gives 129, and 0 or less gives 0.
    /// </summary>
    private static decimal RoundUpToNine(decimal value)
        => value <= 0 ? 0 : Math.Ceiling(value / 10m) * 10m - 1m;
}
