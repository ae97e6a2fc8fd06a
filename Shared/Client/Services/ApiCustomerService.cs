/*
 * Gives client code customer lookups, paging and writes by forwarding each call to the API
 * client's hub and returning the hub's result. Reads pass their arguments straight through. Add,
 * update, delete and save-many then raise an entity event on the shared event store, but only
 * after the hub call has returned, so a call that throws raises nothing. SaveAsync chooses add or
 * update from the customer's Id. Only GetPaginated2Async converts its order criteria to a
 * serializable form before sending them; the first, last, next and previous calls pass the typed
 * criteria as they are.
 */
#nullable disable
using Shared.Client.Interfaces;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Common;
using Shared.Interfaces;

namespace Shared.Client.Services;

public class ApiCustomerService : ICustomerService
{
    /// <summary>
    /// Every hub call goes through this client's Hub.
    /// </summary>
    private readonly IApiClient _apiClient;
    /// <summary>
    /// Receives the created, updated, deleted and bulk-changed events raised after successful
    /// writes.
    /// </summary>
    private readonly IEntityEventStore _entityEventStore;

    public ApiCustomerService(IApiClient apiClient, IEntityEventStore entityEventStore)
    {
        _apiClient = apiClient;
        _entityEventStore = entityEventStore;
    }

    public async Task<Customer> FindByIdAsync(Guid id, string[] includes = null)
    {
        return await _apiClient.Hub.Customer_FindByIdAsync(id, includes);
    }

    public async Task<Customer> FindByCodeAsync(string code, string[] includes = null)
    {
        return await _apiClient.Hub.Customer_FindByCodeAsync(code, includes);
    }

    public async Task<Customer> FindByVatNumberAsync(string vatNumber, string[] includes = null)
    {
        return await _apiClient.Hub.Customer_FindByVatNumberAsync(vatNumber, includes);
    }

    public async Task<List<Customer>> GetUpdatedSinceAsync(DateTime dateTime, string[] includes = null, bool includeDeleted = false)
    {
        return await _apiClient.Hub.Customer_GetUpdatedSinceAsync(dateTime, includes, includeDeleted);
    }

    public async Task<List<Customer>> GetAllAsync(CustomerFilter filter = null, string[] includes = null, bool includeDeleted = false)
    {
        return await _apiClient.Hub.Customer_GetAllAsync(filter, includes, includeDeleted);
    }

    public async Task<PaginatedResult<Customer>> GetPaginatedAsync(int pageNumber, int pageSize, string search = null, CustomerFilter filter = null, string[] includes = null)
    {
        return await _apiClient.Hub.Customer_GetPaginatedAsync(pageNumber, pageSize, search, filter, includes);
    }

    public async Task<PaginatedResult<Customer>> GetPaginated2Async(
        int pageNumber,
        int pageSize,
        string search = null,
        List<OrderCriterion<Customer>> orderCriteria = null,
        string[] includes = null)
    {
        // A null criteria list stays null instead of becoming an empty list, so the hub gets no
        // ordering rather than an empty one. Each criterion is converted in order, so sort
        // priority is kept.
        var serializable = orderCriteria == null ? null : (orderCriteria
            .Select(oc => SerializableOrderCriterion.FromOrderCriterion(oc))
            .ToList());
        return await _apiClient.Hub.Customer_GetPaginated2Async(pageNumber, pageSize,
            search, serializable, includes);
    }

    public async Task<Customer> GetFirstAsync(
        List<OrderCriterion<Customer>>? orderCriteria = null,
        string[]? includes = null)
    {
        // Unlike GetPaginated2Async, the typed order criteria are sent here without conversion.
        return await _apiClient.Hub.Customer_GetFirstAsync(orderCriteria, includes);
    }

    public async Task<Customer> GetLastAsync(
        List<OrderCriterion<Customer>>? orderCriteria = null,
        string[]? includes = null)
    {
        return await _apiClient.Hub.Customer_GetLastAsync(orderCriteria, includes);
    }

    public async Task<Customer> GetNextAsync(Guid currentId,
        List<OrderCriterion<Customer>> orderCriteria = null, string[] includes = null)
    {
        return await _apiClient.Hub.Customer_GetNextAsync(currentId, orderCriteria, includes);
    }

    public async Task<Customer> GetPreviousAsync(Guid currentId,
        List<OrderCriterion<Customer>> orderCriteria = null, string[] includes = null)
    {
        return await _apiClient.Hub.Customer_GetPreviousAsync(currentId, orderCriteria, includes);
    }

    public async Task<Customer> AddAsync(Customer customer)
    {
        var result = await _apiClient.Hub.Customer_AddAsync(customer);
        // The event carries the hub's returned copy, with the fields that the server set.
        _entityEventStore.Raise(new EntityCreatedEvent<Customer>(result));
        return result;
    }

    public async Task<Customer> UpdateAsync(Customer customer)
    {
        var result = await _apiClient.Hub.Customer_UpdateAsync(customer);
        // As with add, the event carries the returned result.
        _entityEventStore.Raise(new EntityUpdatedEvent<Customer>(result));
        return result;
    }

    public async Task<Customer> SaveAsync(Customer customer)
    {
        // A customer with no Id has not been stored yet, so it goes to AddAsync and raises a
        // created event; any Id, even one the hub does not know, goes to UpdateAsync and raises an
        // updated event.
        if (customer.Id == null)
        {
            return await AddAsync(customer);
        }
        return await UpdateAsync(customer);
    }

    public async Task<bool> DeleteAsync(Customer customer)
    {
        // The deleted event is built from the customer that was passed in, because the hub returns
        // only a bool and no entity.
        var result = await _apiClient.Hub.Customer_DeleteAsync(customer);
        // The deleted event is raised only when the hub deleted the customer.
        if (result)
            _entityEventStore.Raise(new EntityDeletedEvent<Customer>(customer));
        return result;
    }

    public async Task<(int createdCount, int updatedCount)> SaveManyAsync(List<Customer> customers)
    {
        var result = await _apiClient.Hub.Customer_SaveManyAsync(customers);
        // The deleted count is always 0 because save-many only creates or updates. The event is
        // raised even when both returned counts are 0.
        _entityEventStore.Raise(new EntitiesChangedEvent<Customer>(result.createdCount, result.updatedCount, 0));
        return result;
    }
}
