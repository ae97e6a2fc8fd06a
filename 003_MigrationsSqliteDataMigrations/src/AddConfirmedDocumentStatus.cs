using System.Text.Json;

using Microsoft.EntityFrameworkCore;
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
    }
}
