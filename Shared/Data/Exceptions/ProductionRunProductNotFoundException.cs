/*
 * Exception for a production run product not found, optional message.
 */
namespace Shared.Data.Exceptions;

public class ProductionRunProductNotFoundException : Exception
{
    public ProductionRunProductNotFoundException() { }

    public ProductionRunProductNotFoundException(string message) : base(message) { }
}
