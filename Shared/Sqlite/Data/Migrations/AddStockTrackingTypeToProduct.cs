using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Shared.Data.DbContexts.AppDbContext))]
    [Migration("20250506105913_AddStockTrackingTypeToProduct")]
    public partial class AddStockTrackingTypeToProduct : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable until UpdateProductsStockTrackingType has filled the existing products.
            migrationBuilder.AddColumn<Guid>(
                name: "StockTrackingTypeId",
                table: "Product",
                type: "TEXT",
                nullable: true);

            // Indexes the new foreign key column, as EF does for each foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Product_StockTrackingTypeId",
                table: "Product",
                column: "StockTrackingTypeId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it refers to the column that is removed next.
            migrationBuilder.DropIndex(
                name: "IX_Product_StockTrackingTypeId",
                table: "Product");

            migrationBuilder.DropColumn(
                name: "StockTrackingTypeId",
                table: "Product");
        }
    }
}
