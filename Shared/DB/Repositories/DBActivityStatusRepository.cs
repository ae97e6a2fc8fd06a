/*
 * Repository for ActivityStatus entities that takes all its behaviour from the base entity
 * repository and only supplies its search field selectors.
 */
using System;
using System.Linq.Expressions;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    public class DBActivityStatusRepository(AppDbContext dbContext) : DBBaseEntityRepository<ActivityStatus>(dbContext), IActivityStatusRepository
    {
        /// <summary>
        /// Sealed, so subclasses cannot replace these Id, Code and Description selectors.
        /// </summary>
        protected sealed override Expression<Func<ActivityStatus, object>>[]? SearchFields { get; init; } = new Expression<Func<ActivityStatus, object>>[]
        {
            c => c.Id,
            c => c.Code,
            c => c.Description
        };
    }
}
