using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Shared.Data.DbContexts;

namespace Migrations.Sqlite.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20250401101227_RenameAlowEditToAllowEditInDocumentTypeDocumentStatusMapping")]
    public partial class RenameAlowEditToAllowEditInDocumentTypeDocumentStatusMapping : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // RenameColumn keeps the stored values. Only the column's name changes.
            migrationBuilder.RenameColumn(
                name: "AlowEdit",
                table: "DocumentTypeDocumentStatusMapping",
                newName: "AllowEdit");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restores the old spelling, so the schema matches the model from before this
            // migration.
            migrationBuilder.RenameColumn(
                name: "AllowEdit",
                table: "DocumentTypeDocumentStatusMapping",
                newName: "AlowEdit");
        }
    }
}
