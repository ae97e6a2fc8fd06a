/*
 * Declares CustomerAddress storage, adding a read of one customer's addresses.
 */
using Shared.Data.Entities;

namespace Shared.DB.Interfaces;

public interface ICustomerShippingAddressRepository : IBaseEntityRepository<CustomerAddress>
{
    Task<List<CustomerAddress>> GetByCustomerIdAsync(Guid customerId, string[]? includes = null);
}
