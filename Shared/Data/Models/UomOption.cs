using Shared.Data.Entities;

namespace Shared.Data.Models;

/// <summary>
/// A unit that a quantity can be given in, with its factor to the product's own unit.
/// </summary>
public class UomOption(UOM uom, decimal factor)
{
    public UOM Uom { get; } = uom;
    public decimal Factor { get; } = factor;
}
