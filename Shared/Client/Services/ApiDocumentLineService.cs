/*
 * Reads a document's lines and adds or updates single lines by forwarding each call to the API
 * client's hub. No caching is done and no events are raised, and the declared nullable results
 * from add and update come back from the hub unchanged.
 */
using Shared.Client.Interfaces;
using Shared.Data.Entities;
using Shared.Interfaces;

namespace Shared.Client.Services
{
    public class ApiDocumentLineService : IDocumentLineService
    {
        private readonly IApiClient _apiClient;

        public ApiDocumentLineService(IApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async  Task<List<DocumentLine>> GetByDocumentIdAsync(Guid documentId, string[]? includes = null)
        {
            return await _apiClient.Hub.DocumentLine_GetByDocumentIdAsync(documentId, includes);
        }

        public async Task<DocumentLine?> AddAsync(DocumentLine documentLine)
        {
            return await _apiClient.Hub.DocumentLine_AddAsync(documentLine);
        }

        public async Task<DocumentLine?> UpdateAsync(DocumentLine documentLine)
        {
            return await _apiClient.Hub.DocumentLine_UpdateAsync(documentLine);
        }
    }
}
