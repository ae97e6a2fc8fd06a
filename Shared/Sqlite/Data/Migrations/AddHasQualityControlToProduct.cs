/*
 * Adds an optional quality-control flag to the Product table as an EF Core migration, where Up
 * creates the column and Down removes it so the schema can be rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Shared.Data.DbContexts;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20250509045547_AddHasQualityControlToProduct")]
    public partial class AddHasQualityControlToProduct : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no boolean type, so the bool is stored as INTEGER, and the false default
            // means existing rows read as 0 rather than NULL.
            migrationBuilder.AddColumn<bool>(
                name: "HasQualityControl",
                table: "Product",
                type: "INTEGER",
                nullable: true,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored flag, so running Up again restores only
            // the false default.
            migrationBuilder.DropColumn(
                name: "HasQualityControl",
                table: "Product");
        }
    }
}
