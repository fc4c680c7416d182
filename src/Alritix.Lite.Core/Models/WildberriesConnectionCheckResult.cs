namespace Alritix.Lite.Core.Models
{
    /// <summary>Результат тест-соединения с API Wildberries.</summary>
    public sealed class WildberriesConnectionCheckResult
    {
        /// <summary>Доступен ли основной API Wildberries Marketplace.</summary>
        public bool MarketplaceAccess { get; init; }

        /// <summary>Доступен ли API информации о карточках Wildberries Content.</summary>
        public bool ContentAccess { get; init; }

        /// <summary>Доступен ли API цен и скидок Wildberries.</summary>
        public bool PricesAccess { get; init; }

        /// <summary>Количество складов селлера, найденных в ответе API.</summary>
        public int WarehouseCount { get; init; }

        /// <summary>Количество карточек селлера, попавших в контрольную выборку.</summary>
        public int ProductCountSample { get; init; }

        /// <summary>Сообщение о проверке Wildberries Marketplace.</summary>
        public string MarketplaceMessage { get; init; } = string.Empty;

        /// <summary>Сообщение о проверке Wildberries Content.</summary>
        public string ContentMessage { get; init; } = string.Empty;

        /// <summary>Сообщение о проверке Wildberries Prices.</summary>
        public string PricesMessage { get; init; } = string.Empty;

        /// <summary>Успешно ли прошли все проверки тест-соединения.</summary>
        public bool IsSuccessful => MarketplaceAccess && ContentAccess && PricesAccess;
    }
}
