using Shared.Data.Entities;
using Shared.Data.Enums;

namespace Shared.Data.Models;

public class DocumentLineModel(DocumentLine documentLine)
{
    public Guid? Id => documentLine.Id;
    public DocumentLineType DocumentLineType => documentLine.DocumentLineType;
    public Product? Product => documentLine.Product;
    public Guid? ProductId => documentLine.ProductId ?? documentLine.Product?.Id;
    public Guid? BOMId => documentLine.BOMId ?? documentLine.BOM?.Id;
    public Guid? ProductPackagingId => documentLine.ProductPackagingId ?? documentLine.ProductPackaging?.Id;
    public decimal Quantity => documentLine.Quantity;

    public UOM? UOM
    {
        get => documentLine.UOM;
        set
        {
            documentLine.UOM = value;
            documentLine.UOMId = value?.Id;
        }
    }

    public decimal UOMFactor
    {
        get => documentLine.UOMFactor;
        set => documentLine.UOMFactor = value;
    }

    /// <summary>
    /// The product's own unit with factor 1, then each of its product units with its factor.
    /// </summary>
    public List<UomOption> UomOptions =>
        Product?.UOM == null
            ? []
            : [new UomOption(Product.UOM, 1), .. (Product.ProductUoms ?? []).Where(pu => pu.UOM != null).Select(pu => new UomOption(pu.UOM!, pu.Factor))];

    /// <summary>
    /// The line's unit and factor as one option; setting it sets both.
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

    /// <summary>
    /// Allocations added here reach the entity through GetEntity.
    /// </summary>
    public List<DocumentLineAllocationModel> DocumentLineAllocations { get; } =
        [.. (documentLine.DocumentLineAllocations ?? []).Select(a => new DocumentLineAllocationModel(a))];

    /// <summary>
    /// The line's quantity becomes the sum of its allocations'.
    /// </summary>
    public void RecalculateQuantity() => documentLine.Quantity = DocumentLineAllocations.Sum(a => a.Quantity);

    public DocumentLine GetEntity()
    {
        documentLine.DocumentLineAllocations = [.. DocumentLineAllocations.Select(a => a.GetEntity())];
        return documentLine;
    }
}
