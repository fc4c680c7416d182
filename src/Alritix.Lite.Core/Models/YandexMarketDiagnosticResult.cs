namespace Alritix.Lite.Core.Models;

/// <summary>Результат диагностики настроек Yandex.Market.</summary>
public sealed class YandexMarketDiagnosticResult
{
    /// <summary>Доступна ли кампания (магазин) Yandex.Market.</summary>
    public bool CampaignAccess { get; init; }

    /// <summary>Доступен ли каталог товаров кабинета Yandex.Market.</summary>
    public bool BusinessAccess { get; init; }

    /// <summary>Количество товаров кабинета, попавших в контрольную выборку.</summary>
    public int OfferCountSample { get; init; }

    /// <summary>
    /// The two messages pair with CampaignAccess and BusinessAccess. IsSuccessful reads only those
    /// flags, so an OfferCountSample of 0 still passes.
    /// </summary>
    public string CampaignMessage { get; init; } = string.Empty;

    public string BusinessMessage { get; init; } = string.Empty;

    /// <summary>Успешно ли прошли все проверки.</summary>
    public bool IsSuccessful => CampaignAccess && BusinessAccess;
}
