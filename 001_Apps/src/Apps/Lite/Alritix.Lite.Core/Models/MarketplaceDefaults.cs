namespace Alritix.Lite.Core.Models;

/// <summary>
/// Адреса API площадок по умолчанию.
/// </summary>
public static class MarketplaceDefaults
{
    public const string OzonSellerApiBaseUrl = "https://api-seller.ozon.ru";
}
