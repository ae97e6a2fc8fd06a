/*
 * Counter row holding a scope key hash that defaults to empty, not null.
 */
namespace Shared.Data.Entities;

public class SequenceCounter : BaseDbEntity
{
    public byte[] ScopeKeyHash { get; set; } = [];
}
