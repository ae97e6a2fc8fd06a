/*
 * Saves production runs together with their child records, and books each pack scanned on an egg
 * grader into the production batch's document. SaveAsync validates the run. _saveAsync then turns
 * navigation properties into Ids and, in one transaction, saves the run and syncs its batches, its
 * products with their product batches, and its supplies with their supply batches. Any stored
 * child that is missing from the incoming lists is deleted. The increment and confirmation methods
 * all wait on one static semaphore, open a transaction, load the run with
 * ProductionRunUtil.Includes, change flags or counters, and commit. The pack increment builds or
 * extends document lines and allocations for the finished product, raw eggs, BOM materials and
 * packaging materials in memory, then saves the document at the end; supply confirmation books
 * dirty eggs as a byproduct in the same way.
 */
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Services;
using Shared.Common.Validators;
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Exceptions;
using Shared.Data.Filters;
using Shared.Data.Models;

using Shared.DB.Interfaces;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;
using Shared.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.DB.Services
{
    /// <summary>
    /// The base class receives the run repository and the event store. The _dbContext,
    /// _entityEventStore and FindByIdAsync members used below come from that base, since this class
    /// does not declare them.
    /// </summary>
    public class DBProductionRunService : DBBaseEntityService<ProductionRun>, IProductionRunService
    {

        /// <summary>
        /// Loads the production batch document by Id and saves it once its lines and allocations
        /// have changed.
        /// </summary>
        private readonly IDocumentService _documentService;
        /// <summary>
        /// Used only to load the fixed production location, which becomes the destination or origin
        /// of allocations.
        /// </summary>
        private readonly ILocationService _locationService;
        /// <summary>
        /// Finds and saves finished-product and industry lots, and reloads a lot with its product
        /// egg-size mappings after a scan.
        /// </summary>
        private readonly ILotService _lotService;

        /// <summary>
        /// Supplies the lot types needed for hatchery, finished-product and industry lots.
        /// </summary>
        private readonly ILotTypeService _lotTypeService;
        /// <summary>
        /// Looks up the raw-egg products used for accumulator supplies and the dirty-egg product
        /// used on supply confirmation.
        /// </summary>
        private readonly IProductService _productService;

        /// <summary>
        /// The child repositories below read stored rows by parent Id for the sync methods, and
        /// add, update or delete one row per call.
        /// </summary>
        private readonly IProductionBatchRepository _productionBatchRepository;
        /// <summary>
        /// This is a concrete service rather than an interface. It supplies the stock sources,
        /// whose first line's StockLevel carries the lot and handling unit, for every scanned pack.
        /// </summary>
        private readonly ProductionReplenishmentService _productionReplenishmentService;
        private readonly IProductionRunRepository _productionRunRepository;
        private readonly IProductionRunProductRepository _productionRunProductRepository;
        private readonly IProductionRunProductBatchRepository _productionRunProductBatchRepository;
        private readonly IProductionRunSupplyRepository _productionRunSupplyRepository;
        private readonly IProductionRunSupplyBatchRepository _productionRunSupplyBatchRepository;
        /// <summary>
        /// Finds a trade lot by code, or saves a new one, when a finished or industry lot has to be
        /// created.
        /// </summary>
        private readonly ITradeLotService _tradeLotService;
        /// <summary>
        /// Used to load the base unit UOM, which raw-egg allocations use with a factor of 1.
        /// </summary>
        private readonly IUOMService _uomService;

        /// <summary>
        /// The validator is created with the service rather than injected. SaveAsync runs it before
        /// anything is written.
        /// </summary>
        private readonly ProductionRunValidator _productionRunValidator = new ProductionRunValidator();

        /// <summary>
        /// The run repository is passed to the base class and also kept in _productionRunRepository
        /// for the run-specific queries used here.
        /// </summary>
        public DBProductionRunService(
            AppDbContext dbContext,
            IDocumentService documentService,
            ILocationService locationService,
            ILotService lotService,
            ILotTypeService lotTypeService,
            IProductService productService,
            IProductionBatchRepository productionBatchRepository,
            ProductionReplenishmentService productionReplenishmentService,
            IProductionRunRepository productionRunRepository,
            IProductionRunProductRepository productionRunProductRepository,
            IProductionRunProductBatchRepository productionRunProductBatchRepository,
            IProductionRunSupplyRepository productionRunSupplyRepository,
            IProductionRunSupplyBatchRepository productionRunSupplyBatchRepository,
            ITradeLotService tradeLotService,
            IUOMService uomService,
            IEntityEventStore entityEventStore)
            : base(dbContext, productionRunRepository, entityEventStore)
        {
            _documentService = documentService;
            _locationService = locationService;
            _lotService = lotService;

            _lotTypeService = lotTypeService;
            _productService = productService;

            _productionBatchRepository = productionBatchRepository;
            _productionReplenishmentService = productionReplenishmentService;
            _productionRunRepository = productionRunRepository;
            _productionRunProductRepository = productionRunProductRepository;
            _productionRunProductBatchRepository = productionRunProductBatchRepository;
            _productionRunSupplyRepository = productionRunSupplyRepository;
            _productionRunSupplyBatchRepository = productionRunSupplyBatchRepository;
            _tradeLotService = tradeLotService;
            _uomService = uomService;
        }

        /// <summary>
        /// Passes the result straight from the repository, so it can be null.
        /// GetUnfinishedProductionRunAsync turns a null result into ProductionRunNotFoundException.
        /// </summary>
        public async Task<ProductionRun> FindUnfinishedByEggGraderIdAsync(Guid eggGraderId, string[]? includes = null)
        {
            return await _productionRunRepository.FindUnfinishedByEggGraderIdAsync(eggGraderId, includes);
        }

        /// <summary>
        /// Forwards to the repository. includes names the navigation paths to load with each run.
        /// </summary>
        public async Task<List<ProductionRun>> GetUnfinishedAsync(string[]? includes = null)
        {
            return await _productionRunRepository.GetUnfinishedAsync(includes);
        }

        #region Save

        /// <summary>
        /// A validation failure throws a plain Exception that carries the validator's reason,
        /// before any entity is touched. The created or updated event is raised only after
        /// _saveAsync has returned, which means after its commit. A save that fails therefore
        /// raises no event.
        /// </summary>
        public override async Task<ProductionRun> SaveAsync(ProductionRun productionRun)
        {
            ValidationResult result = _productionRunValidator.Validate(productionRun);
            if (!result.IsValid)
            {
                throw new Exception($"Ciclo produção inválido: {result.Reason}");
            }

            // isNew is read before saving, because saving assigns the Id and would otherwise
            // always report an update.
            bool isNew = !productionRun.Id.HasValue;

            // After this call the caller's run instance has its navigation properties and child
            // collections set to null, because _saveAsync changes the object it receives.
            ProductionRun savedProductionRun = await _saveAsync(productionRun);

            // The event carries the entity returned by the repository, not the instance the caller
            // passed in.
            if (isNew)
            {
                await _entityEventStore.Raise(new EntityCreatedEvent<ProductionRun>(savedProductionRun));
            }
            else
            {
                await _entityEventStore.Raise(new EntityUpdatedEvent<ProductionRun>(savedProductionRun));
            }
            return savedProductionRun;
        }

        /// <summary>
        /// The flattening steps below copy each navigation property's Id into its foreign key and
        /// then clear the property. They run before the transaction opens, so the caller's object
        /// stays changed even if the save later fails.
        /// </summary>
        private async Task<ProductionRun> _saveAsync(ProductionRun productionRun)
        {
            // Ensure Navigation Props not saved, only Id
            if (productionRun.OriginLocation != null)
            {
                productionRun.OriginLocationId = productionRun.OriginLocation.Id;
                productionRun.OriginLocation = null;
            }

            if (productionRun.DestinationLocation != null)
            {
                productionRun.DestinationLocationId = productionRun.DestinationLocation.Id;
                productionRun.DestinationLocation = null;
            }

            if (productionRun.EggGrader != null)
            {
                productionRun.EggGraderId = productionRun.EggGrader.Id;
                productionRun.EggGrader = null;
            }

            // Only ProductionRunStatusId is kept. A status object set on the run without an Id
            // would leave the foreign key null.
            if (productionRun.ProductionRunStatus != null)
            {
                productionRun.ProductionRunStatusId = productionRun.ProductionRunStatus.Id;
                productionRun.ProductionRunStatus = null;
            }

            if (productionRun.PackingCenterLocation != null)
            {
                productionRun.PackingCenterLocationId = productionRun.PackingCenterLocation.Id;
                productionRun.PackingCenterLocation = null;
            }

            // Everything from the run's add or update to the last child sync shares this
            // transaction. The catch rolls back any failure and rethrows it to SaveAsync, which
            // then raises no event.
            using (var transaction = await _dbContext.Database.BeginTransactionAsync())
            {
                try
                {
                    // Remove  Child Entities from ProductionRun, to be saved afterwards
                    List<ProductionBatch> productionBatches = productionRun.ProductionBatches ?? [];
                    // Each child list is copied to a local and cleared on the run, so the run's
                    // own add or update does not carry the children. A null list becomes an empty
                    // one, which the sync then treats as having no children.
                    productionRun.ProductionBatches = null;

                    List<ProductionRunProduct> productionRunProducts = productionRun.ProductionRunProducts ?? [];
                    productionRun.ProductionRunProducts = null;

                    List<ProductionRunSupply> productionRunSupplies = productionRun.ProductionRunSupplies ?? [];
                    productionRun.ProductionRunSupplies = null;

                    // A run without an Id is added; otherwise it is updated. The returned entity
                    // replaces the local, and the sync methods read its Id.Value, so the
                    // repository must return the run with its Id set.
                    if (productionRun.Id == null)
                    {
                        productionRun = await _productionRunRepository.AddAsync(productionRun);
                    }
                    else
                    {
                        productionRun = await _productionRunRepository.UpdateAsync(productionRun);
                    }

                    // Sync Child Entities
                    await SyncProductionBatches(productionRun, productionBatches);
                    // Production batches are synced before products and supplies. Their nested
                    // product batches and supply batches point at production batches through
                    // ProductionBatchId.
                    await SyncProductionRunProducts(productionRun, productionRunProducts);
                    await SyncProductionRunSupplies(productionRun, productionRunSupplies);

                    // The commit comes only after all three syncs have finished, so the run and
                    // every child change are stored together or not at all.
                    await transaction.CommitAsync();

                    return productionRun;
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Compares the incoming batches with the stored ones by Id. Example: stored rows A, B and
        /// C, incoming B with its Id plus a new X without one: A and C are deleted, X is added and
        /// B is updated.
        /// </summary>
        private async Task SyncProductionBatches(ProductionRun productionRun, List<ProductionBatch> productionBatches)
        {

            // Id.Value throws InvalidOperationException if the run has no Id. _saveAsync calls
            // this only after the run has been added or updated.
            List<ProductionBatch> currentProductionBatches = await _productionBatchRepository.GetByProductionRunIdAsync(productionRun.Id.Value);

            List<ProductionBatch> recordsToAdd =
                [.. productionBatches.Where(record => !record.Id.HasValue)];

            // An incoming batch whose Id matches no stored row still goes to update, not to add,
            // because the split looks only at whether an Id is present.
            List<ProductionBatch> recordsToUpdate =
                [.. productionBatches.Where(record => record.Id.HasValue)];

            // Stored rows whose Id is absent from the incoming list are deleted. An empty or null
            // incoming list deletes every child of the run.
            var recordsToRemove = currentProductionBatches
                .ExceptBy(recordsToUpdate.Select(record => record.Id), record => record.Id)
                .ToList();

            // Remove
            foreach (var recordToRemove in recordsToRemove)
            {
                // Deletions run first, before any add or update in this list.
                await _productionBatchRepository.DeleteAsync(recordToRemove);
            }

            // Add
            foreach (var recordToAdd in recordsToAdd)
            {
                // Every added or updated batch is pointed at this run, so a batch that carried
                // another run's Id is reassigned here.
                recordToAdd.ProductionRunId = productionRun.Id;
                await SaveProductionBatchAsync(recordToAdd);
            }

            // Update
            foreach (var recordToUpdate in recordsToUpdate)
            {
                recordToUpdate.ProductionRunId = productionRun.Id;
                await SaveProductionBatchAsync(recordToUpdate);
            }
        }

        /// <summary>
        /// Public, so it can also be called on its own. It opens no transaction, raises no event
        /// and touches no nested rows; it writes just this one batch.
        /// </summary>
        public async Task SaveProductionBatchAsync(ProductionBatch productionBatch)
        {
            // The back reference is cleared so saving a batch does not resave the run graph.
            productionBatch.ProductionRun = null;
            if (productionBatch.Series != null)
            {
                productionBatch.SeriesId = productionBatch.Series.Id;
                productionBatch.Series = null;
            }

            if (productionBatch.PackingCenterLocation != null)
            {
                productionBatch.PackingCenterLocationId = productionBatch.PackingCenterLocation.Id;
                productionBatch.PackingCenterLocation = null;
            }

            if (productionBatch.EggProductionSystem != null)
            {
                productionBatch.EggProductionSystemId = productionBatch.EggProductionSystem.Id;
                productionBatch.EggProductionSystem = null;
            }

            if (productionBatch.ProductionBatchDocument != null)
            {
                productionBatch.ProductionBatchDocumentId = productionBatch.ProductionBatchDocument.Id;
                productionBatch.ProductionBatchDocument = null;
            }

            // Whether to add or update depends only on whether Id is null, the same as for every
            // other entity saved in this class.
            if (productionBatch.Id == null)
            {
                await _productionBatchRepository.AddAsync(productionBatch);
            }
            else
            {
                await _productionBatchRepository.UpdateAsync(productionBatch);
            }

        }

        /// <summary>
        /// Follows the same remove, add and update order as SyncProductionBatches. In addition,
        /// every saved product syncs its own nested product batches through
        /// SaveProductionRunProductAsync.
        /// </summary>
        private async Task SyncProductionRunProducts(ProductionRun productionRun, List<ProductionRunProduct> productionRunProducts)
        {

            List<ProductionRunProduct> currentProductionRunProducts = await _productionRunProductRepository.GetByProductionRunIdAsync(productionRun.Id.Value);

            List<ProductionRunProduct> recordsToAdd =
                [.. productionRunProducts.Where(record => !record.Id.HasValue)];

            List<ProductionRunProduct> recordsToUpdate =
                [.. productionRunProducts.Where(record => record.Id.HasValue)];

            var recordsToRemove = currentProductionRunProducts
                .ExceptBy(recordsToUpdate.Select(record => record.Id), record => record.Id)
                .ToList();

            // Remove
            foreach (var recordToRemove in recordsToRemove)
            {
                // A deleted product only gets DeleteAsync. Its nested product batches are not
                // synced here.
                await _productionRunProductRepository.DeleteAsync(recordToRemove);
            }

            // Add
            foreach (var recordToAdd in recordsToAdd)
            {
                recordToAdd.ProductionRunId = productionRun.Id;
                await SaveProductionRunProductAsync(recordToAdd);
            }

            // Update
            foreach (var recordToUpdate in recordsToUpdate)
            {
                recordToUpdate.ProductionRunId = productionRun.Id;
                await SaveProductionRunProductAsync(recordToUpdate);
            }
        }

        /// <summary>
        /// Copies the Ids of its document, product, BOM, packaging and production state into their
        /// foreign keys and clears those navigation properties before the write.
        /// </summary>
        public async Task SaveProductionRunProductAsync(ProductionRunProduct productionRunProduct)
        {
            if (productionRunProduct.ProductionOrderDocument != null)
            {
                productionRunProduct.ProductionOrderDocumentId = productionRunProduct.ProductionOrderDocument.Id;
                productionRunProduct.ProductionOrderDocument = null;
            }

            if (productionRunProduct.Product != null)
            {
                productionRunProduct.ProductId = productionRunProduct.Product.Id;
                productionRunProduct.Product = null;
            }

            if (productionRunProduct.BOM != null)
            {
                productionRunProduct.BOMId = productionRunProduct.BOM.Id;
                productionRunProduct.BOM = null;
            }

            if (productionRunProduct.ProductPackaging != null)
            {
                productionRunProduct.ProductPackagingId = productionRunProduct.ProductPackaging.Id;
                productionRunProduct.ProductPackaging = null;
            }

            if (productionRunProduct.ProductionState != null)
            {
                productionRunProduct.ProductionStateId = productionRunProduct.ProductionState.Id;
                productionRunProduct.ProductionState = null;
            }

            // Nested batches are detached, then synced after the product save gives it an Id.
            List<ProductionRunProductBatch> productionRunProductBatches = productionRunProduct.ProductionRunProductBatches ?? [];
            productionRunProduct.ProductionRunProductBatches = null;

            if (productionRunProduct.Id == null)
            {
                // The value returned by the repository is discarded. The nested sync below reads
                // Id from this same instance, so AddAsync must set Id on the object it is given.
                await _productionRunProductRepository.AddAsync(productionRunProduct);
            }
            else
            {
                await _productionRunProductRepository.UpdateAsync(productionRunProduct);
            }

            // Example: a product saved with two new nested batches and no stored ones adds both,
            // each with ProductionRunProductId set to this product's Id.
            await SyncProductionRunProductBatchesAsync(productionRunProduct, productionRunProductBatches);
        }

        /// <summary>
        /// Stored rows are read by the product's Id, so this must run after the product itself has
        /// been added or updated.
        /// </summary>
        private async Task SyncProductionRunProductBatchesAsync(ProductionRunProduct productionRunProduct, List<ProductionRunProductBatch> productionRunProductBatches)
        {

            List<ProductionRunProductBatch> currentProductionRunProductBatches = await _productionRunProductBatchRepository.GetByProductionRunProductIdAsync(productionRunProduct.Id.Value);

            List<ProductionRunProductBatch> recordsToAdd =
                [.. productionRunProductBatches.Where(record => !record.Id.HasValue)];

            List<ProductionRunProductBatch> recordsToUpdate =
                [.. productionRunProductBatches.Where(record => record.Id.HasValue)];

            var recordsToRemove = currentProductionRunProductBatches
                .ExceptBy(recordsToUpdate.Select(record => record.Id), record => record.Id)
                .ToList();

            // Remove
            foreach (var recordToRemove in recordsToRemove)
            {
                // A stored product batch whose Id is absent from the incoming list is deleted,
                // even if the incoming list is empty.
                await _productionRunProductBatchRepository.DeleteAsync(recordToRemove);
            }

            // Add
            foreach (var recordToAdd in recordsToAdd)
            {
                // Every nested batch is pointed at this product before it is saved.
                recordToAdd.ProductionRunProductId = productionRunProduct.Id;
                await SaveProductionRunProductBatchAsync(recordToAdd);
            }

            // Update
            foreach (var recordToUpdate in recordsToUpdate)
            {
                recordToUpdate.ProductionRunProductId = productionRunProduct.Id;
                await SaveProductionRunProductBatchAsync(recordToUpdate);
            }
        }

        /// <summary>
        /// The back reference to the product is cleared and the production batch is reduced to its
        /// Id, so only this row is written.
        /// </summary>
        public async Task SaveProductionRunProductBatchAsync(ProductionRunProductBatch productionRunProductBatch)
        {
            productionRunProductBatch.ProductionRunProduct = null;
            if (productionRunProductBatch.ProductionBatch != null)
            {
                productionRunProductBatch.ProductionBatchId = productionRunProductBatch.ProductionBatch.Id;
                productionRunProductBatch.ProductionBatch = null;
            }

            if (productionRunProductBatch.Id == null)
            {
                await _productionRunProductBatchRepository.AddAsync(productionRunProductBatch);
            }
            else
            {
                await _productionRunProductBatchRepository.UpdateAsync(productionRunProductBatch);
            }

        }

        /// <summary>
        /// Same remove, add and update pattern as the product sync. Supply rows are read by run Id,
        /// and each saved supply then syncs its own supply batches.
        /// </summary>
        private async Task SyncProductionRunSupplies(ProductionRun productionRun, List<ProductionRunSupply> productionRunSupplies)
        {

            List<ProductionRunSupply> currentProductionRunSupplies = await _productionRunSupplyRepository.GetByProductionRunIdAsync(productionRun.Id.Value);

            List<ProductionRunSupply> recordsToAdd =
                [.. productionRunSupplies.Where(record => !record.Id.HasValue)];

            List<ProductionRunSupply> recordsToUpdate =
                [.. productionRunSupplies.Where(record => record.Id.HasValue)];

            var recordsToRemove = currentProductionRunSupplies
                .ExceptBy(recordsToUpdate.Select(record => record.Id), record => record.Id)
                .ToList();

            // Remove
            foreach (var recordToRemove in recordsToRemove)
            {
                // Removing a supply deletes only that row. Its stored supply batches are not
                // synced here.
                await _productionRunSupplyRepository.DeleteAsync(recordToRemove);
            }

            // Add
            foreach (var recordToAdd in recordsToAdd)
            {
                // The run's Id is set on each supply before it is saved, so new supplies are
                // linked to this run.
                recordToAdd.ProductionRunId = productionRun.Id;
                await SaveProductionRunSupplyAsync(recordToAdd);
            }

            // Update
            foreach (var recordToUpdate in recordsToUpdate)
            {
                recordToUpdate.ProductionRunId = productionRun.Id;
                await SaveProductionRunSupplyAsync(recordToUpdate);
            }
        }

        /// <summary>
        /// Copies the Ids of the production system, pavillion, supplier, lot and status into their
        /// foreign keys and clears those navigation properties.
        /// </summary>
        public async Task SaveProductionRunSupplyAsync(ProductionRunSupply productionRunSupply)
        {

            if (productionRunSupply.EggProductionSystem != null)
            {
                productionRunSupply.EggProductionSystemId = productionRunSupply.EggProductionSystem.Id;
                productionRunSupply.EggProductionSystem = null;
            }

            if (productionRunSupply.Pavillion != null)
            {
                productionRunSupply.PavillionId = productionRunSupply.Pavillion.Id;
                productionRunSupply.Pavillion = null;
            }

            if (productionRunSupply.Supplier != null)
            {
                productionRunSupply.SupplierId = productionRunSupply.Supplier.Id;
                productionRunSupply.Supplier = null;
            }

            if (productionRunSupply.Lot != null)
            {
                productionRunSupply.LotId = productionRunSupply.Lot.Id;
                productionRunSupply.Lot = null;
            }

            if (productionRunSupply.ProductionRunSupplyStatus != null)
            {
                productionRunSupply.ProductionRunSupplyStatusId = productionRunSupply.ProductionRunSupplyStatus.Id;
                productionRunSupply.ProductionRunSupplyStatus = null;
            }

            // Nested batches are detached, then synced after the supply save gives it an Id.
            List<ProductionRunSupplyBatch> productionRunSupplyBatches = productionRunSupply.ProductionRunSupplyBatches ?? [];
            productionRunSupply.ProductionRunSupplyBatches = null;

            if (productionRunSupply.Id == null)
            {
                // As with products, the return value is not kept. The nested sync reads Id from
                // this instance.
                await _productionRunSupplyRepository.AddAsync(productionRunSupply);
            }
            else
            {
                await _productionRunSupplyRepository.UpdateAsync(productionRunSupply);
            }

            // Runs after the supply has an Id, because the nested sync reads stored batches by
            // ProductionRunSupplyId.
            await SyncProductionRunSupplyBatchesAsync(productionRunSupply, productionRunSupplyBatches);
        }

        /// <summary>
        /// Stored supply batches missing from the incoming list are deleted, and the rest are added
        /// or updated under this supply.
        /// </summary>
        private async Task SyncProductionRunSupplyBatchesAsync(ProductionRunSupply productionRunSupply, List<ProductionRunSupplyBatch> productionRunSupplyBatches)
        {

            List<ProductionRunSupplyBatch> currentProductionRunSupplyBatches = await _productionRunSupplyBatchRepository.GetByProductionRunSupplyIdAsync(productionRunSupply.Id.Value);

            List<ProductionRunSupplyBatch> recordsToAdd =
                [.. productionRunSupplyBatches.Where(record => !record.Id.HasValue)];

            List<ProductionRunSupplyBatch> recordsToUpdate =
                [.. productionRunSupplyBatches.Where(record => record.Id.HasValue)];

            var recordsToRemove = currentProductionRunSupplyBatches
                .ExceptBy(recordsToUpdate.Select(record => record.Id), record => record.Id)
                .ToList();

            // Remove
            foreach (var recordToRemove in recordsToRemove)
            {
                // Deleting happens before adding, following the same order as the other sync
                // methods.
                await _productionRunSupplyBatchRepository.DeleteAsync(recordToRemove);
            }

            // Add
            foreach (var recordToAdd in recordsToAdd)
            {
                // Each supply batch is linked to this supply's Id before its own save.
                recordToAdd.ProductionRunSupplyId = productionRunSupply.Id;
                await SaveProductionRunSupplyBatchAsync(recordToAdd);
            }

            // Update
            foreach (var recordToUpdate in recordsToUpdate)
            {
                recordToUpdate.ProductionRunSupplyId = productionRunSupply.Id;
                await SaveProductionRunSupplyBatchAsync(recordToUpdate);
            }
        }

        /// <summary>
        /// Clears the back reference to the supply and reduces the production batch to its Id
        /// before adding or updating.
        /// </summary>
        public async Task SaveProductionRunSupplyBatchAsync(ProductionRunSupplyBatch productionRunSupplyBatch)
        {
            productionRunSupplyBatch.ProductionRunSupply = null;
            if (productionRunSupplyBatch.ProductionBatch != null)
            {
                productionRunSupplyBatch.ProductionBatchId = productionRunSupplyBatch.ProductionBatch.Id;
                productionRunSupplyBatch.ProductionBatch = null;
            }

            if (productionRunSupplyBatch.Id == null)
            {
                await _productionRunSupplyBatchRepository.AddAsync(productionRunSupplyBatch);
            }
            else
            {
                await _productionRunSupplyBatchRepository.UpdateAsync(productionRunSupplyBatch);
            }
        }

        #endregion

        #region Increment

        /// <summary>
        /// This is static, so one gate serves every instance of the service. All increment and
        /// confirmation calls run one at a time across the process. That keeps the read, add and
        /// save steps on counters and document lines from interleaving. It does not cover other
        /// processes.
        /// </summary>
        private static readonly SemaphoreSlim _incrementGate = new(1, 1);

        /// <summary>
        /// Sets IsAwaitingConfirmation to either value. The batch is looked up only among this
        /// run's ProductionBatches, so a batch Id from another run is reported as not found.
        /// </summary>
        public async Task<ProductionRun> SetBatchAwaitingConfirmationAsync(Guid productionRunId, Guid productionBatchId, bool value)
        {
            // Release happens in finally, so a throw inside the transaction still frees the gate.
            // Without this, every later increment would block forever.
            await _incrementGate.WaitAsync();

            try
            {
                using (var transaction = await _dbContext.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // The run is loaded inside the transaction with
                        // ProductionRunUtil.Includes. A missing run or a missing batch both throw
                        // ProductionRunNotFoundException, and the catch rolls back.
                        ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes);
                        if (productionRun == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionRun not found.");
                        }

                        ProductionBatch productionBatch = productionRun.ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId);
                        if (productionBatch == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionBatch not found.");
                        }
                        productionBatch.IsAwaitingConfirmation = value;
                        // Only the batch row is written. The returned run is the instance loaded
                        // above, and it already shows the new flag because the batch object inside
                        // it was changed.
                        await _productionBatchRepository.UpdateAsync(productionBatch);

                        await transaction.CommitAsync();

                        return productionRun;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            finally
            {
                _incrementGate.Release();
            }
        }

        /// <summary>
        /// Marks the batch's finished products as confirmed. This method only ever sets the flag to
        /// true, so calling it again leaves the batch unchanged.
        /// </summary>
        public async Task<ProductionRun> ConfirmBatchFinishedProductsAsync(Guid productionRunId, Guid productionBatchId)
        {
            await _incrementGate.WaitAsync();

            try
            {
                using (var transaction = await _dbContext.Database.BeginTransactionAsync())
                {
                    try
                    {
                        ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes);
                        if (productionRun == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionRun not found.");
                        }

                        ProductionBatch productionBatch = productionRun.ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId);
                        if (productionBatch == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionBatch not found.");
                        }
                        // The batch is found through the loaded run, so it must belong to
                        // productionRunId.
                        productionBatch.FinishedGoodsConfirmed = true;
                        await _productionBatchRepository.UpdateAsync(productionBatch);

                        await transaction.CommitAsync();

                        return productionRun;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            finally
            {
                _incrementGate.Release();
            }
        }

        /// <summary>
        /// Marks the batch's byproducts as confirmed, following the same lookup, gate and
        /// transaction steps as ConfirmBatchFinishedProductsAsync.
        /// </summary>
        public async Task<ProductionRun> ConfirmBatchByproductsAsync(Guid productionRunId, Guid productionBatchId)
        {
            await _incrementGate.WaitAsync();

            try
            {
                using (var transaction = await _dbContext.Database.BeginTransactionAsync())
                {
                    try
                    {
                        ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes);
                        if (productionRun == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionRun not found.");
                        }

                        ProductionBatch productionBatch = productionRun.ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId);
                        if (productionBatch == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionBatch not found.");
                        }
                        // The flag only moves to true here. Nothing in this method reads it.
                        productionBatch.ByproductsConfirmed = true;
                        await _productionBatchRepository.UpdateAsync(productionBatch);

                        await transaction.CommitAsync();

                        return productionRun;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            finally
            {
                _incrementGate.Release();
            }
        }

        /// <summary>
        /// Confirms a supply batch, stores its cracked and dirty counts, and books the dirty eggs
        /// as a byproduct on the batch document. The supply batch update and the document save
        /// share one transaction, so either both are stored or neither is.
        /// </summary>
        public async Task<ProductionRun> ConfirmSupplyBatchAsync(Guid productionRunId, Guid productionBatchId, Guid productionRunSupplyBatchId, decimal crackedQuantity, decimal dirtyQuantity)
        {
            await _incrementGate.WaitAsync();

            try
            {
                using (var transaction = await _dbContext.Database.BeginTransactionAsync())
                {
                    try
                    {
                        ProductionRun productionRun = await FindByIdAsync(productionRunId, ProductionRunUtil.Includes);
                        if (productionRun == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionRun not found.");
                        }

                        ProductionBatch productionBatch = productionRun.ProductionBatches?.FirstOrDefault(pb => pb.Id == productionBatchId);
                        if (productionBatch == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionBatch not found.");
                        }
                        // The model wraps the batch for the document lookup, the production system
                        // read and the byproduct allocation.
                        ProductionBatchModel productionBatchModel = new(productionBatch);

                        // The batch document must exist before the supply batch is flagged, so a
                        // run without one never gets a confirmed supply.
                        if (await GetProductionBatchDocumentAsync(productionBatchModel) == null)
                        {
                            throw new ProductionBatchDocumentNotFoundException();
                        }

                        // The supply batch is searched only among this batch's
                        // ProductionRunSupplyBatches, so it must belong to productionBatchId.
                        ProductionRunSupplyBatch productionRunSupplyBatch = productionBatch.ProductionRunSupplyBatches?.FirstOrDefault(prsb => prsb.Id == productionRunSupplyBatchId);
                        if (productionRunSupplyBatch == null)
                        {
                            throw new ProductionRunNotFoundException("ProductionRunSupplyBatch not found.");
                        }
                        // A batch confirmed before already booked its dirty quantity; only the
                        // change is booked again.
                        decimal bookedDirtyQuantity = productionRunSupplyBatch.IsConfirmed ? productionRunSupplyBatch.DirtyQuantity : 0;
                        // Example: a first confirmation with dirty 10 books 10. Confirming again
                        // with 14 books 4 more, and confirming with 6 books -4, which lowers the
                        // byproduct allocation.
                        productionRunSupplyBatch.IsConfirmed = true;
                        productionRunSupplyBatch.CrackedQuantity = crackedQuantity;
                        productionRunSupplyBatch.DirtyQuantity = dirtyQuantity;
                        // This row is written before the remaining lookups. If any of them throws,
                        // the rollback undoes this update as well.
                        await _productionRunSupplyBatchRepository.UpdateAsync(productionRunSupplyBatch);

                        // The document is loaded a second time. This instance is the one changed
                        // by AllocateByproduct and then saved.
                        DocumentModel productionBatchDocumentModel = await GetProductionBatchDocumentAsync(productionBatchModel);

                        UOM baseUnitUom = await _uomService.FindByIdAsync(UOM.BaseUnitId);
                        if (baseUnitUom == null)
                        {
                            throw new Exception("baseUnitUom is null");
                        }

                        // Location.ProductionId names a fixed location. It becomes the origin of
                        // the byproduct allocation.
                        Location productionLocation = await _locationService.FindByIdAsync(Location.ProductionId);
                        if (productionLocation == null)
                        {
                            throw new Exception("productionLocation is null");
                        }

                        // The dirty-egg product is chosen by the batch's production system, so
                        // EggProductionSystem must be set on the batch.
                        Product dirtyProduct = await _productService.FindRawEggProductWithDefectAsync(productionBatchModel.EggProductionSystem.Id.Value, EggDefect.DirtyId, ProductUtil.MinimalIncludes);
                        if (dirtyProduct == null)
                        {
                            throw new Exception("Não foi possivel identificar o produto de Ovos Sujos");
                        }

                        // Only the dirty quantity is booked as a byproduct. The cracked quantity
                        // is stored on the supply batch alone.
                        await AllocateByproduct(dirtyProduct, productionBatchDocumentModel, productionBatchModel, productionLocation, dirtyQuantity - bookedDirtyQuantity);

                        // Saving the document stores the new or grown byproduct line and its
                        // allocation. The commit that follows stores it together with the supply
                        // batch update.
                        await _documentService.SaveDocumentAsync(productionBatchDocumentModel.GetEntity());

                        await transaction.CommitAsync();

                        return productionRun;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            finally
            {
                _incrementGate.Release();
            }
        }

        /// <summary>
        /// Adds one to the reported counters of the GTIN-matched product and its current product
        /// batch. The matching and batch checks are the same as in
        /// IncrementProductionRunProductQuantityByEggGraderIdAsync.
        /// </summary>
        public async Task<ProductionRun> IncrementProductionRunProductReportedQuantityByEggGraderIdAsync(Guid eggGraderId, string gtin)
        {
            await _incrementGate.WaitAsync();

            try
            {
                using (var transaction = await _dbContext.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // Only an unfinished run of this egg grader is used. If there is none,
                        // ProductionRunNotFoundException is thrown before anything changes.
                        ProductionRun productionRun = await GetUnfinishedProductionRunAsync(eggGraderId);
                        ProductionRunModel productionRunModel = new(productionRun);

                        // The product is matched by its packaging GTIN among active run products
                        // only. The first match wins if two share a GTIN.
                        ProductionRunProductModel productionRunProduct = productionRunModel.ActiveProductionRunProducts.FirstOrDefault(prp => prp.ProductPackaging?.GTIN == gtin);
                        if (productionRunProduct == null)
                        {
                            throw new ProductionRunProductNotFoundException();
                        }

                        // Both the current product batch and its production batch must be present;
                        // otherwise ProductionBatchNotFoundException rolls back the transaction.
                        ProductionRunProductBatchModel productionRunProductBatch = productionRunProduct.CurrentProductionRunProductBatch;
                        ProductionBatchModel currentProductionBatch = productionRunProductBatch?.ProductionBatch;

                        if (productionRunProductBatch == null || currentProductionBatch == null)
                        {
                            throw new ProductionBatchNotFoundException();
                        }

                        // Only the reported counters move here. No stock or document is booked.
                        productionRunProductBatch.ReportedQuantity += 1;
                        productionRunProduct.ReportedQuantity += 1;

                        // The product and the product batch are written through their entities,
                        // inside the same transaction, so the two counters stay equal to each
                        // other's step.
                        await _productionRunProductRepository.UpdateAsync(productionRunProduct.GetEntity());
                        await _productionRunProductBatchRepository.UpdateAsync(productionRunProductBatch.GetEntity());

                        await transaction.CommitAsync();

                        return productionRun;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            finally
            {
                _incrementGate.Release();
            }
        }

        /// <summary>
        /// Books one scanned pack. It resolves the run, product, batch and document, finds or
        /// creates the finished lot, allocates raw eggs, BOM materials and packaging materials,
        /// raises the counters, and saves the document and both counters. Every allocation change
        /// stays in memory on the document model until SaveDocumentAsync, and every failure rolls
        /// back the transaction.
        /// </summary>
        public async Task<ProductionRun> IncrementProductionRunProductQuantityByEggGraderIdAsync(Guid eggGraderId, string gtin, bool isManual)
        {

            await _incrementGate.WaitAsync();

            try
            {
                using (var transaction = await _dbContext.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // The run comes with ProductionRunUtil.Includes, and the product, batch,
                        // supply and grader models used below are all read from it.
                        ProductionRun productionRun = await GetUnfinishedProductionRunAsync(eggGraderId);
                        ProductionRunModel productionRunModel = new(productionRun);

                        // A GTIN with no active product on the run throws
                        // ProductionRunProductNotFoundException before any document work starts.
                        ProductionRunProductModel productionRunProduct = productionRunModel.ActiveProductionRunProducts.FirstOrDefault(prp => prp.ProductPackaging?.GTIN == gtin);
                        if (productionRunProduct == null)
                        {
                            throw new ProductionRunProductNotFoundException();
                        }

                        ProductionRunProductBatchModel productionRunProductBatch = productionRunProduct.CurrentProductionRunProductBatch;
                        ProductionBatchModel currentProductionBatch = productionRunProductBatch?.ProductionBatch;

                        if (productionRunProductBatch == null || currentProductionBatch == null)
                        {
                            throw new ProductionBatchNotFoundException();
                        }
                        // The batch is re-resolved from the run's own batch list. The document and
                        // allocations then refer to a batch that belongs to this run.
                        currentProductionBatch = productionRunModel.ProductionBatches.FirstOrDefault(pb => pb.Id == currentProductionBatch.Id);


                        if (currentProductionBatch is null)
                        {
                            throw new ProductionBatchNotFoundException();
                        }

                        // Throws ProductionBatchDocumentNotFoundException if the batch has no
                        // document Id or the document does not exist, so the code below always has
                        // a document.
                        DocumentModel productionBatchDocument = await GetProductionBatchDocumentAsync(currentProductionBatch);

                        // Base UOM
                        UOM baseUnitUom = await _uomService.FindByIdAsync(UOM.BaseUnitId);
                        if (baseUnitUom == null)
                        {
                            throw new Exception("baseUnitUom is null");
                        }

                        // The production location is the destination of the consumed inputs and
                        // the origin of the finished-product allocation.
                        Location productionLocation = await _locationService.FindByIdAsync(Location.ProductionId);
                        if (productionLocation == null)
                        {
                            throw new Exception("productionLocation is null");
                        }

                        // Setup Quantities: bomFresheggQuantity * packagingQuantity = Packs of raw eggs consumed
                        (decimal bomFreshEggQuantity, decimal packagingQuantity) = GetBomAndPackagingQuantities(productionRunProduct);
                        // Raw eggs consumed per pack. Example: a BOM FreshEggQuantity of 1 with a
                        // packaging Quantity of 30 gives 30 raw eggs per scanned pack. Both
                        // factors default to 1 when missing.
                        decimal componentQuantity = bomFreshEggQuantity * packagingQuantity;

                        // Load replenishments (each line's StockLevel carries its HandlingUnit and Lot)
                        List<ProductionReplenishmentModel> replenishments =
                            await _productionReplenishmentService.CalculateReplenishmentsAsync(
                                productionRunModel,
                                productionRunProduct.Id, false);

                        // The finished lot must exist before inputs and materials are allocated,
                        // because every component allocation records it as its output lot.
                        Lot productionLot = await AllocateFinishedProduct(productionRunProduct, productionBatchDocument, currentProductionBatch, baseUnitUom, productionLocation);
                        // The lot is reloaded for its product egg-size mappings, which
                        // AllocateEggInputsAsync reads. A lot that was just created would not
                        // carry them.
                        productionLot = await _lotService.FindByIdAsync(productionLot.Id.Value, ["TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize"]);
                        // A reload that finds no lot is reported here, before any input is
                        // allocated against it.
                        if (productionLot is null)
                        {
                            throw new Exception("productionLot is null");
                        }

                        // First Activity: Raw eggs
                        await AllocateEggInputsAsync(
                            productionRunModel, productionRunProduct, productionBatchDocument, currentProductionBatch, replenishments,
                            baseUnitUom, productionLocation, componentQuantity, productionLot);

                        // Second Activity: BOM packing materials (e.g., components)
                        AllocateBomPackingMaterials(
                            productionRunProduct, productionBatchDocument, currentProductionBatch,
                            replenishments, productionLocation, packagingQuantity, productionLot);

                        // Third Activity: Packaging packing materials (e.g., pallet, dividers, etc.)
                        AllocatePackagingMaterials(
                            productionRunProduct, productionBatchDocument, currentProductionBatch,
                            replenishments, productionLocation, productionLot);

                        // The counters move only after all three allocation steps have succeeded.
                        // A throw in any of them leaves the counters unchanged, because the
                        // in-memory changes are never saved.
                        productionRunProductBatch.Quantity += 1;
                        productionRunProduct.Quantity += 1;
                        // QuantityProduced moves with the run counters inside the same
                        // transaction. A failure anywhere rolls back all three together.
                        productionBatchDocument.QuantityProduced += 1;

                        // A manual entry counts as both produced and reported. A scanner pass
                        // reports separately through the reported-quantity increment.
                        if (isManual)
                        {
                            // Example: a manual pack raises Quantity and ReportedQuantity by 1
                            // each. A scanner pack raises only Quantity, and its report arrives
                            // through the other increment method.
                            productionRunProductBatch.ReportedQuantity += 1;
                            productionRunProduct.ReportedQuantity += 1;
                        }

                        // The document is saved first, then the product and the product batch. All
                        // three writes commit together below.
                        await _documentService.SaveDocumentAsync(productionBatchDocument.GetEntity());
                        await _productionRunProductRepository.UpdateAsync(productionRunProduct.GetEntity());
                        await _productionRunProductBatchRepository.UpdateAsync(productionRunProductBatch.GetEntity());

                        await transaction.CommitAsync();

                        return productionRun;
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            finally
            {
                _incrementGate.Release();
            }
        }

        /// <summary>
        /// Callers rely on this method never returning null. Each increment method uses it to find
        /// the egg grader's open run.
        /// </summary>
        private async Task<ProductionRun> GetUnfinishedProductionRunAsync(Guid eggGraderId)
        {
            ProductionRun productionRun = await FindUnfinishedByEggGraderIdAsync(eggGraderId, ProductionRunUtil.Includes);
            // A null result is reported as not found.
            if (productionRun is null)
            {
                throw new ProductionRunNotFoundException("ProductionRun not found.");
            }

            return productionRun;
        }

        /// <summary>
        /// This method never returns null. Both a missing document Id and a missing document throw
        /// ProductionBatchDocumentNotFoundException.
        /// </summary>
        private async Task<DocumentModel> GetProductionBatchDocumentAsync(ProductionBatchModel currentProductionBatch)
        {
            // A batch without a document Id is treated the same as a missing document.
            if (currentProductionBatch.ProductionBatchDocumentId is not Guid productionBatchDocumentId)
            {
                throw new ProductionBatchDocumentNotFoundException();
            }

            Document productionBatchDocument = await _documentService.FindByIdAsync(productionBatchDocumentId, DocumentUtil.DocumentLPIncludes);

            if (productionBatchDocument == null)
            {
                throw new ProductionBatchDocumentNotFoundException();
            }

            // The document is wrapped in a model. Callers edit its lines through that model and
            // save it back with GetEntity.
            return new DocumentModel(productionBatchDocument);
        }

        /// <summary>
        /// Example: packaging Quantity 12 with no BOM returns (1, 12), so each scanned pack
        /// consumes 12 raw eggs.
        /// </summary>
        private static (decimal bomFreshEggQuantity, decimal packagingQuantity) GetBomAndPackagingQuantities(ProductionRunProductModel productionRunProduct)
        {
            // Both factors default to 1, so a product without packaging or BOM consumes one raw
            // egg per pack.
            decimal bomFreshEggQuantity = 1;
            decimal packagingQuantity = 1;

            if (productionRunProduct.ProductPackaging is not null)
            {
                packagingQuantity = productionRunProduct.ProductPackaging.Quantity;
            }

            if (productionRunProduct.BOM is not null)
            {
                bomFreshEggQuantity = productionRunProduct.BOM.FreshEggQuantity;
            }

            return (bomFreshEggQuantity, packagingQuantity);
        }

        /// <summary>
        /// The document keeps one EggInput line. The first one found is reused, so raw-egg
        /// allocations from every product and scan land on the same line.
        /// </summary>
        private DocumentLineModel GetOrCreateEggInputComponentLine(DocumentModel productionBatchDocument, decimal componentQuantity, UOM baseUnitUom)
        {
            DocumentLineModel eggInputComponentLine = productionBatchDocument.DocumentLines
                .FirstOrDefault(dl => dl.DocumentLineType == DocumentLineType.EggInput);

            if (eggInputComponentLine == null)
            {
                // Writes to standard output when the line is missing and has to be created.
                Console.WriteLine($"GetOrCreateEggInputComponentLine - eggInputComponentLine is null");

                // OrderedQuantity is set only when the line is created. Example: componentQuantity
                // 30 and QuantityPlanned 100 give 3000. Later scans do not change it, even if they
                // come from a product with another componentQuantity.
                eggInputComponentLine = new DocumentLineModel(new DocumentLine
                {
                    DocumentLineType = DocumentLineType.EggInput,
                    OrderedQuantity = componentQuantity * productionBatchDocument.QuantityPlanned,
                    Quantity = 0,
                    DocumentId = productionBatchDocument.Id.Value
                })
                {
                    UOM = baseUnitUom,
                    UOMFactor = 1
                };
                // The line joins the document model and is stored only when the caller saves the
                // document.
                productionBatchDocument.DocumentLines.Add(eggInputComponentLine);
                Console.WriteLine($"GetOrCreateEggInputComponentLine - UOMFactor: {eggInputComponentLine.UOMFactor}");
            }

            return eggInputComponentLine;

        }

        // Consume raw egg lots for a production run product.
        private async Task AllocateEggInputsAsync(
            ProductionRunModel productionRunModel,
            ProductionRunProductModel productionRunProduct,
            DocumentModel productionBatchDocument,
            ProductionBatchModel currentProductionBatch,
            IEnumerable<ProductionReplenishmentModel> replenishments,
            UOM baseUnitUom,
            Location productionLocation,
            decimal componentQuantity,
            Lot productionLot)
        {
            // Get or create egg input component line -> allocation
            DocumentLineModel eggInputComponentLine = GetOrCreateEggInputComponentLine(productionBatchDocument, componentQuantity, baseUnitUom);

            // Quantity: Pallet Egggs * BOM RawEgg Qty / Egg Sizes
            List<ProductionReplenishmentModel> rawEggReplenishments = [.. replenishments.Where(r => r.Product.ProductType.Code == "rawegg")];
            // This is the divisor for the raw-egg share: the replenishment count plus the matching
            // accumulator supplies, all counted before any share is booked. If both are zero, it
            // stays 0 and the division below throws.
            int rawEggDiv = rawEggReplenishments.Count; // Starts with the number of raw eggs used for consumption

            // The grader's lane mappings decide which supplies feed this product, so a run without
            // an EggGrader throws before anything is booked.
            if (productionRunModel.EggGrader is null)
            {
                throw new ArgumentException("ProductionRunModel must have an EggGrader defined.");
            }

            // The model is built from the run's grader entity so that its TrackLaneMappings can be
            // read.
            EggGraderModel eggGrader = new(productionRunModel.EggGrader);

            // Identificar zonas a partir das lanes do productionRunProduct
            var zones = eggGrader.TrackLaneMappings
                .Where(kvp => kvp.Value.Intersect(productionRunProduct.Lanes).Any())
                .Select(kvp => kvp.Key)
                .ToList();

            // Example: mappings {1: [1, 2], 2: [3, 4]} with product lanes [2] give zones [1]. A
            // product whose lanes match no mapping gives no zones and throws.
            if (!zones.Any())
            {
                throw new Exception("EggGrader does not have any TrackGroupLaneMappings defined.");
            }

            // Raw-egg allocations are split across the egg sizes mapped to the finished product.
            // That is why the lot is reloaded with those includes before this call.
            var eggSizes = productionLot.Product.ProductEggSizeMappings.Select(x => x.EggSize);

            // Only supplies whose status code is active take part. A null supply list counts as
            // empty.
            var productionRunSupplies = (productionRunModel.ProductionRunSupplies ?? [])
            .Where(s => s.ProductionRunSupplyStatus.Code == "active");
            // Accumulator supplies are counted with the same zone test the loop uses to book them,
            // so each counted supply books one share. int.Parse throws FormatException on a zone
            // that is not a number. When there are no raw-egg replenishments and no matching
            // supplies, both loops below stay empty and no raw egg is booked.
            rawEggDiv += productionRunSupplies.Count(s => s.InfeedTypeCode is InfeedTypeCode.Accumulators && s.Zones.Select(int.Parse).Intersect(zones).Any());

            // A supply in a matching zone with any infeed type other than Accumulators reaches the
            // end of the loop body without booking anything.
            foreach (ProductionRunSupplyModel productionRunSupply in productionRunSupplies)
            {

                // Check for zone intersection
                bool zoneIntersects = productionRunSupply.Zones.Select(int.Parse).Intersect(zones).Any();
                if (!zoneIntersects)
                {
                    continue;
                }

                // Check infeed type
                if (productionRunSupply.InfeedTypeCode is InfeedTypeCode.Accumulators)
                {
                    // The pavillion gives the producer code for the lot and the origin location
                    // for the allocation, so an accumulator supply without one throws.
                    if (productionRunSupply.Pavillion is null)
                    {
                        throw new Exception("Pavillion is required for Accumulator infeed type.");
                    }

                    // The filter asks for active grade-A raw-egg products of the supply's
                    // production system, with the UOM and type paths loaded.
                    List<Product> products = await _productService.GetAllAsync(new ProductFilter
                    {
                        ActivityStatusId = ActivityStatus.ActiveId,
                        ProductTypeIds = [ProductType.RawEggId],
                        EggProductionSystemId = productionRunSupply.EggProductionSystemId,
                        EggGradeId = EggGrade.AId
                    }, ["DefaultPurchaseUOM", "DefaultSalesUOM", "EggProductionSystem", "ProductType", "ProductUoms", "ProductUoms.UOM", "StockTrackingType", "UOM"]);

                    // Exactly one active grade-A raw-egg product must match the supply's
                    // production system. Zero or several matches stop the scan.
                    if (products.Count() != 1)
                    {
                        throw new Exception("There should be exactly one product for the given EggProductionSystem and ProductType.");
                    }

                    // The hatchery lot needs the raw-egg lot type. A missing one throws and rolls
                    // back the whole scan.
                    LotType lotType = await _lotTypeService.FindByIdAsync(LotType.RawEggId);
                    if (lotType is null)
                    {
                        throw new Exception("Hatchery Lot Type not found.");
                    }
                    // products holds exactly one item at this point, because of the count check
                    // above.
                    Product product = products.First();
                    // A fresh hatchery lot object is built on every scan and never saved here.
                    // Existing allocations are matched by lay date, system and producer code
                    // rather than lot Id, so repeated scans add to the same allocation.
                    Lot lot = LotUtil.CreateHatcheryLot(
                        lotType,
                        productionBatchDocument.Series,
                        product,
                        DateTime.Today,
                        productionRunSupply.EggProductionSystem,
                        productionRunSupply.Pavillion.EggProducerCode);

                    foreach (EggSize eggSize in eggSizes)
                    {
                        // The match reads dla.ProductionBatch.Id, so every allocation already on
                        // the line must carry its ProductionBatch. The origin is matched against
                        // the pavillion, so two pavillions with equal lots get separate
                        // allocations.
                        DocumentLineAllocationModel documentLineAllocation = eggInputComponentLine.DocumentLineAllocations
                            .FirstOrDefault(dla => dla.Lot is not null
                                && dla.Lot.LayDate == lot.LayDate
                                && dla.Lot.EggProductionSystemId == lot.EggProductionSystem.Id
                                && dla.Lot.EggProducerCode == lot.EggProducerCode
                                && dla.ProductId == product.Id
                                && dla.OriginLocationId == productionRunSupply.Pavillion.Id
                                && dla.ProductionBatch.Id == currentProductionBatch.Id
                                && dla.EggSizeId == eggSize.Id);

                        if (documentLineAllocation is null)
                        {
                            // A new allocation starts at 0 with the pavillion as origin and the
                            // production location as destination. It is tied to this batch and egg
                            // size.
                            documentLineAllocation = new DocumentLineAllocationModel(new DocumentLineAllocation
                            {
                                DocumentId = productionBatchDocument.Id.Value,
                                DocumentLineId = eggInputComponentLine.Id,
                                Product = product,
                                ProductId = product.Id,
                                UOM = baseUnitUom,
                                Quantity = 0,
                                Lot = lot,
                                LotId = lot?.Id,
                                OriginLocation = productionRunSupply.Pavillion,
                                DestinationLocation = productionLocation,
                                ProductionBatch = currentProductionBatch.GetEntity(),
                                EggSize = eggSize,
                            })
                            {
                                UOM = baseUnitUom,
                                UOMFactor = 1
                            };
                            // The allocation joins the line in memory and is written when the
                            // document is saved.
                            eggInputComponentLine.DocumentLineAllocations.Add(documentLineAllocation);
                        }

                        // Each scan adds componentQuantity split evenly over every raw-egg source
                        // and every egg size. Example: componentQuantity 30, two replenishments
                        // plus one accumulator supply (rawEggDiv 3) and two egg sizes gives 30 / 3
                        // / 2 = 5 per allocation.
                        documentLineAllocation.Quantity += componentQuantity / rawEggDiv / eggSizes.Count();

                        // The line total is recalculated after every allocation change, so it
                        // reflects this scan's additions.
                        eggInputComponentLine.RecalculateQuantity();
                    }

                    // Accumulator supplies are booked here and take no part in the
                    // replenishment-based allocation below.
                    continue;
                }


            }

            // Allocate one by one because every source has a different lot
            foreach (ProductionReplenishmentModel productionReplenishment in rawEggReplenishments)
            {

                // Every raw-egg replenishment must have stock. A missing one aborts the whole scan
                // and rolls it back.
                if (!productionReplenishment.Lines.Any())
                {
                    throw new Exception("Sem abastecimento");
                }

                // Only the first replenishment line is consumed. Other stock lines for the same
                // raw egg are ignored on this scan.
                ProductionReplenishmentLineModel line = productionReplenishment.Lines.First(); // One line per RawEgg
                // The stock level gives the lot, handling unit and location that key the
                // allocation below.
                StockLevel stockLevel = line.StockLevel;                                       // Can come with Lot and HandlingUnit

                foreach (var eggSize in eggSizes)
                {
                    // Allocations are keyed by source lot, product, handling unit, location, batch
                    // and egg size. Example: the same pallet scanned twice adds to one allocation
                    // per egg size, while a new pallet opens new ones.
                    DocumentLineAllocationModel documentLineAllocation =
                        eggInputComponentLine.DocumentLineAllocations
                        .FirstOrDefault(dla =>
                            dla.LotId == stockLevel.Lot?.Id
                            && dla.ProductId == stockLevel.Product.Id
                            && dla.OriginHandlingUnitId == stockLevel.HandlingUnit?.Id
                            && dla.OriginLocationId == stockLevel.Location.Id
                            && dla.ProductionBatch.Id == currentProductionBatch.Id
                            && dla.EggSizeId == eggSize.Id);

                    if (documentLineAllocation == null)
                    {
                        // Unlike the accumulator path, this allocation records the source handling
                        // unit and sets UOMId to the base unit as well as the UOM object.
                        documentLineAllocation = new DocumentLineAllocationModel(new DocumentLineAllocation
                        {
                            DocumentId = productionBatchDocument.Id.Value,
                            DocumentLineId = eggInputComponentLine.Id,
                            Product = stockLevel.Product,
                            ProductId = stockLevel.Product.Id,
                            UOMId = UOM.BaseUnitId,
                            UOM = baseUnitUom,
                            Quantity = 0,
                            Lot = stockLevel.Lot,
                            LotId = stockLevel.Lot?.Id,
                            OriginHandlingUnit = stockLevel.HandlingUnit,
                            OriginLocation = stockLevel.Location,
                            DestinationLocation = productionLocation,
                            ProductionBatch = currentProductionBatch.GetEntity(),
                            EggSize = eggSize
                        });

                        eggInputComponentLine.DocumentLineAllocations.Add(documentLineAllocation);
                    }

                    // Quantity to Consume per egg
                    documentLineAllocation.Quantity += componentQuantity / rawEggDiv / eggSizes.Count();

                    // Example: componentQuantity 30, rawEggDiv 2 and three egg sizes add 5 to each
                    // of three allocations, raising the line by 15 for this source.
                    eggInputComponentLine.RecalculateQuantity();
                }
            }

        }

        /// <summary>
        /// orderedQuantity is used only when the line is created. Later callers for the same
        /// product, from BOM or packaging, keep the first value.
        /// </summary>
        private DocumentLineModel GetOrCreateComponentLine(
            DocumentModel productionBatchDocument,
            Product product,
            decimal orderedQuantity)
        {
            // Component lines are matched by product only. BOM and packaging lines for the same
            // product therefore share one line.
            DocumentLineModel componentLine = productionBatchDocument.DocumentLines
                .Where(dl => dl.DocumentLineType == DocumentLineType.Component)
                .FirstOrDefault(cl => cl.Product?.Id == product.Id);

            if (componentLine == null)
            {
                // Writes to standard output when a component line has to be created.
                Console.WriteLine($"GetOrCreateComponentLine - componentLine is null");

                componentLine = new DocumentLineModel(new DocumentLine
                {
                    Product = product,
                    ProductId = product.Id,
                    UOM = product.UOM,
                    UOMId = product.UOMId,
                    DocumentLineType = DocumentLineType.Component,
                    OrderedQuantity = orderedQuantity,
                    Quantity = 0,
                    DocumentId = productionBatchDocument.Id.Value,
                });
                productionBatchDocument.DocumentLines.Add(componentLine);
                Console.WriteLine($"GetOrCreateComponentLine - UOMFactor: {componentLine.UOMFactor}");
            }

            return componentLine;
        }

        // Allocate components
        private void AllocateBomPackingMaterials(
            ProductionRunProductModel productionRunProduct,
            DocumentModel productionBatchDocument,
            ProductionBatchModel currentProductionBatch,
            IEnumerable<ProductionReplenishmentModel> replenishments,
            Location productionLocation,
            decimal packagingQuantity,
            Lot productionLot)
        {
            // A product without a BOM, or with a BOM that has no lines, books no BOM materials.
            if (productionRunProduct.BOM?.Lines == null || productionRunProduct.BOM.Lines.Count == 0)
            {
                return; // No component lines exist, nothing to allocate
            }

            foreach (BOMLine bomLine in productionRunProduct.BOM.Lines)
            {
                Product product = bomLine.Product;

                // Only lines whose product type code is packingmaterial are booked.
                // bomLine.Product and its ProductType must be loaded, because both are read here.
                if (product.ProductType.Code != "packingmaterial")        // Ignore non-component products
                {
                    continue;
                }

                // quantity to consume = BOM Line Product Quantity * BOM Quantity
                decimal orderedQuantity = bomLine.ProductQuantity * packagingQuantity * productionBatchDocument.QuantityPlanned;

                // Example: ProductQuantity 1, packagingQuantity 30 and QuantityPlanned 100 give an
                // ordered quantity of 3000 when the line is first created.
                DocumentLineModel componentLine = GetOrCreateComponentLine(productionBatchDocument, product, orderedQuantity);

                // The first replenishment for the product supplies the source. Only its first
                // line's stock level is used.
                ProductionReplenishmentModel replenishment = replenishments.FirstOrDefault(r => r.Product.Id == product.Id);
                StockLevel stockLevel = replenishment?.Lines.FirstOrDefault()?.StockLevel;
                HandlingUnit originHandlingUnit = null;
                Lot lot = null;
                // With no matching replenishment or stock line, the handling unit and lot stay
                // null. The allocation is then keyed on nulls and the booking still goes ahead.
                if (stockLevel != null)
                {
                    originHandlingUnit = stockLevel.HandlingUnit;
                    lot = stockLevel.Lot;
                }

                // Get or create allocation
                DocumentLineAllocationModel componentAllocation =
                    GetOrCreateComponentAllocation(
                    componentLine, product, productionBatchDocument, currentProductionBatch, productionLocation, originHandlingUnit, lot, productionLot);

                // Per pack, this consumes the BOM line quantity times the packaging quantity.
                // Example: 1 tray per egg times 30 gives 30 trays per pack.
                componentAllocation.Quantity += bomLine.ProductQuantity * packagingQuantity;

                // The line total is recalculated after each allocation change.
                componentLine.RecalculateQuantity();
            }
        }

        /// <summary>
        /// Allocate packaging materials (e.g., salver box, dividers, etc.)
        /// </summary>
        private void AllocatePackagingMaterials(
            ProductionRunProductModel productionRunProduct,
            DocumentModel productionBatchDocument,
            ProductionBatchModel currentProductionBatch,
            IEnumerable<ProductionReplenishmentModel> replenishments,
            Location productionLocation,
            Lot productionLot)
        {
            // Packaging lines are booked per pack without the packagingQuantity multiplier that
            // BOM lines use.
            ProductPackaging productPackaging = productionRunProduct.ProductPackaging;

            if (productPackaging?.ProductPackagingLines == null || productPackaging.ProductPackagingLines.Count == 0)
            {
                return; // No packaging lines exist
            }

            foreach (ProductPackagingLine productPackagingLine in productPackaging.ProductPackagingLines)
            {
                Product product = productPackagingLine.Product;

                if (product.ProductType.Code != "packingmaterial")        // Ignore non-component products
                {
                    continue;
                }

                // Example: a packaging line Quantity of 1 with QuantityPlanned 100 gives an
                // ordered quantity of 100 on a new line.
                decimal orderedQuantity = productPackagingLine.Quantity * productionBatchDocument.QuantityPlanned;

                DocumentLineModel documentLine = GetOrCreateComponentLine(productionBatchDocument, product, orderedQuantity);
                // The source is chosen in the same way as for BOM materials: the first
                // replenishment for the product and its first stock line.
                ProductionReplenishmentModel replenishment = replenishments.FirstOrDefault(r => r.Product.Id == product.Id);
                StockLevel stockLevel = replenishment?.Lines.FirstOrDefault()?.StockLevel;
                HandlingUnit originHandlingUnit = null;
                Lot lot = null;
                if (stockLevel != null)
                {
                    originHandlingUnit = stockLevel.HandlingUnit;
                    lot = stockLevel.Lot;
                }
                DocumentLineAllocationModel allocation =
                    GetOrCreateComponentAllocation(
                        documentLine, product, productionBatchDocument, currentProductionBatch, productionLocation, originHandlingUnit, lot, productionLot);

                // Each scanned pack consumes the packaging line's Quantity of its product, as
                // OrderedQuantity counts it.
                allocation.Quantity += productPackagingLine.Quantity;
                // The line total follows the allocation after each packaging line.
                documentLine.RecalculateQuantity();
            }
        }

        /// <summary>
        /// Shared by the BOM and packaging steps. The allocation's origin is the document's
        /// OriginLocation rather than the stock level's location.
        /// </summary>
        private DocumentLineAllocationModel GetOrCreateComponentAllocation(
            DocumentLineModel componentLine,
            Product product,
            DocumentModel productionBatchDocument,
            ProductionBatchModel currentProductionBatch,
            Location productionLocation,
            HandlingUnit? originHandlingUnit,
            Lot? lot,
            Lot? outputLot)
        {
            // An allocation is keyed by source handling unit, source lot, output lot, product and
            // batch. A different finished lot or stock source therefore opens a new allocation
            // instead of adding to an old one. outputLot must be non-null here.
            DocumentLineAllocationModel allocation =
                componentLine.DocumentLineAllocations
                    .FirstOrDefault(dla => dla.OriginHandlingUnitId == originHandlingUnit?.Id
                                        && dla.LotId == lot?.Id
                                        && dla.OutputLotId == outputLot.Id
                                        && dla.ProductId == product.Id
                                        && dla.ProductionBatch.Id == currentProductionBatch.Id);

            // A new allocation starts at 0. The caller adds this pack's quantity afterwards.
            if (allocation == null)
            {
                // Only OriginHandlingUnitId is set for the source unit. The lot and output lot are
                // set both as objects and as Ids.
                allocation = new DocumentLineAllocationModel(new DocumentLineAllocation
                {
                    DocumentId = productionBatchDocument.Id.Value,
                    DocumentLineId = componentLine.Id,
                    Product = product,
                    ProductId = product.Id,
                    UOM = product.UOM,
                    UOMId = product.UOMId,
                    Quantity = 0,
                    OriginHandlingUnitId = originHandlingUnit?.Id,
                    Lot = lot,
                    LotId = lot?.Id,
                    OutputLot = outputLot,
                    OutputLotId = outputLot.Id,
                    OriginLocation = productionBatchDocument.OriginLocation,
                    DestinationLocation = productionLocation,
                    ProductionBatch = currentProductionBatch.GetEntity()

                });
                componentLine.DocumentLineAllocations.Add(allocation);
            }

            return allocation;
        }

        #region Finished Product

        /// <summary>
        /// Adds one pack to the finished-product allocation and returns that allocation's lot,
        /// which the caller uses as the output lot of every input booked afterwards.
        /// </summary>
        private async Task<Lot?> AllocateFinishedProduct(
            ProductionRunProductModel productionRunProduct,
            DocumentModel document,
            ProductionBatchModel productionBatch,
            UOM baseUnitUom,
            Location productionLocation)
        {

            // A batch missing the fields ProductionBatchUtil checks cannot receive a lot. The
            // whole scan aborts before anything is booked.
            if (!ProductionBatchUtil.IsComplete(productionBatch.GetEntity()))
            {
                throw new Exception("Lote de produção Inválido");
            }

            // The line is chosen by product, BOM and packaging, so two run products that differ
            // only in packaging get separate lines.
            DocumentLineModel finishedProductLine = GetOrCreateFinishedProductLine(document, productionRunProduct.Product, productionRunProduct.BOM, productionRunProduct.ProductPackaging, baseUnitUom);
            // The lot is resolved or created only when this allocation is first created.
            DocumentLineAllocationModel finishedProductAllocation = await GetOrCreateFinishedProductAllocation(finishedProductLine, productionRunProduct.Product, baseUnitUom, document, productionBatch, productionLocation);
            finishedProductAllocation.Quantity += 1; // 1 pack
            // Example: a line at 5 packs becomes 6 after this scan, once the line is recalculated
            // from its allocation.
            finishedProductLine.RecalculateQuantity();

            // On a reused allocation the lot is whatever the loaded document carries. The caller
            // reloads it by Id.
            return finishedProductAllocation.Lot;
        }

        /// <summary>
        /// BOM and packaging are compared through their Ids, so a null BOM matches only lines whose
        /// BOMId is null.
        /// </summary>
        private DocumentLineModel GetOrCreateFinishedProductLine(DocumentModel productionBatchDocument, Product product, BOM bom, ProductPackaging productPackaging, UOM uom)
        {
            // A finished-product line is unique per product, BOM and packaging; either may be
            // null.
            DocumentLineModel documentLine = productionBatchDocument.DocumentLines
                .FirstOrDefault(dl =>
                    dl.DocumentLineType == DocumentLineType.FinishedProduct &&
                    dl.ProductId == product.Id &&
                    dl.BOMId == bom?.Id &&
                    dl.ProductPackagingId == productPackaging?.Id);

            if (documentLine == null)
            {
                documentLine = new DocumentLineModel(new DocumentLine
                {
                    DocumentLineType = DocumentLineType.FinishedProduct,
                    Product = product,
                    BOM = bom,
                    ProductPackaging = productPackaging,
                    UOM = uom,
                    Quantity = 0
                });
                // The new line starts at 0 and joins the document model, which the caller saves.
                productionBatchDocument.DocumentLines.Add(documentLine);
            }

            return documentLine;
        }

        /// <summary>
        /// Returns the line's first allocation. If there is none, it resolves a lot by filter or
        /// creates one, and then creates the allocation.
        /// </summary>
        private async Task<DocumentLineAllocationModel> GetOrCreateFinishedProductAllocation(
            DocumentLineModel finishedProductLine,
            Product product,
            UOM uom,
            DocumentModel document,
            ProductionBatchModel productionBatch,
            Location productionLocation)
        {
            // The finished-product line holds at most one allocation, so the first one is reused
            // on every scan. The lot lookup and creation below therefore run only on the first
            // pack of the line.
            DocumentLineAllocationModel allocation = finishedProductLine.DocumentLineAllocations.FirstOrDefault();
            if (allocation == null)
            {
                // Fetch lots for the product and lot type
                Lot lot = null;
                // The lot is matched by finished-product lot type, product, packing center, the
                // document's date and the batch's sequence number. PackingCenterLocation must be
                // set on the batch, because its Id is read here.
                LotFilter lotFilter = new()
                {
                    LotTypeId = LotType.FinishedProductId,
                    ProductId = product.Id,
                    PackingCenterLocationId = productionBatch.PackingCenterLocation.Id,
                    ProductionDate = document.Date,
                    SequenceNumber = productionBatch.LotSequenceNumber
                };

                // The lots are loaded with their product's egg-size mappings, which
                // AllocateEggInputsAsync reads later.
                List<Lot> productionLots = await _lotService.GetAllAsync(lotFilter, ["TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize"]);



                // Writes the lot count to standard output.
                Console.WriteLine($"UpdateFinishedProductLine - productionLots.Count: {productionLots.Count}");
                // The lot filter must match at most one lot. Two or more matches stop the scan
                // instead of guessing which lot to book.
                if (productionLots.Count > 1)
                {
                    throw new Exception("Mais que um lote de produção encontrado para o produto.");
                }
                else if (productionLots.Count == 1)
                {
                    lot = productionLots.First();
                }
                else
                {
                    // If no lots exist, create a new lot -> tradeLot, allocation
                    TradeLot tradeLot = await _tradeLotService.FindByCodeAsync(productionBatch.TradeLotCode);
                    // The trade lot is reused by code when it exists. Otherwise a new one is saved
                    // with the batch's code and the document's date.
                    if (tradeLot == null)
                    {
                        tradeLot = new TradeLot
                        {
                            Code = productionBatch.TradeLotCode,
                            ProductionDate = document.Date,
                            EggProducerTypeCode = null
                        };
                        tradeLot = await _tradeLotService.SaveAsync(tradeLot);
                    }

                    // The finished-product lot type is loaded and set on the new lot.
                    LotType lotType = await _lotTypeService.FindByIdAsync(LotType.FinishedProductId);

                    // The new lot copies its code, sequence number, packing center, production
                    // system, producer code and dates from the batch, and takes its series from
                    // the document.
                    lot = new Lot
                    {
                        Series = document.Series,
                        Code = productionBatch.BatchCode,
                        ProductionDate = document.Date,
                        SequenceNumber = productionBatch.LotSequenceNumber,
                        LotType = lotType,
                        PackingCenterLocation = productionBatch.PackingCenterLocation,
                        EggProductionSystem = productionBatch.EggProductionSystem,
                        EggProducerCode = productionBatch.EggProducerCode,
                        LayDate = productionBatch.LayDate,
                        BestBeforeDate = productionBatch.BestBeforeDate,
                        Product = product,
                        TradeLot = tradeLot
                    };
                    // The lot is saved while the transaction of the calling method is open, before
                    // the allocation refers to it.
                    lot = await _lotService.SaveAsync(lot);
                }

                // Writes the chosen lot and trade lot codes to standard output.
                Console.WriteLine($"UpdateFinishedProductLine - ProductionLot: {lot.Code}");
                Console.WriteLine($"UpdateFinishedProductLine - TradeLot: {lot.TradeLot?.Code}");


                // The allocation starts at the line's current Quantity. Example: a new line at 0
                // gives 0, and the caller's +1 makes 1. A line already at 5 without an allocation
                // starts at 5 and becomes 6.
                allocation = new DocumentLineAllocationModel(new DocumentLineAllocation
                {
                    Product = product,
                    UOM = uom,
                    Lot = lot,
                    Quantity = finishedProductLine.Quantity,
                    OriginLocation = productionLocation,
                    DestinationLocation = document.DestinationLocation,
                    ProductionBatch = productionBatch.GetEntity()
                });
                finishedProductLine.DocumentLineAllocations.Add(allocation);

            }

            return allocation;
        }

        #endregion

        #region Byproduct

        /// <summary>
        /// quantity may be negative when a reconfirmation lowers the dirty count. It is added as
        /// given.
        /// </summary>
        private async Task<Lot?> AllocateByproduct(
            Product product,
            DocumentModel document,
            ProductionBatchModel productionBatch,
            Location productionLocation,
            decimal quantity)
        {

            // A batch that fails ProductionBatchUtil.IsComplete throws before any line or lot is
            // touched.
            if (!ProductionBatchUtil.IsComplete(productionBatch.GetEntity()))
            {
                throw new Exception("Lote de produção Inválido");
            }


            // There is one byproduct line per product, so every dirty-egg booking for the document
            // adds to the same line.
            DocumentLineModel byproductLine = GetOrCreateByproductLine(document, product);
            DocumentLineAllocationModel byproductAllocation = await GetOrCreateByproductAllocation(byproductLine, product, document, productionBatch, productionLocation);
            byproductAllocation.Quantity += quantity;

            // The line total is recalculated after the allocation changes.
            byproductLine.RecalculateQuantity();

            return byproductAllocation.Lot;
        }

        /// <summary>
        /// Byproduct lines are matched by type and product only.
        /// </summary>
        private DocumentLineModel GetOrCreateByproductLine(DocumentModel productionBatchDocument, Product product)
        {
            DocumentLineModel documentLine = productionBatchDocument.DocumentLines
                .FirstOrDefault(dl =>
                    dl.DocumentLineType == DocumentLineType.ByProduct &&
                    dl.ProductId == product.Id);

            if (documentLine == null)
            {
                documentLine = new DocumentLineModel(new DocumentLine
                {
                    DocumentLineType = DocumentLineType.ByProduct,
                    Product = product,
                    Quantity = 0
                });
                // First throws if the product's own UOM is not among the line's options. The line
                // must carry a selected option before allocations copy it.
                UomOption uomOption = documentLine.UomOptions.First(u => u.Uom.Id == product.UOM.Id);
                documentLine.SelectedUomOption = uomOption;
                productionBatchDocument.DocumentLines.Add(documentLine);
            }

            return documentLine;
        }

        /// <summary>
        /// Returns the line's first allocation. If there is none, it finds or creates an industry
        /// lot and then creates the allocation.
        /// </summary>
        private async Task<DocumentLineAllocationModel> GetOrCreateByproductAllocation(
            DocumentLineModel byproductLine,
            Product product,
            DocumentModel document,
            ProductionBatchModel productionBatch,
            Location productionLocation)
        {
            // One allocation per byproduct line. The industry lot is resolved only when this first
            // allocation is created.
            DocumentLineAllocationModel allocation = byproductLine.DocumentLineAllocations.FirstOrDefault();

            if (allocation == null)
            {
                // Fetch lots for the product and lot type
                Lot lot = null;
                // Unlike the finished-product filter, this one uses the batch's ProductionDate
                // rather than the document's date, and the industry-egg lot type.
                LotFilter lotFilter = new()
                {
                    LotTypeId = LotType.IndustryEggId,
                    ProductId = product.Id,
                    PackingCenterLocationId = productionBatch.PackingCenterLocation.Id,
                    ProductionDate = productionBatch.ProductionDate,
                    SequenceNumber = productionBatch.LotSequenceNumber
                };

                List<Lot> productionLots = await _lotService.GetAllAsync(lotFilter, ["TradeLot", "Product", "Product.ProductEggSizeMappings", "Product.ProductEggSizeMappings.EggSize"]);



                // Writes the lot count to standard output.
                Console.WriteLine($"GetOrCreateByproductAllocation - productionLots.Count: {productionLots.Count}");
                // More than one matching lot throws instead of picking one; exactly one is reused.
                if (productionLots.Count > 1)
                {
                    throw new Exception("Mais que um lote de produção encontrado para o produto.");
                }
                else if (productionLots.Count == 1)
                {
                    lot = productionLots.First();
                }
                else
                {
                    // If no lots exist, create a new lot -> tradeLot, allocation
                    TradeLot tradeLot = await _tradeLotService.FindByCodeAsync(productionBatch.TradeLotCode);
                    // The trade lot is found by the batch's code or saved new with the batch's
                    // production date.
                    if (tradeLot == null)
                    {
                        tradeLot = new TradeLot
                        {
                            Code = productionBatch.TradeLotCode,
                            ProductionDate = productionBatch.ProductionDate,
                            EggProducerTypeCode = null
                        };
                        tradeLot = await _tradeLotService.SaveAsync(tradeLot);
                    }

                    LotType lotType = await _lotTypeService.FindByIdAsync(LotType.IndustryEggId);
                    // A missing industry lot type throws and rolls back the confirmation.
                    if (lotType == null)
                    {
                        throw new Exception("Industry Lot Type not found.");
                    }

                    // The industry lot's code is the batch code with a fixed suffix. It links the
                    // production batch and has no best-before date.
                    lot = new Lot
                    {
                        Series = document.Series,
                        Code = productionBatch.BatchCode + "-I",
                        ProductionBatch = productionBatch.GetEntity(),
                        ProductionDate = productionBatch.ProductionDate,
                        SequenceNumber = productionBatch.LotSequenceNumber,
                        LotType = lotType,
                        PackingCenterLocation = productionBatch.PackingCenterLocation,
                        EggProductionSystem = productionBatch.EggProductionSystem,
                        EggProducerCode = productionBatch.EggProducerCode,
                        LayDate = productionBatch.LayDate,
                        BestBeforeDate = null,
                        Product = product,
                        TradeLot = tradeLot
                    };
                    // The new lot is saved before the allocation refers to it.
                    lot = await _lotService.SaveAsync(lot);
                }

                // Writes the chosen lot and trade lot codes to standard output.
                Console.WriteLine($"UpdateFinishedProductLine - ProductionLot: {lot.Code}");
                Console.WriteLine($"UpdateFinishedProductLine - TradeLot: {lot.TradeLot?.Code}");


                // The allocation starts at the line's current Quantity, and the caller then adds
                // the booked amount.
                allocation = new DocumentLineAllocationModel(new DocumentLineAllocation
                {
                    Product = product,
                    Lot = lot,
                    Quantity = byproductLine.Quantity,
                    OriginLocation = productionLocation,
                    DestinationLocation = document.DestinationLocation,
                    ProductionBatch = productionBatch.GetEntity()
                });
                // The allocation takes the line's UOM option, so byproduct quantities share the
                // line's unit.
                allocation.SelectedUomOption = byproductLine.SelectedUomOption;
                // The allocation joins the line in memory and is stored when the caller saves the
                // document.
                byproductLine.DocumentLineAllocations.Add(allocation);

            }

            return allocation;
        }

        #endregion

        #endregion
    }
}
