/*
 * Maps every entity type by reflection over the context's DbSet properties, so a new DbSet
 * property alone gets a table, the soft-delete filter and, where the type supports it, a
 * concurrency token. Both SaveChanges paths stamp UpdatedAt on added and modified entities before
 * handing off to EF Core, so the timestamps are written in the same save as the rows.
 */
using System.Linq.Expressions;
using Data.Entities.Interfaces;
using Microsoft.EntityFrameworkCore;
using Shared.Data.Entities;

namespace Shared.Data.DbContexts;

/// <summary>
/// The back end's database. Each set's name is its table's name; soft-deleted rows are hidden by a
/// query filter, and UpdatedAt is stamped on every added or modified row when it is saved.
/// </summary>
public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each access calls Set&lt;T&gt;(); the property's name, not the type's, becomes the table
    /// name, so EggGraders maps to a table named EggGraders, and renaming a property renames its
    /// table.
    /// </summary>
    public DbSet<ActivityStatus> ActivityStatus => Set<ActivityStatus>();
    public DbSet<Address> Address => Set<Address>();
    public DbSet<BOM> BOM => Set<BOM>();
    public DbSet<BOMLine> BOMLine => Set<BOMLine>();
    public DbSet<Carrier> Carrier => Set<Carrier>();
    public DbSet<Company> Company => Set<Company>();
    public DbSet<Country> Country => Set<Country>();
    public DbSet<Customer> Customer => Set<Customer>();
    public DbSet<CustomerAddress> CustomerAddress => Set<CustomerAddress>();
    public DbSet<Document> Document => Set<Document>();
    public DbSet<DocumentLine> DocumentLine => Set<DocumentLine>();
    public DbSet<DocumentLineAllocation> DocumentLineAllocation => Set<DocumentLineAllocation>();
    public DbSet<DocumentProductionBatch> DocumentProductionBatch => Set<DocumentProductionBatch>();
    public DbSet<DocumentStatus> DocumentStatus => Set<DocumentStatus>();
    public DbSet<DocumentType> DocumentType => Set<DocumentType>();
    public DbSet<DocumentTypeDocumentStatusMapping> DocumentTypeDocumentStatusMapping => Set<DocumentTypeDocumentStatusMapping>();
    public DbSet<EggDefect> EggDefect => Set<EggDefect>();
    public DbSet<EggGrade> EggGrade => Set<EggGrade>();
    public DbSet<EggGrader> EggGraders => Set<EggGrader>();
    public DbSet<EggGradingResult> EggGradingResults => Set<EggGradingResult>();
    public DbSet<EggProductionSystem> EggProductionSystem => Set<EggProductionSystem>();
    public DbSet<EggSize> EggSize => Set<EggSize>();
    public DbSet<HandlingUnit> HandlingUnit => Set<HandlingUnit>();
    public DbSet<Location> Location => Set<Location>();
    public DbSet<LocationType> LocationType => Set<LocationType>();
    public DbSet<Lot> Lot => Set<Lot>();
    public DbSet<LotType> LotType => Set<LotType>();
    public DbSet<PackSpecLevel> PackSpecLevel => Set<PackSpecLevel>();
    public DbSet<PackSpecMaterial> PackSpecMaterial => Set<PackSpecMaterial>();
    public DbSet<PackSpecOperationType> PackSpecOperationType => Set<PackSpecOperationType>();
    public DbSet<PackagingMaterialAllocation> PackagingMaterialAllocation => Set<PackagingMaterialAllocation>();
    public DbSet<Product> Product => Set<Product>();
    public DbSet<ProductEggSizeMapping> ProductEggSizeMapping => Set<ProductEggSizeMapping>();
    public DbSet<ProductPackaging> ProductPackaging => Set<ProductPackaging>();
    public DbSet<ProductPackagingLine> ProductPackagingLine => Set<ProductPackagingLine>();
    public DbSet<ProductSupplier> ProductSupplier => Set<ProductSupplier>();
    public DbSet<ProductType> ProductType => Set<ProductType>();
    public DbSet<ProductUom> ProductUom => Set<ProductUom>();
    public DbSet<ProductionBatch> ProductionBatch => Set<ProductionBatch>();
    public DbSet<ProductionRun> ProductionRun => Set<ProductionRun>();
    public DbSet<ProductionRunProduct> ProductionRunProduct => Set<ProductionRunProduct>();
    public DbSet<ProductionRunProductBatch> ProductionRunProductBatch => Set<ProductionRunProductBatch>();
    public DbSet<ProductionRunStatus> ProductionRunStatus => Set<ProductionRunStatus>();
    public DbSet<ProductionRunSupply> ProductionRunSupply => Set<ProductionRunSupply>();
    public DbSet<ProductionRunSupplyBatch> ProductionRunSupplyBatch => Set<ProductionRunSupplyBatch>();
    public DbSet<ProductionRunSupplyStatus> ProductionRunSupplyStatus => Set<ProductionRunSupplyStatus>();
    public DbSet<ProductionState> ProductionState => Set<ProductionState>();
    public DbSet<SequenceCounter> SequenceCounter => Set<SequenceCounter>();
    public DbSet<Series> Series => Set<Series>();
    public DbSet<StockLevel> StockLevel => Set<StockLevel>();
    public DbSet<StockTrackingType> StockTrackingType => Set<StockTrackingType>();
    public DbSet<Supplier> Supplier => Set<Supplier>();
    public DbSet<SupplierLayingHouse> SupplierLayingHouse => Set<SupplierLayingHouse>();
    public DbSet<SupplierProductType> SupplierProductType => Set<SupplierProductType>();
    public DbSet<Terminal> Terminal => Set<Terminal>();
    public DbSet<TerminalPrinter> TerminalPrinter => Set<TerminalPrinter>();
    public DbSet<TerminalScreen> TerminalScreen => Set<TerminalScreen>();
    public DbSet<TerminalState> TerminalState => Set<TerminalState>();
    public DbSet<TerminalTemplate> TerminalTemplate => Set<TerminalTemplate>();
    public DbSet<TerminalTemplateScreen> TerminalTemplateScreen => Set<TerminalTemplateScreen>();
    public DbSet<TerminalType> TerminalType => Set<TerminalType>();
    public DbSet<TradeLot> TradeLot => Set<TradeLot>();
    public DbSet<UOM> UOM => Set<UOM>();
    public DbSet<UOMCategory> UOMCategory => Set<UOMCategory>();
    public DbSet<User> User => Set<User>();
    public DbSet<Vehicle> Vehicle => Set<Vehicle>();
    public DbSet<VersionInfo> VersionInfo => Set<VersionInfo>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // GetProperties returns public properties only, and filtering to DbSet<> keeps the
        // context's own members, such as Database and ChangeTracker, out of the model.
        foreach (var property in typeof(AppDbContext).GetProperties()
                     .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            // The set's generic argument is the entity's CLR type, for example Lot for the Lot
            // property.
            var clrType = property.PropertyType.GetGenericArguments()[0];
            var entity = modelBuilder.Entity(clrType).ToTable(property.Name);

            // The filter e => !e.IsDeleted is built as an expression tree because the entity type
            // is only known at run time; each mapped type needs a bool IsDeleted property, or
            // Expression.Property throws while the model is built.
            var e = Expression.Parameter(clrType, "e");
            // Queries that must see soft-deleted rows have to bypass this filter, for example with
            // IgnoreQueryFilters.
            entity.HasQueryFilter(Expression.Lambda(
                Expression.Not(Expression.Property(e, nameof(BaseDbEntity.IsDeleted))), e));

            // A concurrency token's original value goes into the WHERE clause of updates and
            // deletes, so if another save has changed the row since it was read, SaveChanges
            // throws DbUpdateConcurrencyException.
            if (typeof(IHasConcurrencyVersion).IsAssignableFrom(clrType))
                entity.Property(nameof(IHasConcurrencyVersion.ConcurrencyVersion)).IsConcurrencyToken();
        }
    }

    /// <summary>
    /// EF Core's other SaveChangesAsync overloads call this one, so every asynchronous save is
    /// stamped.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        StampUpdatedAt();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// SaveChanges() calls this overload with true, so synchronous saves are stamped too.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        StampUpdatedAt();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    private void StampUpdatedAt()
    {
        // One timestamp serves the whole save, so every row written together gets the same
        // UpdatedAt, in UTC.
        var now = DateTime.UtcNow;
        // Entries detects changes first when automatic detection is on, so entities edited since
        // the last detection are seen as Modified; only entities deriving from BaseDbEntity are
        // visited.
        foreach (var entry in ChangeTracker.Entries<BaseDbEntity>())
        {
            // Deleted entries are skipped; a soft delete that is saved as a modification does move
            // UpdatedAt.
            if (entry.State is EntityState.Added or EntityState.Modified)
                entry.Entity.UpdatedAt = now;
        }
    }
}
