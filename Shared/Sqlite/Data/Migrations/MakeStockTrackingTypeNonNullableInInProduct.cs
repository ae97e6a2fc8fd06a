/*
 * Migration that makes Product.StockTrackingTypeId a required column on SQLite, with Down making
 * it nullable again. Up and Down each issue a single AlterColumn. BuildTargetModel gives EF only
 * as much of the model as the Product rebuild needs: Product's columns and keys, plus bare
 * principal tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations;

public partial class MakeStockTrackingTypeNonNullableInInProduct
{
    /// <summary>
    /// SQLite alters a column only by rebuilding its table, and EF rebuilds it from the target
    /// model: this one holds the Product table as it stands after this migration, with the tables
    /// its foreign keys name.
    /// </summary>
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // The principal tables get only an Id key. They are here just so Product's foreign keys
        // have tables to point at in the rebuilt schema.
        foreach (var principal in new[] { "EggProductionSystem", "ProductType", "StockTrackingType", "UOM" })
            modelBuilder.Entity(principal, b => { b.Property<Guid>("Id"); b.HasKey("Id"); b.ToTable(principal); });

        modelBuilder.Entity("Product", b =>
        {
            b.Property<Guid>("Id");
            b.Property<string>("Name");
            b.Property<Guid?>("ProductTypeId");
            b.Property<Guid?>("ActivityStatusId");
            b.Property<Guid?>("EggProductionSystemId");
            b.Property<Guid?>("EggGradeId");
            b.Property<Guid?>("EggDefectId");
            b.Property<Guid?>("UOMId");
            b.Property<Guid?>("DefaultPurchaseUOMId");
            b.Property<Guid?>("DefaultSalesUOMId");
            // The only non-nullable foreign key on Product, matching the column Up makes required;
            // the other keys stay Guid?.
            b.Property<Guid>("StockTrackingTypeId");
            b.Property<DateTime>("UpdatedAt");
            b.Property<bool>("IsDeleted");
            b.HasKey("Id");
            b.HasOne("EggProductionSystem", null).WithMany().HasForeignKey("EggProductionSystemId");
            b.HasOne("ProductType", null).WithMany().HasForeignKey("ProductTypeId");
            // Cascade suits a required key: deleting a stock tracking type removes its products.
            // The other relationships give no delete behaviour.
            b.HasOne("StockTrackingType", null).WithMany().HasForeignKey("StockTrackingTypeId").OnDelete(DeleteBehavior.Cascade);
            b.HasOne("UOM", null).WithMany().HasForeignKey("UOMId");
            // Three keys point at UOM. Since none has a navigation name, each is a separate
            // relationship identified only by its key column.
            b.HasOne("UOM", null).WithMany().HasForeignKey("DefaultPurchaseUOMId");
            b.HasOne("UOM", null).WithMany().HasForeignKey("DefaultSalesUOMId");
            b.ToTable("Product");
        });
    }

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<Guid>(
            name: "StockTrackingTypeId",
            table: "Product",
            type: "TEXT",
            nullable: false,
            defaultValue: Guid.Empty,
            oldClrType: typeof(Guid),
            oldType: "TEXT",
            oldNullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down passes no default, since a nullable column needs none.
        migrationBuilder.AlterColumn<Guid>(
            name: "StockTrackingTypeId",
            table: "Product",
            type: "TEXT",
            nullable: true,
            oldClrType: typeof(Guid),
            oldType: "TEXT");
    }
}
