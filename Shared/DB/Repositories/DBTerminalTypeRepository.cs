/*
 * TerminalType repository whose only addition to the base class is Name as its single search
 * field.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using System.Linq.Expressions;

namespace Shared.DB.Repositories
{
    public class DBTerminalTypeRepository : DBBaseEntityRepository<TerminalType>, ITerminalTypeRepository
    {
        /// <summary>
        /// Sealed and init-only: set once in the constructor and not replaceable by a subclass.
        /// </summary>
        protected sealed override Expression<Func<TerminalType, object>>[] SearchFields { get; init; }

        public DBTerminalTypeRepository(AppDbContext dbContext) : base(dbContext)
        {
            SearchFields = new Expression<Func<TerminalType, object>>[]
            {
                c => c.Name
            };
        }
    }
}
