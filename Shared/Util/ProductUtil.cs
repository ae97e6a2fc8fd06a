namespace Shared.Util;

public static class ProductUtil
{
    /// <summary>
    /// What a document line needs of its product: its type and its units.
    /// </summary>
    public static readonly string[] MinimalIncludes = ["ProductType", "UOM", "ProductUoms", "ProductUoms.UOM"];
}
