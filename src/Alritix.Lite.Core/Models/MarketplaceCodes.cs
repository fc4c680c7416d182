/*
 * Fixed string codes for the three marketplaces; All lists them together.
 */
namespace Alritix.Lite.Core.Models;

/// <summary>
/// Стабильные системные коды площадок.
/// </summary>
public static class MarketplaceCodes
{
    public const string Ozon = "Ozon";
    public const string Wildberries = "Wildberries";
    public const string YandexMarket = "YandexMarket";

    public static readonly string[] All = [Ozon, Wildberries, YandexMarket];
}
