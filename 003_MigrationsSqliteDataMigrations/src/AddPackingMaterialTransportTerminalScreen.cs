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
    }
}
