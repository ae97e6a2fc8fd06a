namespace Shared.Util;

public static class DocumentUtil
{
    /// <summary>
    /// A production batch document's lines and allocations, with what the production run service
    /// reads of them.
    /// </summary>
    public static readonly string[] DocumentLPIncludes =
    [
        "Series",
        "OriginLocation",
        "DestinationLocation",
        "DocumentLines",
        "DocumentLines.Product",
        "DocumentLines.Product.UOM",
        "DocumentLines.Product.ProductUoms",
        "DocumentLines.Product.ProductUoms.UOM",
        "DocumentLines.UOM",
        "DocumentLines.DocumentLineAllocations",
        "DocumentLines.DocumentLineAllocations.Lot",
        "DocumentLines.DocumentLineAllocations.Lot.TradeLot",
        "DocumentLines.DocumentLineAllocations.ProductionBatch",
        "DocumentLines.DocumentLineAllocations.UOM",
    ];
}
