/*
 * Infeed kind of a production run supply, held in ProductionRunSupply.
 */
namespace Shared.Data.Enums;

public enum InfeedTypeCode
{
    Lot,
    Accumulators
}
