namespace Shared.Data.Filters;

/// <summary>
/// A null member leaves the documents unfiltered on it.
/// </summary>
public class DocumentFilter : IEntityFilter
{
    public Guid? DocumentTypeId { get; set; }
    public Guid? SeriesId { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Guid? RelatedDocumentId { get; set; }
    public string? Barcode { get; set; }
}
