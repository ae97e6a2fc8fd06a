/*
 * Internal repository for VersionInfo entities that takes all data access from the shared base and
 * declares an empty list of free-text search fields.
 */
using System;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories
{
    internal class DBVersionInfoRepository(AppDbContext dbContext) : DBBaseEntityRepository<VersionInfo>(dbContext), IVersionInfoRepository
    {
        protected sealed override System.Linq.Expressions.Expression<Func<VersionInfo, object>>[] SearchFields { get; init; } = [];

    }
}
