#nullable disable

namespace Migrations.Sqlite.Data.Migrations
{
    /// <inheritdoc />
    public partial class UpdateProductsStockTrackingType : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
