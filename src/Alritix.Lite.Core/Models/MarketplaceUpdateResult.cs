/*
 * Immutable summary of a marketplace update, with counts, task ids, error messages and offer ids
 * grouped by outcome.
 */
namespace Alritix.Lite.Core.Models;

public sealed class MarketplaceUpdateResult
{
    public int Processed { get; init; }
    public int Successful { get; init; }
    public int Pending { get; init; }
    public IReadOnlyList<long> TaskIds { get; init; } = Array.Empty<long>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SuccessfulOfferIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PendingOfferIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FailedOfferIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// This is derived from Errors, so it always matches the message list.
    /// </summary>
    public int ErrorCount => Errors.Count;
    /// <summary>
    /// This is a single shared instance with zero counts and empty lists.
    /// </summary>
    public static MarketplaceUpdateResult Empty { get; } = new();
}
