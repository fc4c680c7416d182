/*
 * Keeps a supplier's price-list import settings in a bindable object that raises PropertyChanged
 * for each setter that actually changes a value. All setters go through SetProperty, and the
 * returned flag lets a setter chain side effects only on a real change. Those side effects clear a
 * column's or field's invalid flag once it holds non-blank text, or re-announce StatusColor and
 * DisplayStatus. Both derived properties are computed on every read from LastStatus and IsEnabled,
 * so they need these manual notifications to refresh in bound views.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Alritix.Lite.Core.Models
{
    /// <summary>
    /// Представляет сущность "Поставщик", содержащую информацию о поставщике,
    /// его настройках импорта и текущем статусе.
    /// </summary>
    public sealed class Supplier : INotifyPropertyChanged
    {
        private long id;
        private string name = string.Empty;
        private string priceUrl = string.Empty;
        private string login = string.Empty;
        private string password = string.Empty;
        /// <summary>
        /// Defaults to "Excel", and assigning null restores "Excel" rather than an empty string.
        /// </summary>
        private string fileType = "Excel";
        private decimal discountPercent;
        private bool isEnabled = true;
        /// <summary>
        /// Article, price and stock columns start as "A", "B" and "C". The name and brand columns
        /// start empty and have no invalid flag.
        /// </summary>
        private string articleColumn = "A";
        private string nameColumn = string.Empty;
        private string priceColumn = "B";
        private string stockColumn = "C";
        private string brandColumn = string.Empty;
        /// <summary>
        /// This class only ever clears these flags; setting them to true is left to callers.
        /// </summary>
        private bool isNameInvalid;
        private bool isPriceUrlInvalid;
        private bool isArticleColumnInvalid;
        private bool isPriceColumnInvalid;
        private bool isStockColumnInvalid;
        private DateTime? lastSyncAtUtc;
        /// <summary>
        /// This is the same text that DisplayStatus returns for a blank status, so a new supplier
        /// and one with a cleared status display alike.
        /// </summary>
        private string lastStatus = "Не проверялся";

        public event PropertyChangedEventHandler? PropertyChanged;

        public long Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }

        public string Name
        {
            get => name;
            set
            {
                // Null becomes an empty string. The flag is cleared only when the value changes to
                // non-blank text, so re-assigning the same text or whitespace leaves IsNameInvalid
                // as it is.
                if (SetProperty(ref name, value ?? string.Empty))
                {
                    // Если значение было введено и оно не пустое - убираем признак ошибки.
                    if (!string.IsNullOrWhiteSpace(name))
                        IsNameInvalid = false;
                }
            }
        }

        public string PriceUrl
        {
            get => priceUrl;
            set
            {
                if (SetProperty(ref priceUrl, value ?? string.Empty))
                {
                    if (!string.IsNullOrWhiteSpace(priceUrl))
                        IsPriceUrlInvalid = false;
                }
            }
        }

        public string Login
        {
            get => login;
            set => SetProperty(ref login, value ?? string.Empty);
        }

        public string Password
        {
            get => password;
            set => SetProperty(ref password, value ?? string.Empty);
        }

        public string FileType
        {
            get => fileType;
            set => SetProperty(ref fileType, value ?? "Excel");
        }

        public decimal DiscountPercent
        {
            get => discountPercent;
            set => SetProperty(ref discountPercent, value);
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                // StatusColor reads IsEnabled, so bound views need both derived properties
                // re-announced when it flips.
                if (SetProperty(ref isEnabled, value))
                {
                    RaisePropertyChanged(nameof(StatusColor));
                    RaisePropertyChanged(nameof(DisplayStatus));
                }
            }
        }

        public string ArticleColumn
        {
            get => articleColumn;
            set
            {
                if (SetProperty(ref articleColumn, value ?? string.Empty))
                {
                    if (!string.IsNullOrWhiteSpace(articleColumn))
                        IsArticleColumnInvalid = false;
                }
            }
        }

        public string NameColumn
        {
            get => nameColumn;
            set => SetProperty(ref nameColumn, value ?? string.Empty);
        }

        public string PriceColumn
        {
            get => priceColumn;
            set
            {
                if (SetProperty(ref priceColumn, value ?? string.Empty))
                {
                    if (!string.IsNullOrWhiteSpace(priceColumn))
                        IsPriceColumnInvalid = false;
                }
            }
        }

        public string StockColumn
        {
            get => stockColumn;
            set
            {
                if (SetProperty(ref stockColumn, value ?? string.Empty))
                {
                    if (!string.IsNullOrWhiteSpace(stockColumn))
                        IsStockColumnInvalid = false;
                }
            }
        }

        public string BrandColumn
        {
            get => brandColumn;
            set => SetProperty(ref brandColumn, value ?? string.Empty);
        }

        /// <summary>
        /// [NotMapped] keeps these UI validation flags out of any data mapping that honours the
        /// DataAnnotations.Schema attributes, so they are never persisted.
        /// </summary>
        [NotMapped]
        public bool IsNameInvalid
        {
            get => isNameInvalid;
            set => SetProperty(ref isNameInvalid, value);
        }

        [NotMapped]
        public bool IsPriceUrlInvalid
        {
            get => isPriceUrlInvalid;
            set => SetProperty(ref isPriceUrlInvalid, value);
        }

        [NotMapped]
        public bool IsArticleColumnInvalid
        {
            get => isArticleColumnInvalid;
            set => SetProperty(ref isArticleColumnInvalid, value);
        }

        [NotMapped]
        public bool IsPriceColumnInvalid
        {
            get => isPriceColumnInvalid;
            set => SetProperty(ref isPriceColumnInvalid, value);
        }

        [NotMapped]
        public bool IsStockColumnInvalid
        {
            get => isStockColumnInvalid;
            set => SetProperty(ref isStockColumnInvalid, value);
        }

        public DateTime? LastSyncAtUtc
        {
            get => lastSyncAtUtc;
            set => SetProperty(ref lastSyncAtUtc, value);
        }

        public string LastStatus
        {
            get => lastStatus;
            set
            {
                // Null is stored as an empty string. Both derived properties are recomputed from
                // this text, so they are re-announced after each change.
                if (SetProperty(ref lastStatus, value ?? string.Empty))
                {
                    RaisePropertyChanged(nameof(StatusColor));
                    RaisePropertyChanged(nameof(DisplayStatus));
                }
            }
        }

        public string DisplayStatus
        {
            get
            {
                var raw = LastStatus?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(raw))
                    return "Не проверялся";

                // Для известных префиксов возвращаем короткий статус.
                var colon = raw.IndexOf(':');
                // Only the text before the first colon is tested as a prefix, ignoring case. For
                // example, "Сохранено: 5" gives "Сохранено". For "Успех: 120 товаров (из 130)",
                // rest is "120 товаров (из 130)", the text from the parenthesis on is kept, and
                // the result is "Загружено (из 130)". An "Успех" message without a parenthesis
                // gives plain "Успех".
                if (colon >= 0)
                {
                    var prefix = raw.Substring(0, colon).Trim();
                    var rest = raw[(colon + 1)..].Trim();
                    // Any other text before the colon falls through to the cleanup below with the
                    // whole message.
                    if (prefix.Equals("Сохранено", StringComparison.OrdinalIgnoreCase))
                        return "Сохранено";
                    if (prefix.Equals("Ошибка", StringComparison.OrdinalIgnoreCase))
                        return "Ошибка";
                    if (prefix.Equals("Успех", StringComparison.OrdinalIgnoreCase))
                    {
                        var paren = rest.IndexOf('(');
                        if (paren < 0)
                            return "Успех";
                        return $"Загружено {rest[paren..]}";
                    }
                }

                // Остальные сообщения очищаем от служебных пометок.
                return Regex.Replace(raw
                    .Replace("Пустой файл", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("Неверный URL", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("Недет.тип", string.Empty, StringComparison.OrdinalIgnoreCase), @"\bстраниц\b", "страница")
                    .Trim(' ', ':', '-');
            }
        }

        /// <summary>
        /// A disabled supplier is always gray. Otherwise the prefixes are tested in order, ignoring
        /// case, and an unknown status is gray. This check does not trim, so a status with leading
        /// spaces also ends up gray even when DisplayStatus still recognises its prefix.
        /// </summary>
        public string StatusColor
        {
            get
            {
                if (!IsEnabled)
                    return "Gray";

                if (LastStatus.StartsWith("Сохранено", StringComparison.OrdinalIgnoreCase) ||
                    LastStatus.StartsWith("Обработано", StringComparison.OrdinalIgnoreCase))
                    return "Blue";
                else if (LastStatus.StartsWith("Успех", StringComparison.OrdinalIgnoreCase))
                    return "Green";
                else if (LastStatus.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase))
                    return "Red";
                else if (LastStatus.StartsWith("Выполняется", StringComparison.OrdinalIgnoreCase))
                    return "Orange";

                return "Gray";
            }
        }

        /// <summary>
        /// Uses the default equality comparer for T, which is ordinal for strings. When the values
        /// are equal it stores nothing, raises nothing and returns false. CallerMemberName fills in
        /// the calling property's name, so setters pass only the field and the value.
        /// </summary>
        private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Handlers run synchronously on the setter's thread. With no subscribers, the
        /// null-conditional call does nothing.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// An immutable positional record with value equality. Its members line up with Product's
    /// SupplierArticle, Name, Brand, SupplierPrice and SupplierStock.
    /// </summary>
    public sealed record SupplierProductRow(
        string SupplierArticle,
        string Name,
        string Brand,
        decimal SupplierPrice,
        int Stock);
}
