/*
 * Read-only view of a production batch: each member reads the wrapped entity when accessed, so
 * later changes to the entity show through, and GetEntity returns that same instance. Unlike the
 * document line models, it has no setters, and ProductionBatchDocumentId is read as stored, with
 * no fallback to a navigation's id.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class ProductionBatchModel(ProductionBatch productionBatch)
{
    public Guid? Id => productionBatch.Id;
    public Guid? ProductionBatchDocumentId => productionBatch.ProductionBatchDocumentId;
    public EggProductionSystem? EggProductionSystem => productionBatch.EggProductionSystem;
    public Location? PackingCenterLocation => productionBatch.PackingCenterLocation;
    public string? BatchCode => productionBatch.BatchCode;
    public string? TradeLotCode => productionBatch.TradeLotCode;
    public int? LotSequenceNumber => productionBatch.LotSequenceNumber;
    public string? EggProducerCode => productionBatch.EggProducerCode;
    public DateTime? ProductionDate => productionBatch.ProductionDate;
    public DateTime? LayDate => productionBatch.LayDate;
    public DateTime? BestBeforeDate => productionBatch.BestBeforeDate;
    public bool IsAwaitingConfirmation => productionBatch.IsAwaitingConfirmation;

    public ProductionBatch GetEntity() => productionBatch;
}
