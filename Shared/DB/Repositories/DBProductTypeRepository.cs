/*
 * Repository for ProductType whose only addition to the base class is Name as its single search
 * field.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBProductTypeRepository : DBBaseEntityRepository<ProductType>, IProductTypeRepository
    {
        /// <summary>
        /// Sealed and init-only, so this constructor sets the field list once and a derived class
        /// cannot replace it.
        /// </summary>
        protected sealed override Expression<Func<ProductType, object>>[] SearchFields { get; init; }

        public DBProductTypeRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = new Expression<Func<ProductType, object>>[]
            {
                c => c.Name
            };
        }
    }
}
