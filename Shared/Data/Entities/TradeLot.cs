/*
 * Trade lot with a code defaulting to empty, a date and producer type code.
 */
namespace Shared.Data.Entities;

public class TradeLot : BaseDbEntity
{
    public string Code { get; set; } = string.Empty;
    public DateTime? ProductionDate { get; set; }
    public string? EggProducerTypeCode { get; set; }
}
