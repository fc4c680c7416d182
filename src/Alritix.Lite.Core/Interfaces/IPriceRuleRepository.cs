/*
 * Stores price rules per supplier and marketplace pair; ReplaceForSupplierAsync takes the whole
 * rule collection for that pair.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IPriceRuleRepository
{
    Task<IReadOnlyList<PriceRule>> GetForSupplierAsync(long supplierId, string marketplace, CancellationToken cancellationToken = default);

    Task ReplaceForSupplierAsync(long supplierId, string marketplace, IReadOnlyCollection<PriceRule> rules, CancellationToken cancellationToken = default);
}
