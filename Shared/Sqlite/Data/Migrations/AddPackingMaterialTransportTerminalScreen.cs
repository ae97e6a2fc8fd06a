using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Shared.Data.DbContexts;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20250506154412_AddPackingMaterialTransportTerminalScreen")]
    public partial class AddPackingMaterialTransportTerminalScreen : Migration
    {
        /// <summary>
        /// This id is fixed so that Down removes exactly the row that Up inserted and no other
        /// screen.
        /// </summary>
        private static readonly Guid PackingMaterialTransportId = new("0a110000-0000-0000-0000-00000000010f");

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            InitialMigration.InsertRow(migrationBuilder, "TerminalScreen", PackingMaterialTransportId, ("Name", "PackingMaterialTransport"));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQLite stores Guid keys as TEXT, so TEXT is the key type given here.
            migrationBuilder.DeleteData("TerminalScreen", "Id", "TEXT", PackingMaterialTransportId);
        }
    }
}
