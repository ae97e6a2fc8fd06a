using Shared.Common.UnitOfWork;
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

/// <summary>
/// Vehicle repository; licence plates are unique among live rows, so look one up before creating a
/// vehicle.
/// </summary>
public interface IVehicleRepository : IBaseEntityRepository<Vehicle>
{
    /// <summary>
    /// Looks up a single Vehicle by its licence plate. Globally unique across
    /// non-deleted rows by design — call this before creating a vehicle to avoid
    /// collisions with a still-live record.
    /// </summary>
    Task<Vehicle?> FindByLicensePlateAsync(string licensePlate, string[]? includes = null);
}
