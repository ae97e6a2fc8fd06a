/*
 * Stored document with type, series, status, number, barcode and date, origin and destination
 * locations, planned and produced quantities, and its lines. Each reference is held both as a
 * nullable id and as an optional navigation object, so either one may be set without the other.
 */
using Data.Entities.Interfaces;

namespace Shared.Data.Entities;

public class Document : BaseDbEntity, IHasConcurrencyVersion
{
    public Guid? DocumentTypeId { get; set; }
    public DocumentType? DocumentType { get; set; }
    public Guid? SeriesId { get; set; }
    public Series? Series { get; set; }
    public Guid? DocumentStatusId { get; set; }
    public DocumentStatus? DocumentStatus { get; set; }
    public string? Number { get; set; }
    public string? Barcode { get; set; }
    public DateTime Date { get; set; }
    public Guid? RelatedDocumentId { get; set; }
    public Guid? OriginLocationId { get; set; }
    public Location? OriginLocation { get; set; }
    public Guid? DestinationLocationId { get; set; }
    public Location? DestinationLocation { get; set; }
    public decimal QuantityPlanned { get; set; }
    public decimal QuantityProduced { get; set; }
    public List<DocumentLine>? DocumentLines { get; set; }
    /// <summary>
    /// Version counter that IHasConcurrencyVersion requires.
    /// </summary>
    public int ConcurrencyVersion { get; set; }
}
