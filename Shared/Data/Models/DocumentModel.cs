/*
 * Wraps a document for editing: most members read straight through, QuantityProduced writes back,
 * and the lines are wrapped once at construction into a list. Changes to that list reach the
 * entity only when GetEntity runs.
 */
using Shared.Data.Entities;

namespace Shared.Data.Models;

public class DocumentModel(Document document)
{
    public Guid? Id => document.Id;
    public Series? Series => document.Series;
    public DateTime Date => document.Date;
    public Location? OriginLocation => document.OriginLocation;
    public Location? DestinationLocation => document.DestinationLocation;
    public decimal QuantityPlanned => document.QuantityPlanned;

    public decimal QuantityProduced
    {
        get => document.QuantityProduced;
        set => document.QuantityProduced = value;
    }

    /// <summary>
    /// Lines added here reach the entity through GetEntity.
    /// </summary>
    public List<DocumentLineModel> DocumentLines { get; } =
        [.. (document.DocumentLines ?? []).Select(l => new DocumentLineModel(l))];

    public Document GetEntity()
    {
        // Replaces the entity's list outright, so lines removed from the model are dropped from
        // the document.
        document.DocumentLines = [.. DocumentLines.Select(l => l.GetEntity())];
        return document;
    }
}
