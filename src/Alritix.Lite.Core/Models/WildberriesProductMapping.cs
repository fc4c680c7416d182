namespace Alritix.Lite.Core.Models;

/// <summary>Карточка Wildberries, найденная по артикулу продавца.</summary>
public sealed class WildberriesProductMapping
{
    /// <summary>
    /// VendorCode is the seller article the card was found by.
    /// </summary>
    public string VendorCode { get; init; } = string.Empty;
    public long NmId { get; init; }
    public string Barcode { get; init; } = string.Empty;
}
