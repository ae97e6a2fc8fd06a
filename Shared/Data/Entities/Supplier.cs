/*
 * Supplier with a code, VAT number, name, postal address, active flag, the product types it
 * supplies and its laying houses.
 */
namespace Shared.Data.Entities;

public class Supplier : BaseDbEntity
{
    public string? Code { get; set; }
    public string? VatNumber { get; set; }
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    public bool Active { get; set; }
    public List<SupplierProductType>? SupplierProductTypes { get; set; }
    public List<SupplierLayingHouse>? SupplierLayingHouses { get; set; }
}
