/*
 * Resolves the typed repositories from scopes of a shared BackEndHost, adds rows through them and
 * checks what comes back. The tests cover filters, search and paging, lookups by a business key,
 * and child lists read by their parent's id. Each test runs in a single scope. Its later
 * assertions read the rows its earlier calls added, with AddAsync returning the entity with its Id
 * filled in. The expected lists compare in order, so they also pin the sort each query applies.
 */
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DB.Interfaces;

namespace BackEnd.Tests;

/// <summary>
/// The typed repositories through the program's container: filters, lookups by business key and
/// child lists.
/// </summary>
public class RepositoryTests(BackEndHost host) : IClassFixture<BackEndHost>
{
    [Fact]
    public async Task TypedFilters_SelectLocationsLotsSuppliersUnitsCarriersAndCustomers_AndRefuseAnotherFilterType()
    {
        await using var scope = host.Scope();
        var locations = BackEndHost.Get<ILocationRepository>(scope);
        // The type carries ProducesEggs, so the locations below reach the egg filter only through
        // their TypeId.
        var farm = await BackEndHost.Get<ILocationTypeRepository>(scope).AddAsync(new LocationType { Name = "Farm", ProducesEggs = true });
        var root = await locations.AddAsync(new Location { Name = "Root", Active = true, TypeId = farm.Id });
        var child = await locations.AddAsync(new Location { Name = "House 1", Active = true, TypeId = farm.Id, ParentId = root.Id });
        // Both locations match through their type. The expected order is by name, so "House 1"
        // comes before "Root" even though Root was added first.
        Assert.Equal(["House 1", "Root"], (await locations.GetAllAsync(new LocationFilter { ProducesEggs = true })).Select(l => l.Name));
        // IsRoot true keeps the location without a ParentId, and false keeps the child.
        Assert.Equal(["Root"], (await locations.GetAllAsync(new LocationFilter { TypeId = farm.Id, IsRoot = true })).Select(l => l.Name));
        Assert.Equal(["House 1"], (await locations.GetAllAsync(new LocationFilter { TypeId = farm.Id, IsRoot = false })).Select(l => l.Name));
        // ExcludedIds takes Root out of the two that the egg filter alone returns.
        Assert.Equal(["House 1"], (await locations.GetAllAsync(new LocationFilter { ProducesEggs = true, ExcludedIds = [root.Id!.Value] })).Select(l => l.Name));
        // The search "hous" matches "House 1" despite the case difference, and the ParentId filter
        // keeps only Root's children, so the count is 1.
        Assert.Equal(1, await locations.GetCountAsync("hous", new LocationFilter { ParentId = root.Id }));
        // A LotFilter handed to the location repository, typed as the general IEntityFilter, is
        // refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => locations.GetLastUpdatedAtAsync((IEntityFilter)new LotFilter()));

        var lots = BackEndHost.Get<ILotRepository>(scope);
        var tradeLot = await BackEndHost.Get<ITradeLotRepository>(scope).AddAsync(new TradeLot { Code = "TL-77" });
        // This lot has a time of day, yet the filter for midnight on the same date matches it. The
        // ProductionDate filter therefore compares dates only.
        await lots.AddAsync(new Lot { Code = "L-100", TradeLotId = tradeLot.Id, ProductionDate = new DateTime(2025, 5, 1, 15, 30, 0) });
        await lots.AddAsync(new Lot { Code = "L-200", ProductionDate = new DateTime(2025, 5, 2) });
        Assert.Equal(["L-100"], (await lots.GetAllAsync(new LotFilter { ProductionDate = new DateTime(2025, 5, 1) })).Select(l => l.Code));
        // CodeSearch "L-" matches both lots. TradeLotCodeSearch "L-7" matches inside "TL-77",
        // which only L-100 is linked to, so only L-100 passes both.
        Assert.Equal(["L-100"], (await lots.GetAllAsync(new LotFilter { TradeLotCodeSearch = "L-7", CodeSearch = "L-" })).Select(l => l.Code));

        var suppliers = BackEndHost.Get<ISupplierRepository>(scope);
        // The link to the raw-egg product type is what makes this supplier count for SuppliesEggs.
        await suppliers.AddAsync(new Supplier { Name = "Egg farm", Active = true, SupplierProductTypes = [new SupplierProductType { ProductTypeId = ProductType.RawEggId }] });
        await suppliers.AddAsync(new Supplier { Name = "Box maker", Active = true });
        Assert.Equal(["Egg farm"], (await suppliers.GetAllAsync(new SupplierFilter { SuppliesEggs = true })).Select(s => s.Name));
        // Box maker has no egg product type and no laying houses, so both false filters keep it.
        Assert.Equal(["Box maker"], (await suppliers.GetAllAsync(new SupplierFilter { SuppliesEggs = false, HasLayingHouses = false })).Select(s => s.Name));

        var units = BackEndHost.Get<IUOMRepository>(scope);
        var box = await units.AddAsync(new UOM { Name = "Caixa", Active = true, UomType = "pack" });
        Assert.Equal(["Caixa"], (await units.GetAllAsync(new UomFilter { Active = true, UomType = "pack" })).Select(u => u.Name));
        // Excluding the new unit's own id removes it from an otherwise unfiltered list.
        Assert.DoesNotContain(await units.GetAllAsync(new UomFilter { ExcludedIds = [box.Id!.Value] }), u => u.Id == box.Id);

        var carriers = BackEndHost.Get<ICarrierRepository>(scope);
        await carriers.AddAsync(new Carrier { Code = "C1", Name = "Zeta transports", Active = true });
        await carriers.AddAsync(new Carrier { Code = "C2", Name = "Alpha transports", Active = false });
        await carriers.AddAsync(new Carrier { Code = "C3", Name = "Beta transports", Active = true });
        // Alpha is inactive and drops out. The rest sort by name, so Beta comes before Zeta even
        // though Zeta was added first.
        Assert.Equal(["Beta transports", "Zeta transports"], (await carriers.GetAllAsync(new CarrierFilter { Active = true })).Select(c => c.Name));
        Assert.Equal(3, (await carriers.GetAllAsync()).Count);
        // The search "TRANSPORTS" matches regardless of case, and the active filter leaves Beta
        // and Zeta in name order. Page 2 of size 1 is then Zeta alone, which shows the arguments
        // are page number first, then page size.
        Assert.Equal(["Zeta transports"], (await carriers.GetPaginatedAsync(2, 1, "TRANSPORTS", new CarrierFilter { Active = true })).Select(c => c.Name));

        var customers = BackEndHost.Get<ICustomerRepository>(scope);
        await customers.AddAsync(new Customer { Code = "K1", Name = "Mercado", VatNumber = "PT501", Active = true });
        await customers.AddAsync(new Customer { Code = "K2", Name = "Hotel", VatNumber = "PT502", Active = false });
        Assert.Equal(["Mercado"], (await customers.GetAllAsync(new CustomerFilter { Active = true })).Select(c => c.Name));
        // "pt50" matches the VAT number "PT502", so the search covers VAT numbers and ignores
        // case. The inactive filter then leaves Hotel.
        Assert.Equal(["Hotel"], (await customers.GetPaginatedAsync(1, 10, "pt50", new CustomerFilter { Active = false })).Select(c => c.Name));
    }

    [Fact]
    public async Task LookupsByBusinessKey_FindTheOneRow_AndThePinClashCheckSkipsTheUserItself()
    {
        await using var scope = host.Scope();
        await BackEndHost.Get<ICarrierRepository>(scope).AddAsync(new Carrier { Code = "CR", VatNumber = "V-CR" });
        Assert.NotNull(await BackEndHost.Get<ICarrierRepository>(scope).FindByCodeAsync("CR"));
        Assert.NotNull(await BackEndHost.Get<ICarrierRepository>(scope).FindByVatNumberAsync("V-CR"));
        await BackEndHost.Get<ICustomerRepository>(scope).AddAsync(new Customer { Code = "CU", VatNumber = "V-CU" });
        Assert.Equal("V-CU", (await BackEndHost.Get<ICustomerRepository>(scope).FindByCodeAsync("CU"))!.VatNumber);
        Assert.Equal("CU", (await BackEndHost.Get<ICustomerRepository>(scope).FindByVatNumberAsync("V-CU"))!.Code);
        await BackEndHost.Get<ICountryRepository>(scope).AddAsync(new Country { Iso2 = "PT", Name = "Portugal" });
        Assert.Equal("Portugal", (await BackEndHost.Get<ICountryRepository>(scope).FindByIso2Async("PT"))!.Name);

        var tradeLot = await BackEndHost.Get<ITradeLotRepository>(scope).AddAsync(new TradeLot { Code = "T-9" });
        await BackEndHost.Get<ILotRepository>(scope).AddAsync(new Lot { Code = "LOT-9", TradeLotId = tradeLot.Id });
        // The include list ["TradeLot"] loads the navigation, which is why TradeLot is not null on
        // the lot that comes back.
        Assert.Equal("T-9", (await BackEndHost.Get<ILotRepository>(scope).FindByCodeAsync("LOT-9", ["TradeLot"]))!.TradeLot!.Code);
        Assert.NotNull(await BackEndHost.Get<ITradeLotRepository>(scope).FindByCodeAsync("T-9"));
        await BackEndHost.Get<ISupplierRepository>(scope).AddAsync(new Supplier { Code = "SUP1" });
        Assert.NotNull(await BackEndHost.Get<ISupplierRepository>(scope).FindByCodeAsync("SUP1"));
        await BackEndHost.Get<ISeriesRepository>(scope).AddAsync(new Series { Code = "2025" });
        Assert.NotNull(await BackEndHost.Get<ISeriesRepository>(scope).FindByCodeAsync("2025"));

        var terminals = BackEndHost.Get<ITerminalRepository>(scope);
        var packType = await BackEndHost.Get<ITerminalTypeRepository>(scope).AddAsync(new TerminalType { Code = "PackRegistration" });
        await terminals.AddAsync(new Terminal { Code = "TRM1", Name = "Line 1", TerminalTypeId = packType.Id });
        // This terminal has no TerminalTypeId, so the lookup by type code below must leave it out.
        await terminals.AddAsync(new Terminal { Code = "TRM2", Name = "Office" });
        Assert.Equal("Line 1", (await terminals.FindByCodeAsync("TRM1"))!.Name);
        Assert.Equal(["TRM1"], (await terminals.GetByTerminalTypeCodeAsync("PackRegistration")).Select(t => t.Code));

        var users = BackEndHost.Get<IUserRepository>(scope);
        var ana = await users.AddAsync(new User { Username = "ana", PinCode = "1234" });
        Assert.Equal(ana.Id, (await users.FindByUsernameAsync("ana"))!.Id);
        // The username lookup is case-sensitive: "ANA" finds nothing.
        Assert.Null(await users.FindByUsernameAsync("ANA"));
        Assert.Equal("ana", (await users.FindByPinCodeAsync("1234"))!.Username);
        // The second argument is a user id to skip. With null, ana's PIN counts as taken. With
        // ana's own id, no other user holds "1234", so there is no clash.
        Assert.True(await users.PinCodeExistsAsync("1234", null));
        Assert.False(await users.PinCodeExistsAsync("1234", ana.Id));
        // "234" is part of ana's PIN, yet the paged search returns nothing, so the search does not
        // look at PIN codes.
        Assert.Empty(await users.GetPaginatedAsync(1, 10, "234"));

        await BackEndHost.Get<IVehicleRepository>(scope).AddAsync(new Vehicle { LicensePlate = "AA-00-BB", Model = "Van" });
        Assert.Equal("Van", (await BackEndHost.Get<IVehicleRepository>(scope).FindByLicensePlateAsync("AA-00-BB"))!.Model);
        // The hash is matched on the whole byte array: [1, 2, 3] finds the row, while its prefix
        // [1, 2] does not.
        await BackEndHost.Get<ISequenceCounterRepository>(scope).AddAsync(new SequenceCounter { ScopeKeyHash = [1, 2, 3] });
        Assert.NotNull(await BackEndHost.Get<ISequenceCounterRepository>(scope).FindByScopeKeyHashAsync([1, 2, 3]));
        Assert.Null(await BackEndHost.Get<ISequenceCounterRepository>(scope).FindByScopeKeyHashAsync([1, 2]));
    }

    [Fact]
    public async Task ChildLists_ReturnTheRowsOfTheirParent_InTheirOrder()
    {
        await using var scope = host.Scope();
        // Fresh ids used as parent keys that no row stands behind. Being new each run, they make
        // each list below hold only the row added here.
        var parent = Guid.NewGuid();
        var other = Guid.NewGuid();
        // Real product and document rows are made for the children that point at them by Id
        // further on. A product needs a StockTrackingTypeId, so a tracking type comes first.
        var tracking = await BackEndHost.Get<IStockTrackingTypeRepository>(scope).AddAsync(new StockTrackingType());
        var product = await BackEndHost.Get<IBaseEntityRepository<Product>>(scope).AddAsync(new Product { StockTrackingTypeId = tracking.Id!.Value });
        var otherProduct = await BackEndHost.Get<IBaseEntityRepository<Product>>(scope).AddAsync(new Product { StockTrackingTypeId = tracking.Id!.Value });
        var document = await BackEndHost.Get<IBaseEntityRepository<Document>>(scope).AddAsync(new Document());

        // AddManyAsync hands back the added entities in the order given, so index 0 is the BOM of
        // product, not of otherProduct.
        var bom = (await BackEndHost.Get<IBOMRepository>(scope).AddManyAsync([new BOM { ProductId = product.Id }, new BOM { ProductId = otherProduct.Id }]))[0];
        // The other product's BOM must not appear in this product's list.
        Assert.Equal(bom.Id, Assert.Single(await BackEndHost.Get<IBOMRepository>(scope).GetByProductIdAsync(product.Id!.Value)).Id);
        await BackEndHost.Get<IBOMLineRepository>(scope).AddAsync(new BOMLine { BOMId = bom.Id });
        Assert.Single(await BackEndHost.Get<IBOMLineRepository>(scope).GetByBOMIdAsync(bom.Id!.Value));
        var line = await BackEndHost.Get<IDocumentLineRepository>(scope).AddAsync(new DocumentLine { DocumentId = document.Id });
        Assert.Single(await BackEndHost.Get<IDocumentLineRepository>(scope).GetByDocumentIdAsync(document.Id!.Value));
        await BackEndHost.Get<IDocumentLineAllocationRepository>(scope).AddAsync(new DocumentLineAllocation { DocumentLineId = line.Id });
        Assert.Single(await BackEndHost.Get<IDocumentLineAllocationRepository>(scope).GetByDocumentLineIdAsync(line.Id!.Value));
        await BackEndHost.Get<ICustomerShippingAddressRepository>(scope).AddAsync(new CustomerAddress { CustomerId = parent });
        Assert.Single(await BackEndHost.Get<ICustomerShippingAddressRepository>(scope).GetByCustomerIdAsync(parent));
        await BackEndHost.Get<IDocumentProductionBatchRepository>(scope).AddAsync(new DocumentProductionBatch { DocumentId = parent });
        Assert.Single(await BackEndHost.Get<IDocumentProductionBatchRepository>(scope).GetByDocumentIdAsync(parent));
        await BackEndHost.Get<IPackagingMaterialAllocationRepository>(scope).AddAsync(new PackagingMaterialAllocation { DocumentId = parent });
        Assert.Single(await BackEndHost.Get<IPackagingMaterialAllocationRepository>(scope).GetByDocumentIdAsync(parent));
        await BackEndHost.Get<IPackSpecLevelRepository>(scope).AddAsync(new PackSpecLevel { PackSpecId = parent });
        Assert.Single(await BackEndHost.Get<IPackSpecLevelRepository>(scope).GetByPackSpecIdAsync(parent));
        await BackEndHost.Get<IPackSpecMaterialRepository>(scope).AddAsync(new PackSpecMaterial { PackSpecLevelId = parent });
        Assert.Single(await BackEndHost.Get<IPackSpecMaterialRepository>(scope).GetByPackSpecLevelIdAsync(parent));
        await BackEndHost.Get<IPackSpecOperationTypeRepository>(scope).AddAsync(new PackSpecOperationType { PackSpecId = parent });
        Assert.Single(await BackEndHost.Get<IPackSpecOperationTypeRepository>(scope).GetByPackSpecIdAsync(parent));

        var links = BackEndHost.Get<IProductSupplierRepository>(scope);
        await links.AddAsync(new ProductSupplier { ProductId = parent, SupplierId = other });
        Assert.Single(await links.GetAllOfProductAsync(parent));
        Assert.Single(await links.GetAllOfSupplierAsync(other));
        // The product id is not mistaken for a supplier id: the supplier-side lookup by it returns
        // nothing.
        Assert.Empty(await links.GetAllOfSupplierAsync(parent));

        await BackEndHost.Get<IProductUomRepository>(scope).AddAsync(new ProductUom { ProductId = product.Id, UOMId = UOM.BaseUnitId });
        // UOM.BaseUnitId names a unit that exists without being added here, and the include
        // ["UOM"] loads it so its name can be read.
        Assert.Equal("Unidade", Assert.Single(await BackEndHost.Get<IProductUomRepository>(scope).GetByProductIdAsync(product.Id!.Value, ["UOM"])).UOM!.Name);

        var supplier = await BackEndHost.Get<ISupplierRepository>(scope).AddAsync(new Supplier());
        await BackEndHost.Get<ISupplierLayingHouseRepository>(scope).AddAsync(new SupplierLayingHouse { SupplierId = supplier.Id });
        Assert.Single(await BackEndHost.Get<ISupplierLayingHouseRepository>(scope).GetBySupplierIdAsync(supplier.Id!.Value));
        await BackEndHost.Get<ISupplierProductTypeRepository>(scope).AddAsync(new SupplierProductType { SupplierId = supplier.Id, ProductTypeId = ProductType.RawEggId });
        // RawEggId is likewise present already, and the include ["ProductType"] brings its code
        // along.
        Assert.Equal("rawegg", Assert.Single(await BackEndHost.Get<ISupplierProductTypeRepository>(scope).GetBySupplierIdAsync(supplier.Id!.Value, ["ProductType"])).ProductType!.Code);

        var terminal = await BackEndHost.Get<ITerminalRepository>(scope).AddAsync(new Terminal { Code = "TP" });
        await BackEndHost.Get<ITerminalPrinterRepository>(scope).AddAsync(new TerminalPrinter { TerminalId = terminal.Id, Name = "Labels" });
        Assert.Equal("Labels", Assert.Single(await BackEndHost.Get<ITerminalPrinterRepository>(scope).GetByTerminalIdAsync(terminal.Id!.Value)).Name);

        // A run's supplies come in Position order, a supply's batches oldest first, unfinished runs newest first.
        var grader = await BackEndHost.Get<IBaseEntityRepository<EggGrader>>(scope).AddAsync(new EggGrader { Name = "Grader 1" });
        var runs = BackEndHost.Get<IProductionRunRepository>(scope);
        var older = await runs.AddAsync(new ProductionRun { EggGraderId = grader.Id, StartedAt = new DateTime(2025, 6, 1) });
        var newer = await runs.AddAsync(new ProductionRun { EggGraderId = grader.Id, StartedAt = new DateTime(2025, 6, 2) });
        // This run has a FinishedAt, so it is left out of the unfinished queries even though it
        // started last.
        await runs.AddAsync(new ProductionRun { EggGraderId = grader.Id, StartedAt = new DateTime(2025, 6, 3), FinishedAt = new DateTime(2025, 6, 3) });
        Assert.Equal([newer.Id, older.Id], (await runs.GetUnfinishedAsync()).Select(r => r.Id));
        // Of the grader's two unfinished runs, the lookup returns the newer.
        Assert.Equal(newer.Id, (await runs.FindUnfinishedByEggGraderIdAsync(grader.Id!.Value, ["EggGrader"]))!.Id);
        // A grader id with no runs gives null.
        Assert.Null(await runs.FindUnfinishedByEggGraderIdAsync(Guid.NewGuid()));

        var supplies = BackEndHost.Get<IProductionRunSupplyRepository>(scope);
        // Supplies are added with Position 2 first, so the expected order cannot come from
        // insertion order.
        var second = await supplies.AddAsync(new ProductionRunSupply { ProductionRunId = older.Id, Position = 2 });
        var first = await supplies.AddAsync(new ProductionRunSupply { ProductionRunId = older.Id, Position = 1 });
        Assert.Equal([first.Id, second.Id], (await supplies.GetByProductionRunIdAsync(older.Id!.Value)).Select(s => s.Id));

        var supplyBatches = BackEndHost.Get<IProductionRunSupplyBatchRepository>(scope);
        // CreatedAt is set by hand, and the later batch is added first, so the order has to come
        // from CreatedAt.
        var late = await supplyBatches.AddAsync(new ProductionRunSupplyBatch { ProductionRunSupplyId = first.Id, CreatedAt = new DateTime(2025, 6, 2) });
        var early = await supplyBatches.AddAsync(new ProductionRunSupplyBatch { ProductionRunSupplyId = first.Id, CreatedAt = new DateTime(2025, 6, 1) });
        Assert.Equal([early.Id, late.Id], (await supplyBatches.GetByProductionRunSupplyIdAsync(first.Id!.Value)).Select(b => b.Id));
    }
}
