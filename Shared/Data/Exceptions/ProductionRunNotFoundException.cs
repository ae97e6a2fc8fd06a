/*
 * Exception for a production run not found, with optional message.
 */
namespace Shared.Data.Exceptions;

public class ProductionRunNotFoundException : Exception
{
    public ProductionRunNotFoundException() { }

    public ProductionRunNotFoundException(string message) : base(message) { }
}
