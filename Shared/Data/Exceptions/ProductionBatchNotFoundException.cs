/*
 * Exception for a production batch not found, with optional message.
 */
namespace Shared.Data.Exceptions;

public class ProductionBatchNotFoundException : Exception
{
    public ProductionBatchNotFoundException() { }

    public ProductionBatchNotFoundException(string message) : base(message) { }
}
