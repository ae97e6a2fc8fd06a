/*
 * Read-only view of a production run supply: each property returns the entity's current value,
 * with no defaults filled in.
 */
using Shared.Data.Entities;
using Shared.Data.Enums;

namespace Shared.Data.Models;

public class ProductionRunSupplyModel(ProductionRunSupply productionRunSupply)
{
    /// <summary>
    /// The entity's own list, so changing it changes the supply.
    /// </summary>
    public List<string> Zones => productionRunSupply.Zones;
    public InfeedTypeCode? InfeedTypeCode => productionRunSupply.InfeedTypeCode;
    public Location? Pavillion => productionRunSupply.Pavillion;
    public Guid? EggProductionSystemId => productionRunSupply.EggProductionSystemId;
    public EggProductionSystem? EggProductionSystem => productionRunSupply.EggProductionSystem;
    public ProductionRunSupplyStatus? ProductionRunSupplyStatus => productionRunSupply.ProductionRunSupplyStatus;
    public Lot? Lot => productionRunSupply.Lot;
}
