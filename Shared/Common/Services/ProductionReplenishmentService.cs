using Microsoft.EntityFrameworkCore;
using Shared.Common.Models;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Models;

namespace Shared.Common.Services;

/// <summary>
/// Works out what a production run draws from stock at its origin location.
/// </summary>
public class ProductionReplenishmentService(AppDbContext dbContext)
{
    /// <summary>
    /// For the run's active products, or only the one given: a replenishment for each raw-egg lot
    /// that the run's active supplies bring (those not fed by accumulators) on a zone that meets
    /// the grader tracks of those products' lanes, and one for each
    /// packing-material product of their BOM lines and packaging lines. Each holds the stock levels
    /// of that lot or product at the run's origin location, oldest first; those with no quantity
    /// left only when includeEmptyStockLevels.
    /// </summary>
    public async Task<List<ProductionReplenishmentModel>> CalculateReplenishmentsAsync(
        ProductionRunModel productionRun,
        Guid? productionRunProductId,
        bool includeEmptyStockLevels)
    {
        var products = productionRun.ActiveProductionRunProducts
            .Where(p => productionRunProductId == null || p.Id == productionRunProductId)
            .ToList();

        List<ProductionReplenishmentModel> replenishments = [];
        if (products.Count == 0)
            return replenishments;

        var tracks = productionRun.EggGrader is null ? [] : new EggGraderModel(productionRun.EggGrader).TrackLaneMappings
            .Where(kvp => products.Any(p => kvp.Value.Intersect(p.Lanes).Any()))
            .Select(kvp => kvp.Key)
            .ToList();

        var rawEggLots = productionRun.ProductionRunSupplies
            .Where(s => s.ProductionRunSupplyStatus?.Code == "active" && s.InfeedTypeCode != InfeedTypeCode.Accumulators
                && s.Zones.Select(int.Parse).Intersect(tracks).Any())
            .Select(s => s.Lot)
            .OfType<Lot>()
            .Where(l => l.Product?.ProductType?.Code == "rawegg")
            .DistinctBy(l => l.Id);

        foreach (var lot in rawEggLots)
            replenishments.Add(new(lot.Product!, await GetStockLinesAsync(s => s.LotId == lot.Id, productionRun.OriginLocationId, includeEmptyStockLevels)));

        var packingMaterials = products
            .SelectMany(p => (p.BOM?.Lines ?? []).Select(l => l.Product)
                .Concat((p.ProductPackaging?.ProductPackagingLines ?? []).Select(l => l.Product)))
            .OfType<Product>()
            .Where(p => p.ProductType?.Code == "packingmaterial")
            .DistinctBy(p => p.Id);

        foreach (var product in packingMaterials)
            replenishments.Add(new(product, await GetStockLinesAsync(s => s.ProductId == product.Id, productionRun.OriginLocationId, includeEmptyStockLevels)));

        return replenishments;
    }

    private async Task<List<ProductionReplenishmentLineModel>> GetStockLinesAsync(
        System.Linq.Expressions.Expression<Func<StockLevel, bool>> stockLevelFilter,
        Guid? locationId,
        bool includeEmptyStockLevels)
    {
        var stockLevels = await dbContext.Set<StockLevel>()
            .AsNoTracking()
            .Include(s => s.Lot)
            .Include(s => s.Product)
            .Include(s => s.HandlingUnit)
            .Include(s => s.Location)
            .Where(stockLevelFilter)
            .Where(s => s.LocationId == locationId && (includeEmptyStockLevels || s.Quantity > 0))
            .OrderBy(s => s.UpdatedAt)
            .ToListAsync();

        return [.. stockLevels.Select(s => new ProductionReplenishmentLineModel(s))];
    }
}
