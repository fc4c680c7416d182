/*
 * Status values are plain string constants holding Russian display text, so any code that stores
 * or compares a status must use exactly these texts.
 */
namespace Alritix.Lite.Core.Enums;

/// <summary>
/// Статусы синхронизации товаров и операций журнала.
/// </summary>
public static class SyncStatus
{
    public const string None = "Не синхронизирован";
    public const string Queued = "В очереди";
    public const string Running = "Выполняется";
    public const string Success = "Выполнено";
    public const string HasErrors = "Обработано с ошибками";
    public const string Error = "Ошибка";
    public const string Cancelled = "Отменено";
}
