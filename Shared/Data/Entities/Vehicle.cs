/*
 * Vehicle row with a model and a license plate beyond the base.
 */
namespace Shared.Data.Entities;

public class Vehicle : BaseDbEntity
{
    public string? Model { get; set; }
    public string? LicensePlate { get; set; }
}
