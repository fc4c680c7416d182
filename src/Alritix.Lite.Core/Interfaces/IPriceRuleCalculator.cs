/*
 * Computes one product's calculated offer from price rules and the general settings.
 */
using Alritix.Lite.Core.Models;

namespace Alritix.Lite.Core.Interfaces;

public interface IPriceRuleCalculator
{
    CalculatedOffer Calculate(Product product, IReadOnlyList<PriceRule> rules, GeneralSettings settings);
}
