using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;

using Shared.Data;
using Shared.Data.Extensions;
using Shared.Models.Enums;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    [DbContext(typeof(Shared.Data.DbContexts.AppDbContext))]
    [Migration("20250616151654_AddConfirmedDocumentStatus")]
    /// <inheritdoc />
    public partial class AddConfirmedDocumentStatus : Migration
    {
        /// <summary>
        /// This id is fixed so that Down deletes the very row that Up inserted. The client tests
        /// expect a document set to confirmed to carry this same id.
        /// </summary>
        private static readonly Guid ConfirmedId = new("0a110000-0000-0000-0000-000000000110");

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            InitialMigration.InsertRow(migrationBuilder, "DocumentStatus", ConfirmedId, ("Code", "confirmed"));
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData("DocumentStatus", "Id", "TEXT", ConfirmedId);
        }
    }
}
