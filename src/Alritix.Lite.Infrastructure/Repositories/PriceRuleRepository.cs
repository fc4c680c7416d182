/*
 * Loads and replaces the ordered price rules for one supplier and marketplace pair. Reads return
 * the rules sorted by SortOrder. A replace deletes the pair's existing rules and inserts copies of
 * the given ones, committing both in a single SaveChangesAsync.
 */
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Alritix.Lite.Infrastructure.Repositories;

public sealed class PriceRuleRepository : IPriceRuleRepository
{
    private readonly AppDbContext _db;

    public PriceRuleRepository(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<PriceRule>> GetForSupplierAsync(long supplierId, string marketplace, CancellationToken cancellationToken = default)
    {
        return await _db.PriceRules.AsNoTracking()
            .Where(r => r.SupplierId == supplierId && r.Marketplace == marketplace)
            .OrderBy(r => r.SortOrder)
            .ToListAsync(cancellationToken);
    }

    public async Task ReplaceForSupplierAsync(long supplierId, string marketplace, IReadOnlyCollection<PriceRule> rules, CancellationToken cancellationToken = default)
    {
        // The removal is only queued here, and an empty rules collection leaves the pair with no
        // rules.
        _db.PriceRules.RemoveRange(_db.PriceRules.Where(r => r.SupplierId == supplierId && r.Marketplace == marketplace));
        var order = 1;
        foreach (var rule in rules)
        {
            // Only UpperCost and Multiplier come from the input. Owner fields come from the
            // arguments, and SortOrder follows enumeration order, so three rules get 1, 2 and 3.
            _db.PriceRules.Add(new PriceRule
            {
                SupplierId = supplierId,
                Marketplace = marketplace,
                UpperCost = rule.UpperCost,
                Multiplier = rule.Multiplier,
                SortOrder = order++
            });
        }

        await _db.SaveChangesAsync(cancellationToken);
    }
}
