using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Shared.Data.DbContexts;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20250506110712_UpdateProductsStockTrackingType")]
    public partial class UpdateProductsStockTrackingType : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// This id is fixed so that Down finds and removes the very row that Up inserted.
        /// </summary>
        private static readonly Guid DefaultStockTrackingTypeId = new("0a110000-0000-0000-0000-00000000010e");

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every product without a stock tracking type gets the default one, so that the column
            // can become non-nullable.
            InitialMigration.InsertRow(migrationBuilder, "StockTrackingType", DefaultStockTrackingTypeId);
            // Upper case is used because the SQLite provider stores Guids as upper-case TEXT, and
            // this string comparison is case-sensitive.
            migrationBuilder.Sql(
                $"UPDATE \"Product\" SET \"StockTrackingTypeId\" = '{DefaultStockTrackingTypeId.ToString().ToUpperInvariant()}' WHERE \"StockTrackingTypeId\" IS NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Products on the default are set back to NULL first, because they still refer to the
            // type row deleted next.
            migrationBuilder.Sql(
                $"UPDATE \"Product\" SET \"StockTrackingTypeId\" = NULL WHERE \"StockTrackingTypeId\" = '{DefaultStockTrackingTypeId.ToString().ToUpperInvariant()}';");
            migrationBuilder.DeleteData("StockTrackingType", "Id", "TEXT", DefaultStockTrackingTypeId);
        }
    }
}
