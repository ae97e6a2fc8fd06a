using Shared.Data.Entities;

namespace Shared.Util;

public static class LotUtil
{
    /// <summary>
    /// An unsaved raw-egg lot as a hatchery lays it: the producer's code and the lay date make its code.
    /// </summary>
    public static Lot CreateHatcheryLot(
        LotType lotType,
        Series? series,
        Product product,
        DateTime layDate,
        EggProductionSystem? eggProductionSystem,
        string? eggProducerCode) => new()
    {
        Code = $"{eggProducerCode}-{layDate:yyyyMMdd}",
        LotType = lotType,
        LotTypeId = lotType.Id,
        Series = series,
        SeriesId = series?.Id,
        Product = product,
        ProductId = product.Id,
        LayDate = layDate,
        EggProductionSystem = eggProductionSystem,
        EggProductionSystemId = eggProductionSystem?.Id,
        EggProducerCode = eggProducerCode,
    };
}
