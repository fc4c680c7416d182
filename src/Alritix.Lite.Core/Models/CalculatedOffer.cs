/*
 * Immutable pricing result for one product: cost, multiplier, prices and published stock.
 */
namespace Alritix.Lite.Core.Models;

public sealed record CalculatedOffer(
    long ProductId,
    string OfferId,
    decimal CostPrice,
    decimal Multiplier,
    decimal Price,
    decimal OldPrice,
    decimal MinimumPrice,
    int Stock);
