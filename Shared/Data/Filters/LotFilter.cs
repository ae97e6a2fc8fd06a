/*
 * Lot filter criteria over lot and trade lot fields; both the code and the trade lot code have a
 * plain field and a separate search field, and every criterion is nullable.
 */
namespace Shared.Data.Filters;

public class LotFilter : IEntityFilter
{
    public Guid? LotTypeId { get; set; }
    public Guid? SeriesId { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? PackingCenterLocationId { get; set; }
    public DateTime? ProductionDate { get; set; }
    public string? EggProducerCode { get; set; }
    public string? Code { get; set; }
    public string? CodeSearch { get; set; }
    public int? SequenceNumber { get; set; }
    public Guid? TradeLotId { get; set; }
    public string? TradeLotCode { get; set; }
    public string? TradeLotCodeSearch { get; set; }
}
