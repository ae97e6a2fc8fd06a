/*
 * Handling unit row with only the inherited base members.
 */
namespace Shared.Data.Entities;

public class HandlingUnit : BaseDbEntity
{
}
