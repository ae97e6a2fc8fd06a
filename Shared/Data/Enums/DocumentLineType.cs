/*
 * Kind of each document line, held in DocumentLine.DocumentLineType.
 */
namespace Shared.Data.Enums;

public enum DocumentLineType
{
    EggInput,
    Component,
    FinishedProduct,
    ByProduct
}
