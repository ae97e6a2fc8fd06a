/*
 * Adds three nullable columns to the SQLite schema: a decimal MaxEggWeight on EggGradingResults,
 * and integer NumLanes and NumTracks on EggGraders. Down drops the same three columns. Because
 * every column is nullable, existing rows just get NULL and need no default.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddNumTracksAndNumLanesToEggGrader : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stored as TEXT; precision 18 and scale 2 allow up to 16 integer digits and 2 decimal
            // places.
            migrationBuilder.AddColumn<decimal>(
                name: "MaxEggWeight",
                table: "EggGradingResults",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "NumLanes",
                table: "EggGraders",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "NumTracks",
                table: "EggGraders",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values written to them since Up ran.
            migrationBuilder.DropColumn(
                name: "MaxEggWeight",
                table: "EggGradingResults");

            migrationBuilder.DropColumn(
                name: "NumLanes",
                table: "EggGraders");

            migrationBuilder.DropColumn(
                name: "NumTracks",
                table: "EggGraders");
        }
    }
}
