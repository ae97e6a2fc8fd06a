/*
 * Version info row carrying only the inherited base members.
 */
namespace Shared.Data.Entities;

public class VersionInfo : BaseDbEntity
{
}
