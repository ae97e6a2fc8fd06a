namespace Data.Entities.Interfaces;

/// <summary>
/// An entity whose ConcurrencyVersion is a concurrency token: an update succeeds only while the
/// stored version still equals the caller's.
/// </summary>
public interface IHasConcurrencyVersion
{
    int ConcurrencyVersion { get; set; }
}
