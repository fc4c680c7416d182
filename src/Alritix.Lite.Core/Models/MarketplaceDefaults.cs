/*
 * These base URLs are used by the API clients when their HttpClient has no BaseAddress.
 * Wildberries uses three hosts: one for warehouses and stocks, one for cards, and one for prices.
 */
namespace Alritix.Lite.Core.Models;

/// <summary>
/// Адреса API площадок по умолчанию.
/// </summary>
public static class MarketplaceDefaults
{
    public const string OzonSellerApiBaseUrl = "https://api-seller.ozon.ru";
    public const string WildberriesMarketplaceApiBaseUrl = "https://marketplace-api.wildberries.ru";
    public const string WildberriesContentApiBaseUrl = "https://content-api.wildberries.ru";
    public const string WildberriesPricesApiBaseUrl = "https://discounts-prices-api.wildberries.ru";
    public const string YandexMarketPartnerApiBaseUrl = "https://api.partner.market.yandex.ru";
}
