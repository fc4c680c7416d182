/*
 * Holds one product's state as a plain mutable object: supplier identity and article, name and
 * brand, a chain of price figures, supplier and Ozon stock, one sync status string per
 * marketplace, an enabled flag, a last-update timestamp and the last error text. Every property is
 * a bare get/set over its backing field, so nothing here validates, clamps or recomputes a value.
 * Whoever fills the object must keep the price figures and the statuses consistent with each
 * other.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alritix.Lite.Core.Models
{
    /// <summary>
    /// Представляет сущность "Товар", содержащую информацию о цене,
    /// остатках и статусе синхронизации с маркетплейсами.
    /// </summary>
    public sealed class Product
    {
        private long id;
        private long supplierId;
        private string supplierName = string.Empty;
        private string offerId = string.Empty;
        private string supplierArticle = string.Empty;
        private string name = string.Empty;
        private string brand = string.Empty;
        /// <summary>
        /// The price figures are stored independently: changing SupplierPrice or DiscountPercent
        /// does not refresh CostPrice, CalculatedPrice or MinimumPrice, so callers must set each
        /// figure themselves.
        /// </summary>
        private decimal supplierPrice;
        private decimal discountPercent;
        private decimal costPrice;
        private decimal appliedMultiplier;
        private decimal calculatedPrice;
        private decimal minimumPrice;
        /// <summary>
        /// Stock counts are plain ints with no lower bound enforced, so negative values are stored
        /// as given.
        /// </summary>
        private int supplierStock;
        private int ozonStock;
        /// <summary>
        /// Each marketplace status is a free string that starts at Enums.SyncStatus.None; any
        /// string is accepted, so checks elsewhere only work if callers use the same constants.
        /// </summary>
        private string ozonSyncStatus = Enums.SyncStatus.None;
        private string wildberriesSyncStatus = Enums.SyncStatus.None;
        private string yandexMarketSyncStatus = Enums.SyncStatus.None;
        /// <summary>
        /// New products start enabled.
        /// </summary>
        private bool isEnabled = true;
        /// <summary>
        /// Stamped with the UTC time the object is constructed; no setter here refreshes it, so it
        /// changes only when it is assigned explicitly.
        /// </summary>
        private DateTime updatedAtUtc = DateTime.UtcNow;
        /// <summary>
        /// Stays null until an error text is assigned; changing a sync status does not clear it.
        /// </summary>
        private string? lastError;

        public long Id
        {
            get => id;
            set => id = value;
        }

        public long SupplierId
        {
            get => supplierId;
            set => supplierId = value;
        }

        public string SupplierName
        {
            get => supplierName;
            set => supplierName = value;
        }

        public string OfferId
        {
            get => offerId;
            set => offerId = value;
        }

        public string SupplierArticle
        {
            get => supplierArticle;
            set => supplierArticle = value;
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string Brand
        {
            get => brand;
            set => brand = value;
        }

        /// <summary>Цена поставщика до наценки.</summary>
        public decimal SupplierPrice
        {
            get => supplierPrice;
            set => supplierPrice = value;
        }

        /// <summary>Скидка из прайса, процент.</summary>
        public decimal DiscountPercent
        {
            get => discountPercent;
            set => discountPercent = value;
        }

        /// <summary>Себестоимость после скидки и округления, до коэффициента.</summary>
        public decimal CostPrice
        {
            get => costPrice;
            set => costPrice = value;
        }

        public decimal AppliedMultiplier
        {
            get => appliedMultiplier;
            set => appliedMultiplier = value;
        }

        public decimal CalculatedPrice
        {
            get => calculatedPrice;
            set => calculatedPrice = value;
        }

        public decimal MinimumPrice
        {
            get => minimumPrice;
            set => minimumPrice = value;
        }

        public int SupplierStock
        {
            get => supplierStock;
            set => supplierStock = value;
        }

        public int OzonStock
        {
            get => ozonStock;
            set => ozonStock = value;
        }

        public string OzonSyncStatus
        {
            get => ozonSyncStatus;
            set => ozonSyncStatus = value;
        }

        public string WildberriesSyncStatus
        {
            get => wildberriesSyncStatus;
            set => wildberriesSyncStatus = value;
        }

        public string YandexMarketSyncStatus
        {
            get => yandexMarketSyncStatus;
            set => yandexMarketSyncStatus = value;
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set => isEnabled = value;
        }

        public DateTime UpdatedAtUtc
        {
            get => updatedAtUtc;
            set => updatedAtUtc = value;
        }

        public string? LastError
        {
            get => lastError;
            set => lastError = value;
        }
    }
}
