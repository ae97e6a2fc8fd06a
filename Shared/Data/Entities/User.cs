/*
 * User row with a username, name, email and PIN code.
 */
namespace Shared.Data.Entities;

public class User : BaseDbEntity
{
    public string? Username { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? PinCode { get; set; }
}
