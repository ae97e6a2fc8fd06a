using Shared.Data.Entities;

namespace Shared.Common.Validators;

/// <summary>
/// The rules that a production run must meet for the production run service to work on it.
/// </summary>
public class ProductionRunValidator
{
    public ValidationResult Validate(ProductionRun productionRun)
    {
        if (productionRun.EggGrader == null && productionRun.EggGraderId == null)
            return new ValidationResult { Reason = "sem calibrador" };

        // Replenishments are taken from the run's origin location.
        if (productionRun.OriginLocation == null && productionRun.OriginLocationId == null)
            return new ValidationResult { Reason = "sem local de origem" };

        return new ValidationResult();
    }
}
