/*
 * Outcome of the campaign request: a success flag plus a user-facing message.
 */
namespace Alritix.Lite.Core.Models;

public sealed class YandexMarketConnectionCheckResult
{
    public bool IsSuccessful { get; init; }
    public string Message { get; init; } = string.Empty;
}
