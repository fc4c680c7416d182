/*
 * Holds the settings record, whose Id defaults to 1. It stores per-marketplace enable flags and
 * credentials, plus the stock, old-price, sync and update options.
 */
namespace Alritix.Lite.Core.Models;

public sealed class GeneralSettings
{
    public long Id { get; set; } = 1;
    public bool OzonEnabled { get; set; } = true;
    public string OzonClientId { get; set; } = string.Empty;
    public string OzonApiKey { get; set; } = string.Empty;
    public string OzonWarehouseId { get; set; } = string.Empty;
    public string OzonApiBaseUrl { get; set; } = MarketplaceDefaults.OzonSellerApiBaseUrl;
    public bool WildberriesEnabled { get; set; }
    public string WildberriesApiToken { get; set; } = string.Empty;
    public string WildberriesWarehouseId { get; set; } = string.Empty;
    public bool YandexMarketEnabled { get; set; }
    public string YandexMarketCampaignId { get; set; } = string.Empty;
    public string YandexMarketBusinessId { get; set; } = string.Empty;
    public string YandexMarketApiKey { get; set; } = string.Empty;
    /// <summary>
    /// PriceRuleCalculator subtracts this reserve from supplier stock. It then clamps the result
    /// between 0 and MaxStockToPublish and floors it. For example, stock 5 gives 4, and stock 2000
    /// gives 999.
    /// </summary>
    public decimal StockReserve { get; set; } = 1;
    public decimal MaxStockToPublish { get; set; } = 999;
    public bool UseOzonOldPrice { get; set; } = true;
    public decimal OldPricePercent { get; set; } = 15;
    public bool AutoSyncEnabled { get; set; }
    public decimal SyncIntervalMinutes { get; set; } = 60;
    public bool DryRun { get; set; } = true;
    public bool UpdatePrices { get; set; } = true;
    public bool UpdateMinimumPrices { get; set; } = true;
    public bool UpdateStocks { get; set; } = true;
}
