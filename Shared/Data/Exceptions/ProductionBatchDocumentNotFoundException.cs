/*
 * Exception for a production batch document not found, with an optional message.
 */
namespace Shared.Data.Exceptions;

public class ProductionBatchDocumentNotFoundException : Exception
{
    public ProductionBatchDocumentNotFoundException() { }

    public ProductionBatchDocumentNotFoundException(string message) : base(message) { }
}
