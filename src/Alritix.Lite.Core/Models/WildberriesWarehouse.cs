/*
 * Built by the warehouses parser; missing fields become 0 or empty.
 */
namespace Alritix.Lite.Core.Models;

/// <summary>Склад продавца Wildberries.</summary>
public sealed class WildberriesWarehouse
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
}
