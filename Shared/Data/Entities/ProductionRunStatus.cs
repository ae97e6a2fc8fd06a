/*
 * Production run status row; besides base members it has a code.
 */
namespace Shared.Data.Entities;

public class ProductionRunStatus : BaseDbEntity
{
    public string? Code { get; set; }
}
