/*
 * Pushes supplier price-list data to the enabled marketplaces. Each public entry point takes a
 * process-wide lock, clears the running summary and calls RunSupplierSyncCoreAsync once per
 * supplier/marketplace pair. The core pass downloads and parses the supplier file and upserts the
 * rows. It then picks the supplier's enabled products whose article appears in the file,
 * calculates their offers with the price rules, and sends prices and stocks through the Ozon,
 * Wildberries or Yandex.Market client. Per-offer results become updated, pending and not-updated
 * counts, which drive the stored product statuses, the supplier status text, the sync log entry
 * and LastSummary.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Infrastructure.Services;

public sealed class SynchronizationService : ISynchronizationService
{
    /// <summary>
    /// Static, so every instance of the service shares it. With an initial and maximum count of
    /// one, at most one synchronization runs in the process at a time, whichever entry point
    /// started it.
    /// </summary>
    private static readonly SemaphoreSlim SyncLock = new(1, 1);
    private readonly ISupplierRepository _supplierRepository;
    private readonly ISupplierFileReader _fileReader;
    private readonly IProductRepository _products;
    private readonly IPriceRuleRepository _rulesRepository;
    private readonly IGeneralSettingsRepository _settingsRepository;
    private readonly IPriceRuleCalculator _calculator;
    private readonly IOzonApiClient _ozon;
    private readonly IWildberriesApiClient _wildberries;
    private readonly IYandexMarketApiClient _yandexMarket;
    private readonly ISyncLogRepository _logs;
    /// <summary>
    /// Collects one summary block per supplier/marketplace pass, joined by newlines; each public
    /// entry point resets it to empty first.
    /// </summary>
    private string _lastSummary = string.Empty;

    public SynchronizationService(
        ISupplierRepository supplierRepository,
        ISupplierFileReader fileReader,
        IProductRepository products,
        IPriceRuleRepository rulesRepository,
        IGeneralSettingsRepository settingsRepository,
        IPriceRuleCalculator calculator,
        IOzonApiClient ozon,
        IWildberriesApiClient wildberries,
        IYandexMarketApiClient yandexMarket,
        ISyncLogRepository logs)
    {
        _supplierRepository = supplierRepository;
        _fileReader = fileReader;
        _products = products;
        _rulesRepository = rulesRepository;
        _settingsRepository = settingsRepository;
        _calculator = calculator;
        _ozon = ozon;
        _wildberries = wildberries;
        _yandexMarket = yandexMarket;
        _logs = logs;
    }

    public string LastSummary
    {
        get => _lastSummary;
        private set => _lastSummary = value;
    }

    public async Task RunFullSyncAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes WaitAsync return false at once when another sync holds the lock, so
        // a second caller gets an exception instead of waiting behind the first.
        if (!await SyncLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("Синхронизация уже выполняется.");
        }

        try
        {
            LastSummary = string.Empty;
            var settings = await _settingsRepository.GetAsync(cancellationToken);
            // Throws when no marketplace is enabled; that happens inside the try, so the lock is
            // still released.
            var marketplaces = GetEnabledMarketplaces(settings);
            var suppliers = await _supplierRepository.GetAllAsync(cancellationToken);
            // Disabled suppliers are skipped. Passes go supplier by supplier, each across the
            // enabled marketplaces in Ozon, Wildberries, Yandex.Market order, and the first pass
            // that throws ends the whole run with later pairs left unprocessed.
            foreach (var supplier in suppliers.Where(supplier => supplier.IsEnabled))
            {
                foreach (var marketplace in marketplaces)
                {
                    await RunSupplierSyncCoreAsync(supplier.Id, marketplace, cancellationToken);
                }
            }
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// Maps a marketplace code to its canonical spelling for labels and messages, ignoring case;
    /// any value other than the Wildberries or Yandex.Market codes, including null, yields the Ozon
    /// code.
    /// </summary>
    private static string NormalizeMarketplace(string marketplace)
    {
        if (string.Equals(marketplace, MarketplaceCodes.Wildberries, StringComparison.OrdinalIgnoreCase))
        {
            return MarketplaceCodes.Wildberries;
        }

        if (string.Equals(marketplace, MarketplaceCodes.YandexMarket, StringComparison.OrdinalIgnoreCase))
        {
            return MarketplaceCodes.YandexMarket;
        }

        return MarketplaceCodes.Ozon;
    }

    /// <summary>
    /// Runs one supplier against every enabled marketplace; unlike the full run, it does not look
    /// at the supplier's IsEnabled flag.
    /// </summary>
    public async Task RunSupplierSyncAsync(long supplierId, CancellationToken cancellationToken = default)
    {
        if (!await SyncLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("Синхронизация уже выполняется.");
        }

        try
        {
            LastSummary = string.Empty;
            var settings = await _settingsRepository.GetAsync(cancellationToken);
            foreach (var marketplace in GetEnabledMarketplaces(settings))
            {
                await RunSupplierSyncCoreAsync(supplierId, marketplace, cancellationToken);
            }
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// Runs a single supplier/marketplace pair. The code is not checked against the enabled list
    /// here, but ValidateMarketplaceSettings inside the core pass rejects a disabled Ozon,
    /// Wildberries or Yandex.Market code.
    /// </summary>
    public async Task RunSupplierMarketplaceSyncAsync(long supplierId, string marketplace, CancellationToken cancellationToken = default)
    {
        if (!await SyncLock.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("Синхронизация уже выполняется.");
        }

        try
        {
            LastSummary = string.Empty;
            await RunSupplierSyncCoreAsync(supplierId, marketplace, cancellationToken);
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// Performs one pass and expects the caller to hold SyncLock. The counters are declared outside
    /// the try so the catch block can report how far the pass got before it failed.
    /// </summary>
    private async Task RunSupplierSyncCoreAsync(long supplierId, string marketplace, CancellationToken cancellationToken)
    {
        var marketplaceName = NormalizeMarketplace(marketplace);
        // Stays zero until the log entry is started; the catch uses that to decide whether there
        // is a log entry to close.
        long logId = 0;
        var processed = 0;
        var matched = 0;
        var accepted = 0;
        var updated = 0;
        var pending = 0;
        var notUpdated = 0;

        try
        {
            var supplier = await _supplierRepository.GetAsync(supplierId, cancellationToken)
                           ?? throw new InvalidOperationException("Поставщик не найден.");

            // The log entry and the in-progress status are written before any settings check, so
            // even a configuration error ends with a closed log entry and an error status.
            logId = await _logs.StartAsync($"{marketplaceName} · {supplier.Name}", cancellationToken);
            await _supplierRepository.UpdateStatusAsync(supplier.Id, "Идет обработка " + marketplaceName, null, cancellationToken);

            var settings = await _settingsRepository.GetAsync(cancellationToken);
            ValidateMarketplaceSettings(marketplace, settings);
            // The connection probe runs only on real Yandex.Market runs; a dry run skips it, and a
            // failed probe aborts the pass before the supplier file is downloaded.
            if (!settings.DryRun && string.Equals(marketplace, MarketplaceCodes.YandexMarket, StringComparison.OrdinalIgnoreCase))
            {
                var yandexConnection = await _yandexMarket.CheckConnectionAsync(settings, cancellationToken);
                if (!yandexConnection.IsSuccessful)
                    throw new InvalidOperationException("Подключение к Yandex.Market не выполнено: " + yandexConnection.Message);
            }

            var supplierRows = await _fileReader.DownloadAndParseAsync(supplier, cancellationToken);
            // Counts every parsed row, including rows with a blank article that the matching below
            // ignores.
            processed = supplierRows.Count;
            // The upsert runs before the product read below, so that read sees the store after
            // these rows were written.
            await _products.UpsertSupplierRowsAsync(supplier, supplierRows, cancellationToken);

            var rules = await _rulesRepository.GetForSupplierAsync(supplier.Id, marketplace, cancellationToken);
            // Articles from this file, trimmed and compared ignoring case, so a product is priced
            // only when its article appears in the current price list; blank articles are dropped.
            var supplierKeys = supplierRows
                .Where(row => !string.IsNullOrWhiteSpace(row.SupplierArticle))
                .Select(row => row.SupplierArticle.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Keeps products of this supplier that are enabled, have an offer id and whose trimmed
            // article is in the file. Example: a product article " ab-1 " matches the file row
            // "AB-1".
            var products = (await _products.GetAllAsync(cancellationToken))
                .Where(product => product.SupplierId == supplier.Id
                                  && product.IsEnabled
                                  && !string.IsNullOrWhiteSpace(product.OfferId)
                                  && supplierKeys.Contains(product.SupplierArticle?.Trim() ?? string.Empty))
                .ToArray();

            var calculations = products
                .Select(product => _calculator.Calculate(product, rules, settings))
                .ToArray();

            // Counts distinct offer ids ignoring case, so two products sharing one offer id count
            // once.
            matched = calculations.Select(calculation => calculation.OfferId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            await _products.UpdateCalculatedAsync(calculations, cancellationToken);

            // For Wildberries only the plain price flag counts; for the other marketplaces a
            // minimum-price update on its own also makes prices count when success is judged.
            var updatePrices = string.Equals(marketplace, MarketplaceCodes.Wildberries, StringComparison.OrdinalIgnoreCase)
                ? settings.UpdatePrices
                : settings.UpdatePrices || settings.UpdateMinimumPrices;
            var updateStocks = settings.UpdateStocks;

            MarketplaceUpdateResult priceResult;
            MarketplaceUpdateResult stockResult;

            if (string.Equals(marketplace, MarketplaceCodes.Wildberries, StringComparison.OrdinalIgnoreCase))
            {
                var wildberriesMappings = await _wildberries.GetProductMappingsAsync(settings.WildberriesApiToken, cancellationToken);
                // Drops blank vendor codes and collapses duplicates ignoring case, keeping the
                // first mapping seen, so ToDictionary cannot fail on a repeated key.
                var wildberriesMappedArticles = wildberriesMappings
                    .Where(mapping => !string.IsNullOrWhiteSpace(mapping.VendorCode))
                    .GroupBy(mapping => mapping.VendorCode, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                priceResult = await _wildberries.UpdatePricesAsync(calculations, wildberriesMappedArticles, settings, cancellationToken);
                stockResult = await _wildberries.UpdateStocksAsync(calculations, wildberriesMappedArticles, settings, cancellationToken);
            }
            else if (string.Equals(marketplace, MarketplaceCodes.YandexMarket, StringComparison.OrdinalIgnoreCase))
            {
                // Only offers already present in the Yandex.Market catalog are sent; the others
                // are reported as failures instead of being submitted.
                var yandexExistingOfferIds = await _yandexMarket.GetExistingOfferIdsAsync(calculations.Select(calculation => calculation.OfferId).ToArray(), settings, cancellationToken);
                var linkedYandexCalculations = calculations.Where(calculation => yandexExistingOfferIds.Contains(calculation.OfferId)).ToArray();
                var unlinkedYandexOfferIds = calculations
                    .Select(calculation => calculation.OfferId)
                    .Where(offerId => !yandexExistingOfferIds.Contains(offerId))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                priceResult = await _yandexMarket.UpdatePricesAsync(linkedYandexCalculations, settings, cancellationToken);
                stockResult = await _yandexMarket.UpdateStocksAsync(linkedYandexCalculations, settings, cancellationToken);
                // Each unlinked offer is added as failed to both the price and the stock result,
                // so BuildSyncResult counts it as not updated.
                if (unlinkedYandexOfferIds.Length > 0)
                {
                    var unlinkedErrors = unlinkedYandexOfferIds.Select(offerId => offerId + ": пропущен, в Yandex.Market offer_id не найден в каталоге").ToArray();
                    priceResult = AddIgnoredUnlinkedOffers(priceResult, unlinkedYandexOfferIds, unlinkedErrors);
                    stockResult = AddIgnoredUnlinkedOffers(stockResult, unlinkedYandexOfferIds, unlinkedErrors);
                }
            }
            else
            {
                priceResult = await _ozon.UpdatePricesAsync(calculations, settings, cancellationToken);
                stockResult = await _ozon.UpdateStocksAsync(calculations, settings, cancellationToken);
            }
            var syncResult = BuildSyncResult(calculations, priceResult, stockResult, updatePrices, updateStocks, settings.DryRun);

            // accepted is the number of offers that some call reported as successful or pending,
            // which can differ from matched, the number of distinct calculated offers.
            accepted = syncResult.Matched;
            updated = syncResult.Updated;
            pending = syncResult.Pending;
            notUpdated = syncResult.NotUpdated;

            // Stored per-offer marketplace statuses change only on a real run with at least one
            // update kind enabled.
            if (!settings.DryRun && (updatePrices || updateStocks))
            {
                await _products.UpdateMarketplaceStatusesAsync(
                    supplier.Id,
                    marketplace,
                    calculations.Select(calculation => calculation.OfferId).ToArray(),
                    syncResult.MatchedIds.ToArray(),
                    syncResult.UpdatedIds.ToArray(),
                    syncResult.PendingIds.ToArray(),
                    cancellationToken);
            }

            // Price and stock errors are merged and deduplicated ignoring case, so a message
            // reported by both calls appears once.
            var errors = priceResult.Errors
                .Concat(stockResult.Errors)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var summary = BuildSummary(marketplaceName, settings.DryRun, processed, matched, accepted, updated, pending, notUpdated, errors, priceResult.TaskIds);
            // Appends rather than replaces, so a full run keeps the blocks of all passes done so
            // far.
            LastSummary = string.IsNullOrEmpty(LastSummary) ? summary : LastSummary + Environment.NewLine + summary;
            // The checks run in this order: dry run, then any not-updated offer, then pending
            // offers, otherwise success. Example: updated 5, pending 0, notUpdated 2 gives the
            // partial-error status, while updated 0, pending 0, notUpdated 2 gives the error
            // status. A pass with no matched offers has all zeros and ends with the success
            // status.
            var status = settings.DryRun
                ? "Пробный запуск выполнен"
                : notUpdated > 0
                    ? updated > 0 || pending > 0 ? "Обработано с ошибками" : "Ошибка обработки"
                    : pending > 0
                        ? "Отправлено на проверку Ozon"
                        : "Выполнено";

            // Follows the same decision order as the status, worded for the supplier's status line
            // with the marketplace name and counts.
            var message = !settings.DryRun
                ? notUpdated > 0
                    ? updated > 0 || pending > 0
                        ? $"Обработан с ошибками {marketplaceName}, не обновлено: {notUpdated}"
                        : "Не обновлен " + marketplaceName
                    : pending > 0
                        ? $"Отправлен {marketplaceName} на проверку ({pending})"
                        : "Обработан " + marketplaceName
                : "Пробный запуск " + marketplaceName;
            await _supplierRepository.UpdateStatusAsync(
                supplier.Id,
                message,
                DateTime.UtcNow,
                cancellationToken);

            await _logs.CompleteAsync(logId, status, processed, matched, accepted, updated, pending, notUpdated, summary, cancellationToken);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the error status and the log close be written even when
            // the failure was a cancellation.
            await _supplierRepository.UpdateStatusAsync(
                supplierId,
                $"{marketplaceName}: {ex.Message}",
                DateTime.UtcNow,
                CancellationToken.None);

            if (logId != 0)
            {
                // The failed log entry reports at least one not-updated item, even when the
                // failure came before any offer was counted.
                await _logs.CompleteAsync(
                    logId,
                    "Ошибка обработки",
                    processed,
                    matched,
                    accepted,
                    updated,
                    pending,
                    Math.Max(1, notUpdated),
                    ex.Message,
                    CancellationToken.None);
            }

            // Rethrows the original exception so the caller still sees the failure; inside a full
            // run this stops the remaining passes.
            throw;
        }
    }

    /// <summary>
    /// Returns a copy of the result with the skipped offers added to Processed and FailedOfferIds
    /// and their messages added to Errors, both deduplicated ignoring case; success and pending
    /// lists and task ids carry over unchanged.
    /// </summary>
    private static MarketplaceUpdateResult AddIgnoredUnlinkedOffers(
        MarketplaceUpdateResult result,
        IReadOnlyCollection<string> offerIds,
        IReadOnlyCollection<string> errors)
    {
        return new MarketplaceUpdateResult
        {
            Processed = result.Processed + offerIds.Count,
            Successful = result.Successful,
            Pending = result.Pending,
            TaskIds = result.TaskIds,
            SuccessfulOfferIds = result.SuccessfulOfferIds,
            PendingOfferIds = result.PendingOfferIds,
            FailedOfferIds = result.FailedOfferIds.Concat(offerIds).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            Errors = result.Errors.Concat(errors).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// An offer counts as updated when each enabled update kind reported it successful, and as
    /// pending when its price is pending while its stock is successful or stock updates are off;
    /// every other matched offer is not updated. Example: offers A, B and C with both kinds on,
    /// price successful {A}, price pending {B}, stock successful {A, B}. A is updated, B pending
    /// and C not updated, and Matched is 2 because A and B appear in some result.
    /// </summary>
    private static SyncResult BuildSyncResult(
        IReadOnlyCollection<CalculatedOffer> calculations,
        MarketplaceUpdateResult priceResult,
        MarketplaceUpdateResult stockResult,
        bool updatePrices,
        bool updateStocks,
        bool dryRun)
    {
        var matched = calculations
            .Select(calculation => calculation.OfferId)
            .Where(offerId => !string.IsNullOrWhiteSpace(offerId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var priceSuccessful = priceResult.SuccessfulOfferIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pricePending = priceResult.PendingOfferIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stockSuccessful = stockResult.SuccessfulOfferIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Any offer reported by some call; this set becomes MatchedIds, and its size becomes the
        // accepted count.
        var allUpdated = priceSuccessful.Concat(pricePending).Concat(stockSuccessful).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // In a dry run no offer is judged updated, pending or failed; only the accepted count and
        // set are returned.
        if (dryRun)
        {
            return new SyncResult(allUpdated.Count, 0, 0, 0, allUpdated, new HashSet<string>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        var updated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var offerId in matched)
        {
            // A disabled update kind never holds an offer back: with stock updates off, a price
            // success alone is enough.
            var priceOk = !updatePrices || priceSuccessful.Contains(offerId);
            var stockOk = !updateStocks || stockSuccessful.Contains(offerId);
            var pricePendingOnly = updatePrices && pricePending.Contains(offerId);
            if (priceOk && stockOk)
            {
                updated.Add(offerId);
            }
            else if (pricePendingOnly && stockOk)
            {
                pending.Add(offerId);
            }
        }

        // Updated and pending are disjoint subsets of the matched offers, so this is the remainder
        // of the matched offers.
        var notUpdated = Math.Max(0, matched.Length - updated.Count - pending.Count);
        return new SyncResult(allUpdated.Count, updated.Count, pending.Count, notUpdated, allUpdated, updated, pending);
    }

    /// <summary>
    /// Formats one pass as a header with counts, then the task ids passed in, then up to 30
    /// bulleted errors. Dry-run summaries leave out the updated, pending and not-updated counts.
    /// </summary>
    private static string BuildSummary(
        string marketplace,
        bool dryRun,
        int processed,
        int matched,
        int accepted,
        int updated,
        int pending,
        int notUpdated,
        IReadOnlyList<string> errors,
        IReadOnlyList<long> taskIds)
    {
        var header = dryRun
            ? "Результат тестового запуска " + marketplace + ":"
            : "Результат " + marketplace + ":";
        var summary = $"{header} обработано строк прайса {processed}, совпало товаров {matched}, принято {accepted}"
                      + (dryRun
                          ? "."
                          : $", обновлено {updated}, отправлено {pending}, не обновлено {notUpdated}.");

        if (taskIds.Count > 0)
        {
            summary += " Задачи на обновление: " + string.Join(", ", taskIds) + ".";
        }

        if (errors.Count == 0)
        {
            return summary;
        }

        var firstErrors = string.Join(Environment.NewLine, errors.Take(30).Select(error => "• " + error));
        // Example: 45 errors print 30 bullets followed by a line with the remaining count, 15.
        if (errors.Count > 30)
        {
            firstErrors += Environment.NewLine + $"...еще {errors.Count - 30}.";
        }

        return summary + Environment.NewLine + firstErrors;
    }

    /// <summary>
    /// Builds the list in the fixed order Ozon, Wildberries, Yandex.Market, which is also the order
    /// in which passes run, and throws when all three are off.
    /// </summary>
    private static IReadOnlyList<string> GetEnabledMarketplaces(GeneralSettings settings)
    {
        var result = new List<string>();

        if (settings.OzonEnabled)
        {
            result.Add(MarketplaceCodes.Ozon);
        }

        if (settings.WildberriesEnabled)
        {
            result.Add(MarketplaceCodes.Wildberries);
        }

        if (settings.YandexMarketEnabled)
        {
            result.Add(MarketplaceCodes.YandexMarket);
        }

        if (result.Count == 0)
        {
            throw new InvalidOperationException("Не выбран ни один маркетплейс. Включите хотя бы один маркетплейс в настройках.");
        }

        return result;
    }

    /// <summary>
    /// Throws on the first problem found for the requested marketplace. Wildberries needs a token
    /// and a warehouse id. Yandex.Market needs an API key plus campaign and business ids that parse
    /// as positive longs, so "0", "-5" or "abc" are rejected. A code that matches none of the three
    /// is not checked.
    /// </summary>
    private static void ValidateMarketplaceSettings(string marketplace, GeneralSettings settings)
    {
        if (string.Equals(marketplace, MarketplaceCodes.Ozon, StringComparison.OrdinalIgnoreCase)
            && !settings.OzonEnabled)
        {
            throw new InvalidOperationException("Маркетплейс Ozon выключен в настройках.");
        }

        if (string.Equals(marketplace, MarketplaceCodes.Wildberries, StringComparison.OrdinalIgnoreCase))
        {
            if (!settings.WildberriesEnabled)
            {
                throw new InvalidOperationException("Маркетплейс Wildberries выключен в настройках.");
            }

            if (string.IsNullOrWhiteSpace(settings.WildberriesApiToken))
            {
                throw new InvalidOperationException("Укажите API-токен Wildberries.");
            }

            if (string.IsNullOrWhiteSpace(settings.WildberriesWarehouseId))
            {
                throw new InvalidOperationException("Укажите ID склада Wildberries.");
            }
        }

        if (string.Equals(marketplace, MarketplaceCodes.YandexMarket, StringComparison.OrdinalIgnoreCase))
        {
            if (!settings.YandexMarketEnabled)
            {
                throw new InvalidOperationException("Маркетплейс Yandex.Market выключен в настройках.");
            }

            if (string.IsNullOrWhiteSpace(settings.YandexMarketApiKey))
            {
                throw new InvalidOperationException("Укажите API Key Yandex.Market.");
            }

            if (!long.TryParse(settings.YandexMarketCampaignId, out var campaignId) || campaignId <= 0)
            {
                throw new InvalidOperationException("Укажите ID кампании Yandex.Market.");
            }

            if (!long.TryParse(settings.YandexMarketBusinessId, out var businessId) || businessId <= 0)
            {
                throw new InvalidOperationException("Укажите ID кабинета Yandex.Market для склада FBY.");
            }
        }
    }

    /// <summary>
    /// Matched is the size of MatchedIds, the offers some call accepted. On real runs Updated,
    /// Pending and NotUpdated split the distinct calculated offers among them.
    /// </summary>
    private sealed record SyncResult(
        int Matched,
        int Updated,
        int Pending,
        int NotUpdated,
        IReadOnlySet<string> MatchedIds,
        IReadOnlySet<string> UpdatedIds,
        IReadOnlySet<string> PendingIds);
}
