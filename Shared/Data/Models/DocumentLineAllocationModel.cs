using Shared.Data.Entities;

namespace Shared.Data.Models;

/// <summary>
/// An allocation of a document line. Each id reads the navigation's id while the id itself is not
/// set yet, as on an allocation that was made in memory.
/// </summary>
public class DocumentLineAllocationModel(DocumentLineAllocation documentLineAllocation)
{
    public Lot? Lot => documentLineAllocation.Lot;
    public Guid? LotId => documentLineAllocation.LotId ?? documentLineAllocation.Lot?.Id;
    public Guid? OutputLotId => documentLineAllocation.OutputLotId ?? documentLineAllocation.OutputLot?.Id;
    public Guid? ProductId => documentLineAllocation.ProductId ?? documentLineAllocation.Product?.Id;
    public Guid? OriginLocationId => documentLineAllocation.OriginLocationId ?? documentLineAllocation.OriginLocation?.Id;
    public Guid? OriginHandlingUnitId => documentLineAllocation.OriginHandlingUnitId ?? documentLineAllocation.OriginHandlingUnit?.Id;
    public Guid? EggSizeId => documentLineAllocation.EggSizeId ?? documentLineAllocation.EggSize?.Id;
    public ProductionBatch? ProductionBatch => documentLineAllocation.ProductionBatch;

    public decimal Quantity
    {
        get => documentLineAllocation.Quantity;
        set => documentLineAllocation.Quantity = value;
    }

    public UOM? UOM
    {
        get => documentLineAllocation.UOM;
        set
        {
            documentLineAllocation.UOM = value;
            documentLineAllocation.UOMId = value?.Id;
        }
    }

    public decimal UOMFactor
    {
        get => documentLineAllocation.UOMFactor;
        set => documentLineAllocation.UOMFactor = value;
    }

    /// <summary>
    /// The allocation's unit and factor as one option; setting it sets both.
    /// </summary>
    public UomOption? SelectedUomOption
    {
        get => UOM == null ? null : new UomOption(UOM, UOMFactor);
        set
        {
            UOM = value?.Uom;
            UOMFactor = value?.Factor ?? 0;
        }
    }

    public DocumentLineAllocation GetEntity() => documentLineAllocation;
}
