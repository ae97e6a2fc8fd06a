/*
 * Reads Lot entities and searches them by Code and EggProducerCode. It adds a lookup of one lot by
 * its exact code. ApplyFilters narrows queries with the LotFilter criteria that are set, all
 * joined with AND.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBLotRepository : DBBaseEntityRepository<Lot, LotFilter>, ILotRepository
    {
        public DBLotRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = [l => l.Code, l => l.EggProducerCode];
        }

        public async Task<Lot?> FindByCodeAsync(string code, string[]? includes = null)
        {
            // The lot is read without change tracking, so the returned entity is detached from the
            // context.
            var query = _dbSet.AsNoTracking();
            query = query.Where(lot => lot.Code == code);
            if (includes != null)
                query = ApplyIncludes(query, includes);
            // Returns null when no lot has the code. If several lots share it, the query has no
            // ordering, so which one is returned is not fixed.
            return await query.FirstOrDefaultAsync();
        }

        protected override IQueryable<Lot> ApplyFilters(IQueryable<Lot> query, LotFilter filter)
        {
            // A null filter returns the query unchanged.
            if (filter is null)
                return query;

            if (filter.LotTypeId != null)
                query = query.Where(p => p.LotTypeId == filter.LotTypeId);

            if (filter.SeriesId != null)
                query = query.Where(p => p.SeriesId == filter.SeriesId);

            if (filter.ProductId != null)
                query = query.Where(p => p.ProductId == filter.ProductId);

            if (filter.PackingCenterLocationId != null)
                query = query.Where(p => p.PackingCenterLocationId == filter.PackingCenterLocationId);

            // Only the date parts are compared. A lot produced at 08:30 matches a filter set to
            // midnight of the same day.
            if (filter.ProductionDate != null)
                query = query.Where(p => p.ProductionDate != null && p.ProductionDate.Value.Date == filter.ProductionDate.Value.Date);

            // Null, empty or whitespace-only strings count as unset for every string criterion.
            if (!string.IsNullOrWhiteSpace(filter.EggProducerCode))
                query = query.Where(p => p.EggProducerCode == filter.EggProducerCode);

            if (!string.IsNullOrWhiteSpace(filter.Code))
                query = query.Where(p => p.Code == filter.Code);

            // CodeSearch matches a substring, while Code above needs an exact match.
            if (!string.IsNullOrWhiteSpace(filter.CodeSearch))
                query = query.Where(p => p.Code.Contains(filter.CodeSearch));

            if (filter.SequenceNumber != null)
                query = query.Where(p => p.SequenceNumber == filter.SequenceNumber);

            if (filter.TradeLotId != null)
                query = query.Where(p => p.TradeLotId == filter.TradeLotId);

            // Both trade-lot code checks go through the TradeLot navigation. Whenever either one
            // is set, lots without a trade lot are excluded.
            if (!string.IsNullOrWhiteSpace(filter.TradeLotCode))
                query = query.Where(p => p.TradeLot != null && p.TradeLot.Code == filter.TradeLotCode);

            if (!string.IsNullOrWhiteSpace(filter.TradeLotCodeSearch))
                query = query.Where(p => p.TradeLot != null && p.TradeLot.Code.Contains(filter.TradeLotCodeSearch));

            return query;
        }
    }
}
