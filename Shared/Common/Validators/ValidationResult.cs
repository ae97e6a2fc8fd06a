namespace Shared.Common.Validators;

public class ValidationResult
{
    public bool IsValid => Reason == null;

    /// <summary>
    /// The first rule broken, or null when none is.
    /// </summary>
    public string? Reason { get; init; }
}
