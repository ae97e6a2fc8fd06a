/*
 * Repository for users with lookups by username and by PIN, and a check for whether a PIN is
 * already taken. Both lookups run without change tracking, add navigation includes only when an
 * array is given, and return the first match or null. Free-text search covers username, name and
 * email, and results sort by name ascending by default.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBUserRepository : DBBaseEntityRepository<User>, IUserRepository
    {
        /// <summary>
        /// The PIN is no search field, so a free-text search never matches users on their PIN.
        /// </summary>
        protected sealed override Expression<Func<User, object>>[] SearchFields { get; init; } = [
            c => c.Username,
            c => c.Name,
            c => c.Email
            ];
        public DBUserRepository(AppDbContext appDbContext) : base(appDbContext) 
        {
            DefaultOrder =
            [
                new(c => c.Name, Data.Common.SortDirection.Asc)
            ];
        }

        public async Task<User?> FindByUsernameAsync(string username, string[]? includes = null)
        {
            var query = _dbSet.AsNoTracking();
            query = query.Where(entity => entity.Username == username);
            if (includes is not null)
            {
                query = ApplyIncludes(query, includes);
            }
            return await query.FirstOrDefaultAsync();
        }

        /// <summary>
        /// If several users share a PIN, the unordered FirstOrDefaultAsync returns whichever row
        /// the database yields first.
        /// </summary>
        public async Task<User?> FindByPinCodeAsync(string pinCode, string[]? includes = null)
        {
            var query = _dbSet.AsNoTracking();
            query = query.Where(entity => entity.PinCode == pinCode);
            if (includes is not null)
            {
                query = ApplyIncludes(query, includes);
            }
            return await query.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Given the id of the user being edited, that user is left out, so keeping its own PIN is
        /// not reported as taken. Without an id, any user holding the PIN returns true.
        /// </summary>
        public async Task<bool> PinCodeExistsAsync(string pinCode, Guid? userId = null)
        {
            var query = _dbSet.AsNoTracking();
            query = query.Where(entity => entity.PinCode == pinCode);
            if (userId is not null) 
            {
                query = query.Where(entity => entity.Id != userId);
            }
            return await query.AnyAsync();
        }
    }
}
