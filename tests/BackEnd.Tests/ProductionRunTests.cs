/*
 * Drives the production run service through the program's container against a fresh plant built
 * for each test, then reloads the stored run and its batch document to check what each call wrote.
 * MakePlantAsync saves the plant's master data, then stores the run graph through the service. Its
 * Plant record carries the ids and codes that the tests later pass to the service or compare
 * against. Each call through CallAsync and each reload gets its own scope, so no step sees objects
 * tracked by an earlier one, and a failing call is judged by reloading state afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Exceptions;
using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Interfaces;
using Shared.Util;

namespace BackEnd.Tests;

/// <summary>
/// DBProductionRunService through the program's container, on a plant that each test makes: a
/// grader of 2 tracks and 4 lanes, a run on track 1 packing dozens of 12 eggs of sizes M and L
/// (a tray each egg, a pallet each pack), fed by a raw-egg lot in stock and by an accumulator.
/// </summary>
public class ProductionRunTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    /// <summary>
    /// Gtin picks the run product when the grader reports a pack, and BatchCode is the code the
    /// finished lot and the industry lot are named from.
    /// </summary>
    private sealed record Plant(Guid RunId, Guid GraderId, Guid BatchId, Guid DocumentId, Guid SupplyBatchId, Guid RawStockId, string Gtin, string BatchCode);

    private async Task<Plant> MakePlantAsync(bool withDocument = true)
    {
        // Eight hex characters of a new Guid keep this plant's codes, names and GTIN apart from
        // those of other tests that share the class fixture.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        await using var scope = host.Scope();
        var db = BackEndHost.Get<AppDbContext>(scope);
        var packingMaterialId = (await db.Set<ProductType>().SingleAsync(t => t.Code == "packingmaterial")).Id;
        var tracking = new StockTrackingType();
        var eps = new EggProductionSystem { Code = "3" };
        var origin = new Location { Name = "Armazém" };
        var pavillion = new Location { Name = "Pavilhão", EggProducerCode = "3PT" + suffix };
        var series = new Series { Code = "S" + suffix };
        // All products of the plant count in the base unit and share one stock tracking type
        // instance.
        Product MakeProduct(string name, Guid? typeId) => new() { Name = name, ProductTypeId = typeId, UOMId = UOM.BaseUnitId, StockTrackingType = tracking };
        var finished = MakeProduct("Dúzia", null);
        // The finished product maps to two egg sizes, M and L, and each pack's eggs are split over
        // these sizes as well as over the sources.
        finished.ProductEggSizeMappings = [new() { EggSize = new EggSize { Code = "M" } }, new() { EggSize = new EggSize { Code = "L" } }];
        var rawEgg = MakeProduct("Ovo", ProductType.RawEggId);
        (rawEgg.EggProductionSystem, rawEgg.EggGradeId, rawEgg.ActivityStatusId) = (eps, EggGrade.AId, ActivityStatus.ActiveId);
        // The dirty-egg product shares the raw eggs' production system and carries the dirty
        // defect; the dirty count of a confirmed supply batch is booked on it as a byproduct.
        var dirty = MakeProduct("Ovo sujo", ProductType.RawEggId);
        (dirty.EggProductionSystem, dirty.EggDefectId) = (eps, EggDefect.DirtyId);
        var tray = MakeProduct("Caixa", packingMaterialId);
        var pallet = MakeProduct("Palete", packingMaterialId);
        // This raw-egg lot, with 1000 in stock at the origin, feeds supply position 1. The
        // out-of-stock test later sets this stock row to zero through RawStockId.
        var rawLot = new Lot { Code = "RAW" + suffix, Product = rawEgg, LotTypeId = LotType.RawEggId };
        var rawStock = new StockLevel { Product = rawEgg, Lot = rawLot, Location = origin, Quantity = 1000 };
        // The grader has two tracks and four lanes. The run product sits on lanes 1 and 2 and both
        // supplies on zone "1", while AddSupplyLikeAsync can add a supply on zone "2".
        var grader = new EggGrader { Name = "G" + suffix, NumTracks = 2, NumLanes = 4 };
        var document = new Document { Series = series, Date = DateTime.Today, QuantityPlanned = 10, OriginLocation = origin, DestinationLocation = origin };
        // 500 trays and 50 pallets at the origin cover every pack the tests make: at most 24 trays
        // and 4 pallets.
        db.AddRange(finished, dirty, rawStock, grader, pavillion, document,
            new StockLevel { Product = tray, Location = origin, Quantity = 500 },
            new StockLevel { Product = pallet, Location = origin, Quantity = 50 });
        // BOM and packaging are built after AddRange because they take finished.Id by value, not
        // through a navigation. One tray a unit and 12 units with one pallet a pack mean one pack
        // books 12 trays and 1 pallet.
        var bom = new BOM { ProductId = finished.Id, FreshEggQuantity = 1, Lines = [new() { Product = tray, ProductQuantity = 1 }] };
        var packaging = new ProductPackaging { ProductId = finished.Id, GTIN = "560" + suffix, Quantity = 12, ProductPackagingLines = [new() { Product = pallet, Quantity = 1 }] };
        db.AddRange(bom, packaging);
        await db.SaveChangesAsync();
        // The tracker is cleared so that the context is empty before the service, resolved from
        // this same scope, stores the run graph.
        db.ChangeTracker.Clear();

        var activeState = await db.Set<ProductionState>().SingleAsync(s => s.Code == "active");
        var activeSupply = await db.Set<ProductionRunSupplyStatus>().SingleAsync(s => s.Code == "active");
        // When withDocument is false the batch has no document, which the refusal test of
        // ConfirmSupplyBatchAsync needs. Its trade lot code becomes the finished lot's trade lot,
        // and the pavillion's producer code marks the accumulator's eggs.
        var batch = new ProductionBatch
        {
            SeriesId = series.Id, PackingCenterLocationId = origin.Id, EggProductionSystemId = eps.Id,
            ProductionBatchDocumentId = withDocument ? document.Id : null, BatchCode = "B" + suffix, TradeLotCode = "T" + suffix,
            LotSequenceNumber = 1, EggProducerCode = pavillion.EggProducerCode, ProductionDate = DateTime.Today, LayDate = DateTime.Today
        };
        // This one batch instance is reached from the run, from the run product and from the
        // supply batch, and the first test checks that a single batch row is stored.
        var supplyBatch = new ProductionRunSupplyBatch { ProductionBatch = batch, CreatedAt = DateTime.UtcNow };
        // Supply 1 is the stock lot fed as a lot, and supply 2 is the pavillion fed through
        // accumulators, both on zone "1". With sizes M and L these two sources give the four egg
        // allocations a pack books.
        var run = await BackEndHost.Get<IProductionRunService>(scope).SaveAsync(new ProductionRun
        {
            EggGraderId = grader.Id, OriginLocationId = origin.Id, StartedAt = DateTime.UtcNow,
            ProductionBatches = [batch],
            ProductionRunProducts =
            [
                new() { ProductId = finished.Id, BOMId = bom.Id, ProductPackagingId = packaging.Id, ProductionStateId = activeState.Id, Lanes = [1, 2],
                    ProductionRunProductBatches = [new() { ProductionBatch = batch }] }
            ],
            ProductionRunSupplies =
            [
                new() { Position = 1, LotId = rawLot.Id, ProductionRunSupplyStatusId = activeSupply.Id, Zones = ["1"], InfeedTypeCode = InfeedTypeCode.Lot,
                    ProductionRunSupplyBatches = [supplyBatch] },
                new() { Position = 2, PavillionId = pavillion.Id, EggProductionSystemId = eps.Id, ProductionRunSupplyStatusId = activeSupply.Id, Zones = ["1"],
                    InfeedTypeCode = InfeedTypeCode.Accumulators }
            ]
        });
        return new Plant(run.Id!.Value, grader.Id!.Value, batch.Id!.Value, document.Id!.Value, supplyBatch.Id!.Value, rawStock.Id!.Value, packaging.GTIN!, batch.BatchCode);
    }

    /// <summary>
    /// Reloads the run with ProductionRunUtil.Includes in a new scope, so the result shows what is
    /// stored, not objects an earlier call still tracks.
    /// </summary>
    private async Task<ProductionRun> LoadRunAsync(Guid runId)
    {
        await using var scope = host.Scope();
        return (await BackEndHost.Get<IBaseEntityRepository<ProductionRun>>(scope).FindByIdAsync(runId, ProductionRunUtil.Includes))!;
    }

    /// <summary>
    /// Beyond DocumentUtil.DocumentLPIncludes it loads the lot type of each allocation's lot, which
    /// the lot-type assertions read.
    /// </summary>
    private async Task<Document> LoadDocumentAsync(Guid documentId)
    {
        await using var scope = host.Scope();
        return (await BackEndHost.Get<IDocumentService>(scope).FindByIdAsync(documentId,
            [.. DocumentUtil.DocumentLPIncludes, "DocumentLines.DocumentLineAllocations.Lot.LotType"]))!;
    }

    /// <summary>
    /// Runs one service call in a scope of its own that is disposed afterwards, so each call starts
    /// with an empty context.
    /// </summary>
    private async Task<T> CallAsync<T>(Func<IProductionRunService, Task<T>> call)
    {
        await using var scope = host.Scope();
        return await call(BackEndHost.Get<IProductionRunService>(scope));
    }

    [Fact]
    public async Task SaveAsync_StoresTheRunGraph_ThenAChangedChildAndADroppedOne_AndRaisesCreatedAndUpdated()
    {
        // Both collectors are created before the plant so they catch the created event raised by
        // the SaveAsync inside MakePlantAsync.
        using var created = new RaisedEvents<EntityCreatedEvent<ProductionRun>>(host);
        using var updated = new RaisedEvents<EntityUpdatedEvent<ProductionRun>>(host);
        var plant = await MakePlantAsync();
        Assert.Contains(created.Items, e => e.Entity.Id == plant.RunId);

        var run = await LoadRunAsync(plant.RunId);
        Assert.Equal(plant.BatchId, Assert.Single(run.ProductionBatches!).Id);
        Assert.Equal(plant.BatchId, Assert.Single(Assert.Single(run.ProductionRunProducts!).ProductionRunProductBatches!).ProductionBatchId);
        Assert.Equal([1, 2], run.ProductionRunSupplies!.OrderBy(s => s.Position).Select(s => s.Position));
        Assert.Equal(plant.SupplyBatchId, Assert.Single(run.ProductionRunSupplies!.Single(s => s.Position == 1).ProductionRunSupplyBatches!).Id);

        // Saving the loaded graph with changed lanes and with supply 2 dropped must update the one
        // and delete the other, without touching the batch or supply 1's supply batch.
        run.ProductionRunProducts![0].Lanes = [3, 4];
        run.ProductionRunSupplies!.RemoveAll(s => s.Position == 2);
        await CallAsync(s => s.SaveAsync(run));
        Assert.Contains(updated.Items, e => e.Entity.Id == plant.RunId);

        var saved = await LoadRunAsync(plant.RunId);
        Assert.Equal([3, 4], Assert.Single(saved.ProductionRunProducts!).Lanes);
        Assert.Equal(plant.SupplyBatchId, Assert.Single(Assert.Single(saved.ProductionRunSupplies!).ProductionRunSupplyBatches!).Id);
        Assert.Single(saved.ProductionBatches!);
    }

    [Fact]
    public async Task SaveAsync_RefusesARunWithoutAnEggGrader_AndStoresNothing()
    {
        var before = await CallAsync(s => s.GetUnfinishedAsync());
        // A run with no egg grader is refused with a plain Exception whose message contains the
        // word checked below, and the count of unfinished runs stays as it was.
        var error = await Assert.ThrowsAsync<Exception>(() => CallAsync(s => s.SaveAsync(new ProductionRun { OriginLocationId = Location.ProductionId })));
        Assert.Contains("calibrador", error.Message);
        Assert.Equal(before.Count, (await CallAsync(s => s.GetUnfinishedAsync())).Count);
    }

    [Fact]
    public async Task UnfinishedRuns_AreFoundByEggGrader_AndListed()
    {
        var plant = await MakePlantAsync();
        Assert.Equal(plant.RunId, (await CallAsync(s => s.FindUnfinishedByEggGraderIdAsync(plant.GraderId)))!.Id);
        Assert.Contains(await CallAsync(s => s.GetUnfinishedAsync()), r => r.Id == plant.RunId);
    }

    [Fact]
    public async Task BatchConfirmations_SetTheirFlags_AndAnUnknownRunOrBatchIsNotFound()
    {
        var plant = await MakePlantAsync();
        // The flag is set and then cleared. After both confirmations, the batch is not awaiting
        // confirmation and has both finished goods and byproducts confirmed.
        await CallAsync(s => s.SetBatchAwaitingConfirmationAsync(plant.RunId, plant.BatchId, true));
        Assert.True((await LoadRunAsync(plant.RunId)).ProductionBatches![0].IsAwaitingConfirmation);
        await CallAsync(s => s.SetBatchAwaitingConfirmationAsync(plant.RunId, plant.BatchId, false));
        await CallAsync(s => s.ConfirmBatchFinishedProductsAsync(plant.RunId, plant.BatchId));
        await CallAsync(s => s.ConfirmBatchByproductsAsync(plant.RunId, plant.BatchId));
        var batch = (await LoadRunAsync(plant.RunId)).ProductionBatches![0];
        Assert.False(batch.IsAwaitingConfirmation);
        Assert.True(batch.FinishedGoodsConfirmed && batch.ByproductsConfirmed);

        // An unknown run id, and an unknown batch id on a known run, both throw
        // ProductionRunNotFoundException.
        await Assert.ThrowsAsync<ProductionRunNotFoundException>(() => CallAsync(s => s.ConfirmBatchByproductsAsync(Guid.NewGuid(), plant.BatchId)));
        await Assert.ThrowsAsync<ProductionRunNotFoundException>(() => CallAsync(s => s.ConfirmBatchFinishedProductsAsync(plant.RunId, Guid.NewGuid())));
    }

    [Fact]
    public async Task ConfirmSupplyBatchAsync_ConfirmsItsQuantities_AndBooksTheDirtyEggsAsAByproductInAnIndustryLot()
    {
        var plant = await MakePlantAsync();
        // The call stores cracked 5 and dirty 7 on the supply batch, and the document gets a
        // single line, for the dirty count.
        await CallAsync(s => s.ConfirmSupplyBatchAsync(plant.RunId, plant.BatchId, plant.SupplyBatchId, 5, 7));

        var supplyBatch = (await LoadRunAsync(plant.RunId)).ProductionBatches![0].ProductionRunSupplyBatches!.Single();
        Assert.True(supplyBatch.IsConfirmed);
        Assert.Equal((5m, 7m), (supplyBatch.CrackedQuantity, supplyBatch.DirtyQuantity));

        var line = Assert.Single((await LoadDocumentAsync(plant.DocumentId)).DocumentLines!);
        Assert.Equal((DocumentLineType.ByProduct, "Ovo sujo", 7m), (line.DocumentLineType, line.Product!.Name, line.Quantity));
        var allocation = Assert.Single(line.DocumentLineAllocations!);
        // The byproduct's lot is an industry-egg lot whose code is the batch code followed by -I.
        Assert.Equal((7m, plant.BatchCode + "-I", LotType.IndustryEggId), (allocation.Quantity, allocation.Lot!.Code, allocation.Lot.LotTypeId));

        // Confirming it again corrects the quantities: the byproduct holds the new dirty count once.
        await CallAsync(s => s.ConfirmSupplyBatchAsync(plant.RunId, plant.BatchId, plant.SupplyBatchId, 5, 9));
        // Re-confirming with dirty 9 leaves one allocation of 9, not 7 + 9 = 16, so the byproduct
        // is replaced rather than added to.
        Assert.Equal(9m, Assert.Single(Assert.Single((await LoadDocumentAsync(plant.DocumentId)).DocumentLines!).DocumentLineAllocations!).Quantity);
    }

    [Fact]
    public async Task ConfirmSupplyBatchAsync_OfABatchWithoutDocument_IsRefused()
    {
        var plant = await MakePlantAsync(withDocument: false);
        await Assert.ThrowsAsync<ProductionBatchDocumentNotFoundException>(() => CallAsync(s => s.ConfirmSupplyBatchAsync(plant.RunId, plant.BatchId, plant.SupplyBatchId, 1, 1)));
        Assert.False((await LoadRunAsync(plant.RunId)).ProductionBatches![0].ProductionRunSupplyBatches!.Single().IsConfirmed);
    }

    [Fact]
    public async Task ReportingAPack_CountsItOnTheProductAndItsCurrentBatch_AndAnUnknownGtinOrAWaitingBatchIsNotFound()
    {
        var plant = await MakePlantAsync();
        // Reporting finds the run through its grader and the product through the packaging GTIN.
        // It raises ReportedQuantity on the product and on its batch to 1, while Quantity stays 0.
        await CallAsync(s => s.IncrementProductionRunProductReportedQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin));
        var product = (await LoadRunAsync(plant.RunId)).ProductionRunProducts![0];
        Assert.Equal((1m, 0m, 1m), (product.ReportedQuantity, product.Quantity, product.ProductionRunProductBatches![0].ReportedQuantity));

        // The GTIN 0000 matches no packaging of the run. Once the only batch awaits confirmation,
        // the valid GTIN finds no current batch.
        await Assert.ThrowsAsync<ProductionRunProductNotFoundException>(() => CallAsync(s => s.IncrementProductionRunProductReportedQuantityByEggGraderIdAsync(plant.GraderId, "0000")));
        await CallAsync(s => s.SetBatchAwaitingConfirmationAsync(plant.RunId, plant.BatchId, true));
        await Assert.ThrowsAsync<ProductionBatchNotFoundException>(() => CallAsync(s => s.IncrementProductionRunProductReportedQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin)));
    }

    [Fact]
    public async Task ProducingPacks_BooksTheFinishedLotRawEggsAndMaterials_AndASecondPackAddsToTheSameLines()
    {
        var plant = await MakePlantAsync();
        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false));

        var document = await LoadDocumentAsync(plant.DocumentId);
        Assert.Equal(1, document.QuantityProduced);
        var finished = document.DocumentLines!.Single(l => l.DocumentLineType == DocumentLineType.FinishedProduct);
        var finishedAllocation = Assert.Single(finished.DocumentLineAllocations!);
        // The finished lot takes the batch code as its code, and its trade lot is coded T plus the
        // suffix that follows the B of the batch code.
        Assert.Equal((1m, plant.BatchCode, LotType.FinishedProductId, "T" + plant.BatchCode[1..]),
            (finishedAllocation.Quantity, finishedAllocation.Lot!.Code, finishedAllocation.Lot.LotTypeId, finishedAllocation.Lot.TradeLot!.Code));

        // 12 eggs a pack from two sources (the stock lot and the accumulator) and two sizes: 3 each.
        var eggs = document.DocumentLines!.Single(l => l.DocumentLineType == DocumentLineType.EggInput);
        // 12 eggs a pack are split over two sources times two sizes, which gives 4 allocations of
        // 12 / 4 = 3.
        Assert.Equal(12, eggs.Quantity);
        Assert.Equal(4, eggs.DocumentLineAllocations!.Count);
        Assert.All(eggs.DocumentLineAllocations, a => Assert.Equal(3, a.Quantity));
        Assert.Equal(2, eggs.DocumentLineAllocations.Count(a => a.Lot!.Code.StartsWith("RAW")));
        // The accumulator's two allocations sit on raw-egg lots carrying the pavillion's producer
        // code.
        Assert.Equal(2, eggs.DocumentLineAllocations.Count(a => a.Lot!.LotTypeId == LotType.RawEggId && a.Lot.EggProducerCode == "3PT" + plant.BatchCode[1..]));

        var materials = document.DocumentLines!.Where(l => l.DocumentLineType == DocumentLineType.Component).ToDictionary(l => l.Product!.Name!, l => l.Quantity);
        // Trays follow the BOM's one tray a unit, 12 for a pack of 12. Pallets follow the
        // packaging's one pallet a pack.
        Assert.Equal(new Dictionary<string, decimal> { ["Caixa"] = 12, ["Palete"] = 1 }, materials);

        var product = (await LoadRunAsync(plant.RunId)).ProductionRunProducts![0];
        Assert.Equal((1m, 0m, 1m), (product.Quantity, product.ReportedQuantity, product.ProductionRunProductBatches![0].Quantity));

        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, true));
        document = await LoadDocumentAsync(plant.DocumentId);
        Assert.Equal(2, document.QuantityProduced);
        // The second pack, with the flag true, adds to the same four lines and also raises
        // ReportedQuantity. Quantity goes to 2, ReportedQuantity to 1, and each egg allocation
        // goes from 3 to 6.
        Assert.Equal(4, document.DocumentLines!.Count);
        Assert.Equal(2, Assert.Single(document.DocumentLines.Single(l => l.DocumentLineType == DocumentLineType.FinishedProduct).DocumentLineAllocations!).Quantity);
        eggs = document.DocumentLines!.Single(l => l.DocumentLineType == DocumentLineType.EggInput);
        Assert.Equal(4, eggs.DocumentLineAllocations!.Count);
        Assert.All(eggs.DocumentLineAllocations, a => Assert.Equal(6, a.Quantity));
        product = (await LoadRunAsync(plant.RunId)).ProductionRunProducts![0];
        Assert.Equal((2m, 1m), (product.Quantity, product.ReportedQuantity));
    }

    [Fact]
    public async Task ProducingPacks_OfAProductWithPackagingButNoBom_AddsToItsLines_AndUsesEachPackagingLineQuantity()
    {
        var plant = await MakePlantAsync();
        // Before any pack, the run product's BOM is unset and the packaging line's pallet count is
        // raised to 2.
        await using (var scope = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            (await db.Set<ProductionRunProduct>().SingleAsync(p => p.ProductionRunId == plant.RunId)).BOMId = null;
            (await db.Set<ProductPackaging>().Where(p => p.GTIN == plant.Gtin).SelectMany(p => p.ProductPackagingLines!).SingleAsync()).Quantity = 2;
            await db.SaveChangesAsync();
        }

        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false));
        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false));

        var lines = (await LoadDocumentAsync(plant.DocumentId)).DocumentLines!;
        // After two packs the finished allocation is 2 and the eggs are 2 × 12 = 24 even without a
        // BOM. There is no tray line, and the pallets come to 2 packs × 2 = 4.
        Assert.Equal(2, Assert.Single(lines.Single(l => l.DocumentLineType == DocumentLineType.FinishedProduct).DocumentLineAllocations!).Quantity);
        Assert.Equal(24, lines.Single(l => l.DocumentLineType == DocumentLineType.EggInput).Quantity);
        var pallets = Assert.Single(lines, l => l.DocumentLineType == DocumentLineType.Component);
        Assert.Equal(("Palete", 4m), (pallets.Product!.Name, pallets.Quantity));
    }

    /// <summary>Adds to the run a copy of its supply at the position given on the zone given, from a
    /// new pavillion (accumulator) or a new lot in stock (lot), and gives its Id.</summary>
    private async Task<Guid> AddSupplyLikeAsync(Plant plant, int position, string zone)
    {
        await using var scope = host.Scope();
        var db = BackEndHost.Get<AppDbContext>(scope);
        // The copied supply is loaded with its lot: having one marks a lot supply, while lacking
        // one marks an accumulator supply.
        var like = await db.Set<ProductionRunSupply>().Include(s => s.Lot).SingleAsync(s => s.ProductionRunId == plant.RunId && s.Position == position);
        var supply = new ProductionRunSupply
        {
            ProductionRunId = plant.RunId, Position = 3, Zones = [zone], InfeedTypeCode = like.InfeedTypeCode,
            ProductionRunSupplyStatusId = like.ProductionRunSupplyStatusId, EggProductionSystemId = like.EggProductionSystemId
        };
        // An accumulator copy gets a new pavillion. A lot copy gets a new raw-egg lot of the same
        // product with 1000 in stock at the raw stock's location, and that one Lot instance is set
        // on both the stock row and the supply.
        if (like.Lot is null)
            supply.Pavillion = new Location { Name = "Pavilhão 2", EggProducerCode = "4PT" + plant.BatchCode };
        else
            db.Add(new StockLevel { ProductId = like.Lot.ProductId, LocationId = (await db.Set<StockLevel>().FindAsync(plant.RawStockId))!.LocationId, Quantity = 1000,
                Lot = supply.Lot = new Lot { Code = "RAW2" + plant.BatchCode, ProductId = like.Lot.ProductId, LotTypeId = LotType.RawEggId } });
        db.Add(supply);
        await db.SaveChangesAsync();
        return (supply.LotId ?? supply.PavillionId)!.Value;
    }

    [Fact]
    public async Task ProducingPacks_WithTwoAccumulatorsOnTheZone_SplitsTheEggsEvenlyOverAllThreeSources()
    {
        var plant = await MakePlantAsync();
        // A second accumulator on zone 1 gives three sources, so 12 eggs over 3 sources and 2
        // sizes make 6 allocations of 2, which is 4 for each origin location.
        await AddSupplyLikeAsync(plant, 2, "1");
        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false));

        // 12 eggs from three sources (the stock lot and two pavillions) and two sizes: 2 each.
        var eggs = (await LoadDocumentAsync(plant.DocumentId)).DocumentLines!.Single(l => l.DocumentLineType == DocumentLineType.EggInput);
        Assert.Equal(12, eggs.Quantity);
        Assert.Equal([4m, 4m, 4m], eggs.DocumentLineAllocations!.GroupBy(a => a.OriginLocationId).Select(g => g.Sum(a => a.Quantity)));

        // A second pack adds 2 to each of the same 6 allocations, giving 4 each.
        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false));
        eggs = (await LoadDocumentAsync(plant.DocumentId)).DocumentLines!.Single(l => l.DocumentLineType == DocumentLineType.EggInput);
        Assert.Equal(6, eggs.DocumentLineAllocations!.Count);
        Assert.All(eggs.DocumentLineAllocations, a => Assert.Equal(4, a.Quantity));
    }

    [Fact]
    public async Task ProducingAPack_TakesNoRawEggsFromALotSupplyOfAnotherTrack()
    {
        var plant = await MakePlantAsync();
        // The copied lot supply is on zone "2", so the pack still books the base 4 allocations of
        // 3, none of them on the new lot.
        var otherLotId = await AddSupplyLikeAsync(plant, 1, "2");
        await CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false));

        var eggs = (await LoadDocumentAsync(plant.DocumentId)).DocumentLines!.Single(l => l.DocumentLineType == DocumentLineType.EggInput);
        Assert.Equal(4, eggs.DocumentLineAllocations!.Count);
        Assert.All(eggs.DocumentLineAllocations, a => Assert.Equal(3, a.Quantity));
        Assert.DoesNotContain(eggs.DocumentLineAllocations, a => a.LotId == otherLotId);
    }

    [Fact]
    public async Task ProducingAPack_WithARawEggSourceOutOfStock_FailsAndChangesNothing()
    {
        var plant = await MakePlantAsync();
        await using (var scope = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            (await db.Set<StockLevel>().SingleAsync(s => s.Id == plant.RawStockId)).Quantity = 0;
            await db.SaveChangesAsync();
        }

        // The pack fails with a plain Exception, and none of its booking remains: no document
        // line, a run product quantity of 0, and no finished lot with the batch code.
        var error = await Assert.ThrowsAsync<Exception>(() => CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false)));
        Assert.Equal("Sem abastecimento", error.Message);
        Assert.Empty((await LoadDocumentAsync(plant.DocumentId)).DocumentLines!);
        Assert.Equal(0, (await LoadRunAsync(plant.RunId)).ProductionRunProducts![0].Quantity);
        await using (var scope = host.Scope())
            Assert.False(await BackEndHost.Get<AppDbContext>(scope).Set<Lot>().AnyAsync(l => l.Code == plant.BatchCode));
    }

    [Fact]
    public async Task ProducingAPack_OnABatchWithoutItsTradeLotCode_FailsAndChangesNothing()
    {
        var plant = await MakePlantAsync();
        await using (var scope = host.Scope())
        {
            var db = BackEndHost.Get<AppDbContext>(scope);
            (await db.Set<ProductionBatch>().SingleAsync(b => b.Id == plant.BatchId)).TradeLotCode = null;
            await db.SaveChangesAsync();
        }

        // With no trade lot code on the batch, the pack fails with a plain Exception and the
        // document's produced quantity stays 0.
        var error = await Assert.ThrowsAsync<Exception>(() => CallAsync(s => s.IncrementProductionRunProductQuantityByEggGraderIdAsync(plant.GraderId, plant.Gtin, false)));
        Assert.Equal("Lote de produção Inválido", error.Message);
        Assert.Equal(0, (await LoadDocumentAsync(plant.DocumentId)).QuantityProduced);
    }
}
