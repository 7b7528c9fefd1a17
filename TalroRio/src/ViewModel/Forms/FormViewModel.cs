/*
 * Holds one form's import and export configuration view models and keeps both lists in step with
 * arrays of SyncConfig. UpdateImportsAsync and UpdateExportsAsync both go through
 * UpdateSyncConfigsAsync. It drops view models whose JsonSettingsId matches no config's SyncId and
 * creates the missing ones through a factory that switches on the integration type, falling back
 * to CSV. It may then test the new item's connection before adding it, and finally calls
 * DataUpdated on every item. Each collection is registered for WPF collection synchronization with
 * its own lock object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Forms;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Its parent is the SyncViewModel. The Add commands hand this instance to
    /// ChangeImportExportCommand.
    /// </summary>
    internal class FormViewModel : BaseViewModel<SyncViewModel>
    {
        private Form _model;
        private System.Windows.Input.ICommand _addImportCommand;
        private System.Windows.Input.ICommand _addExportCommand;
        private ObservableCollection<BaseImportExportViewModel> _importItems;
        private ObservableCollection<BaseImportExportViewModel> _exportItems;
        private string _name;
        private SyncState _importState;
        private SyncState _exportState;
        private string _permissionImportTooltip;
        /// <summary>
        /// These are the locks registered for Imports and Exports in the constructor. Anything that
        /// changes a collection off the UI thread must hold the matching lock.
        /// </summary>
        private readonly object _importItemsLock = new object();
        private readonly object _exportItemsLock = new object();

        
        public FormViewModel(Form model, SyncViewModel parent)
            : base(parent)
        {
            Model = model;
            // Lets WPF bindings observe changes made on other threads, as long as those changes
            // are made while holding the registered lock.
            BindingOperations.EnableCollectionSynchronization(Imports, _importItemsLock);
            BindingOperations.EnableCollectionSynchronization(Exports, _exportItemsLock);
            UpdateTooltip();
        }

       
        public virtual string Name
        {
            get { return _name; }
            set { ChangePropertyValue(ref _name, value); }
        }

        public ObservableCollection<BaseImportExportViewModel> Imports
        {
            get { return _importItems ?? (_importItems = new ObservableCollection<BaseImportExportViewModel>()); }
        }

        public ObservableCollection<BaseImportExportViewModel> Exports
        {
            get { return _exportItems ?? (_exportItems = new ObservableCollection<BaseImportExportViewModel>()); }
        }

        public SyncState ImportState
        {
            get { return _importState; }
            set { ChangePropertyValue(ref _importState, value); }
        }

        public SyncState ExportState
        {
            get { return _exportState; }
            set { ChangePropertyValue(ref _exportState, value); }
        }
        /// <summary>
        /// Setting the model refreshes Name and both states from the current collection contents.
        /// In the constructor the collections are still empty, so both states start as Unactivated.
        /// UpdateSyncConfigsAsync does not change these states.
        /// </summary>
        public Form Model
        {
            get { return _model; }
            set 
            {
                _model = value;
                // A null model gives an empty name.
                Name = Model != null ? _model.Name : "";
                ImportState = Imports.Any() ? SyncState.Activated : SyncState.Unactivated;
                ExportState = Exports.Any() ? SyncState.Activated : SyncState.Unactivated;

            }
        }

        /// <summary>
        /// The tooltip is set only for users who are not managers of the form. It is cleared to
        /// null for managers and left alone when there is no model.
        /// </summary>
        public void UpdateTooltip()
        {
            if (Model == null) return;
            PermissionImportTooltip = !Model.IsManager ? SyncText.ImportPermissionTooltip : null;
        }

        /// <summary>
        /// The true flag marks the import command, and AddExportCommand passes false.
        /// </summary>
        public System.Windows.Input.ICommand AddImportCommand
        {
            get
            {
                return _addImportCommand ?? (_addImportCommand =
                           new ChangeImportExportCommand(this, true));
            }
        }

        public System.Windows.Input.ICommand AddExportCommand
        {
            get
            {
                return _addExportCommand ??
                       (_addExportCommand =
                           new ChangeImportExportCommand(this, false));
            }
        }

        public string PermissionImportTooltip
        {
            get { return _permissionImportTooltip; }
            set { ChangePropertyValue(ref _permissionImportTooltip, value); }
        }

        public Task UpdateExportsAsync(SyncConfig[] settings)
        {
            return UpdateSyncConfigsAsync(
                Exports,
                settings,
                CreateExportViewModel,
                TestExportConnectionIfNeededAsync,
                syncKind: "export");
        }

        /// <summary>
        /// Maps an export config to its view model by IntegrationType. Any type not listed falls
        /// back to CSV. GP_PO_Export throws NotSupportedException, which UpdateSyncConfigsAsync
        /// catches, logs and skips.
        /// </summary>
        private BaseImportExportViewModel CreateExportViewModel(SyncConfig export)
        {
            switch (export.GetSettings().IntegrationType)
            {
                case JsonIntegrationType.GP_Invoices:
                    return new GPInvoiceExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_Bill:
                    return new QBBillExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_CheckingDuplicates_Bill:
                    return new QBBillCheckingDuplicateViewModel(this, export);
                case JsonIntegrationType.QuickBooks_CheckingDuplicates_Paid_Status_Bill:
                    return new QBBillCheckingPaidStatusViewModel(this, export);
                case JsonIntegrationType.QuickBooks_Invoice:
                    return new QBInvoiceExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_CheckingDuplicates_Invoice:
                    return new QBInvoiceCheckingDuplicateViewModel(this, export);
                case JsonIntegrationType.QuickBooks_PO:
                    return new QBPOExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_TimeActivity:
                    return new QBTimesheetExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_SalesOrder:
                    return new QBSalesOrderExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_Estimate:
                    return new QBEstimateExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_Estimate_Mod:
                    return new QBEstimateModExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_SalesOrder_Mod:
                    return new QBSalesOrderModExportViewModel(this, export);
                case JsonIntegrationType.QuickBooks_PO_Mod:
                    return new QBPOModExportViewModel(this, export);
                case JsonIntegrationType.OneS_PaymentOrder:
                    return new OneSPaymentOrderExportViewModel(this, export);
                case JsonIntegrationType.OneS_SaleOfService:
                    return new OneSSaleOfServiceExportViewModel(this, export);
                case JsonIntegrationType.OneS_Contractors:
                    return new OneSContractorsExportViewModel(this, export);
                case JsonIntegrationType.SAP_Invoice:
                    return new SAPExportViewModel(this, export);
                case JsonIntegrationType.SAP_CheckingDuplicates_Paid_Status_Invoice:
                    return new SAPCheckingPaidStatusViewModel(this, export);
                case JsonIntegrationType.GP_PO_Export:
                    throw new NotSupportedException($"{JsonIntegrationType.GP_PO_Export} is not supported.");
                case JsonIntegrationType.SAP_B1_AP_Invoices:
                    return new SAPB1ApInvoiceExportViewModel(this, export);
                case JsonIntegrationType.SAP_B1_AR_Invoices:
                    return new SAPB1ArInvoiceExportViewModel(this, export);
                case JsonIntegrationType.SAP_B1_Goods_Receipts:
                    return new SAPB1GoodsReceiptExportViewModel(this, export);
                case JsonIntegrationType.Diasoft_InvoiceXML:
                    return new InvoiceXMLExportViewModel(this, export);
                case JsonIntegrationType.Globus_Invoice:
                    return new GOInvoiceExportViewModel(this, export);
                case JsonIntegrationType.Globus_Check_Paid_Status_Invoice:
                    return new GOCheckingPaidViewModel(this, export);
                case JsonIntegrationType.SL_Voucher:
                    return new SLVoucherExportViewModel(this, export);
                case JsonIntegrationType.InfoVista_Invoice:
                    return new InfVInvoiceExportViewModel(this, export);
                case JsonIntegrationType.InfoVista_Check_PaidStatus_Invoice:
                    return new InfVCheckingInvoicePaidStatusViewModel(this, export);
                default:
                    return new CsvExportViewModel(this, export);
            }
        }

        /// <summary>
        /// Only these three export types are connection-tested before they join the list. Every
        /// other type passes through with nothing awaited.
        /// </summary>
        private async Task TestExportConnectionIfNeededAsync(BaseImportExportViewModel viewModel)
        {
            switch (viewModel)
            {
                case GPInvoiceExportViewModel gpModel:
                    await gpModel.TestConnectionIfEnabledAsync();
                    break;
                case SAPExportViewModel sapModel:
                    await sapModel.TestConnectionIfEnabledAsync();
                    break;
                case SAPCheckingPaidStatusViewModel sapChModel:
                    await sapChModel.TestConnectionIfEnabledAsync();
                    break;
            }
        }

        public Task UpdateImportsAsync(SyncConfig[] settings)
        {
            return UpdateSyncConfigsAsync(
                Imports,
                settings,
                CreateImportViewModel,
                TestImportConnectionIfNeededAsync,
                syncKind: "import");
        }

        /// <summary>
        /// Reconciles viewModels with configs by matching JsonSettingsId against SyncId. Existing
        /// view models are kept, not rebuilt, so a changed config with the same SyncId keeps its
        /// old view model.
        /// </summary>
        private async Task UpdateSyncConfigsAsync(
            ObservableCollection<BaseImportExportViewModel> viewModels,
            SyncConfig[] configs,
            Func<SyncConfig, BaseImportExportViewModel> createViewModel,
            Func<BaseImportExportViewModel, Task> testConnectionIfNeeded,
            string syncKind)
        {
            List<int> toRemove = new List<int>();
            // Collects stale indexes from the highest down, so removing them in that order never
            // shifts an index still waiting. Example: with four items where 1 and 3 are stale,
            // toRemove is [3, 1]; removing 3 first leaves index 1 pointing at the same item.
            for (int i = viewModels.Count - 1; i >= 0; i--)
            {
                if (configs.All(x => x.SyncId != viewModels[i].JsonSettingsId))
                    toRemove.Add(i);
            }
            foreach (int i in toRemove)
            {
                // Removals are passed to ProcessInUIThread, unlike the additions below.
                ProcessInUIThread(() => viewModels.RemoveAt(i));
            }

            foreach (SyncConfig config in configs)
            {
                // A config is added only if no current item has its SyncId. A second config with
                // the same SyncId is therefore skipped once the first has been added.
                if (viewModels.All(x => config.SyncId != x.JsonSettingsId))
                {
                    BaseImportExportViewModel viewModel;
                    try
                    {
                        // The view model is built through ProcessInUIThread, and its result
                        // becomes the new item.
                        viewModel = ProcessInUIThread(() => createViewModel(config));
                    }
                    catch (Exception ex)
                    {
                        // A config whose view model cannot be created is logged with its kind and
                        // name and left out. The loop goes on with the next config.
                        Logger.Error($"Skipping {syncKind} '{config.Name}': {ex.Message}");
                        continue;
                    }

                    // The connection test is awaited before the add, so an item becomes visible
                    // only after its test finishes. An exception from the test is not caught in
                    // this method.
                    await testConnectionIfNeeded(viewModel);
                    // Unlike the removals, this is added from the current context while holding the
                    // lock registered for the collection in the constructor.
                    lock (viewModels == Imports ? _importItemsLock : _exportItemsLock)
                        viewModels.Add(viewModel);
                }
            }

            // Every item is notified, including the ones that already existed before this update.
            foreach (BaseImportExportViewModel viewModel in viewModels)
                viewModel.DataUpdated();
        }

        /// <summary>
        /// Maps an import config to its view model by IntegrationType. Any type not listed falls
        /// back to CSV import.
        /// </summary>
        private BaseImportExportViewModel CreateImportViewModel(SyncConfig import)
        {
            switch (import.GetSettings().IntegrationType)
            {
                case JsonIntegrationType.SAP_PO_Matcher:
                    return new SAPPOMatcherViewModel(this, import);
                case JsonIntegrationType.SAP_Goods_Receipt_Matcher:
                    return new SAPGRMatcherViewModel(this, import);
                case JsonIntegrationType.GP_PO_Matcher:
                    return new GPPOMatcherViewModel(this, import);
                case JsonIntegrationType.QuickBooks_Vendor_Import:
                    return new QBPOImportViewModel(this, import);
                case JsonIntegrationType.QuickBooks_Estimate_Import:
                    return new QBEstimateImportViewModel(this, import);
                case JsonIntegrationType.SAP_B1_Purchase_Order:
                    return new SAPB1PurchaseOrderImportViewModel(this, import);
                case JsonIntegrationType.SAP_B1_Goods_Receipts_Matching:
                    return new SAPB1GrMatchingImportViewModel(this, import);
                case JsonIntegrationType.OracleLookup:
                    return new OracleLookupViewModel(this, import);
                case JsonIntegrationType.MySQL_Lookup:
                    return new MySQLImportViewModel(this, import);
                case JsonIntegrationType.PostgreSQL_Lookup:
                    return new PostgreSQLImportViewModel(this, import);
                case JsonIntegrationType.InfoVista_PO_Matching:
                    return new InfVPurchaseOrderImportViewModel(this, import);
                case JsonIntegrationType.InfoVista_GR_Matching:
                    return new InfVGRMatchingViewModel(this, import);
                default:
                    return new CsvImportViewModel(this, import);
            }
        }

        /// <summary>
        /// Only the SAP PO, SAP goods receipt and GP PO matchers get a connection test. Other
        /// import types pass through.
        /// </summary>
        private async Task TestImportConnectionIfNeededAsync(BaseImportExportViewModel viewModel)
        {
            switch (viewModel)
            {
                case SAPPOMatcherViewModel sapPOModel:
                    await sapPOModel.TestConnectionIfEnabledAsync();
                    break;
                case SAPGRMatcherViewModel sapGRModel:
                    await sapGRModel.TestConnectionIfEnabledAsync();
                    break;
                case GPPOMatcherViewModel gpPOModel:
                    await gpPOModel.TestConnectionIfEnabledAsync();
                    break;
            }
        }

        /// <summary>
        /// ToList returns a new list, so callers enumerate a snapshot rather than the shared
        /// Persons collection.
        /// </summary>
        public IEnumerable<Person> GetPersons() => SyncItemsContainerHolder.Instance.Persons.ToList();

        public UserInfo User => SyncItemsContainerHolder.Instance.User;

        /// <summary>
        /// Prefixes 1 for names starting with "[" and 0 otherwise, so ordinal sorting puts
        /// bracketed names after the rest. Example: "Invoice" becomes "0 Invoice" and "[Tpl] Order"
        /// becomes "1 [Tpl] Order".
        /// </summary>
        public string SortableName
        {
            get
            {
                var isTemplate = Model.Name.StartsWith("[") ? 1 : 0;
                return $"{isTemplate} {Model.Name}";
            }
        }
    }
}
