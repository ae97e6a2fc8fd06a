/*
 * Repository for vehicles: free-text search covers model and license plate, and results sort by
 * plate ascending by default. A lookup returns one vehicle by exact plate, or null, without change
 * tracking.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBVehicleRepository : DBBaseEntityRepository<Vehicle>, IVehicleRepository
    {
        protected sealed override Expression<Func<Vehicle, object>>[] SearchFields { get; init; } = [
            c => c.Model,
            c => c.LicensePlate
            ];

        public DBVehicleRepository(AppDbContext dbContext) : base(dbContext)
        {
            DefaultOrder =
            [
                new(c => c.LicensePlate, Data.Common.SortDirection.Asc)
            ];
        }

        public async Task<Vehicle?> FindByLicensePlateAsync(string licensePlate, string[]? includes = null)
        {
            var query = _dbSet.AsNoTracking();
            query = query.Where(entity => entity.LicensePlate == licensePlate);
            if (includes is not null)
            {
                // Only a null array skips this step; an empty array is still passed to
                // ApplyIncludes.
                query = ApplyIncludes(query, includes);
            }
            return await query.FirstOrDefaultAsync();
        }
    }
}
