/*
 * Migration that renames the single TerminalScreen row with a fixed id. Up renames it from
 * EggTransport to RawEggTransport, Down renames it back, and rows with other ids are untouched.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    public partial class RenameEggTransportTerminalScreen
    {
        private static readonly Guid EggTransportId = new("0a110000-0000-0000-0000-00000000010d");

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.UpdateData("TerminalScreen", ["Id"], ["TEXT"], [EggTransportId], ["Name"], ["TEXT"], ["RawEggTransport"]);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.UpdateData("TerminalScreen", ["Id"], ["TEXT"], [EggTransportId], ["Name"], ["TEXT"], ["EggTransport"]);
        }
    }
}
