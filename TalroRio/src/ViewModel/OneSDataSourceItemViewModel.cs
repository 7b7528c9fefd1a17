/*
 * Represents one OneS data source in the data source list and links it to the payment order export
 * and the contractor catalog that reference it by Id. UpdateDataSource runs the base refresh
 * first. It then searches the parent sync view model's form exports and native-query catalogs for
 * entries bound to this Id and assigns them on the UI thread when the reference differs. Saving
 * validates the settings and sends the config to the service in the background. It then assigns
 * this source to any unconfigured external contractor catalogs before the base save runs.
 */
using System;
using System.Data.Odbc;
using System.Linq;
using System.Threading.Tasks;

namespace TalroRio.ViewModel
{
    using Forms;
    using Models;
    using TalraVan.Models;
    using TalraVan.Odbc;
    using TalraVan.Utils;

    internal class OneSDataSourceItemViewModel : OneSDataSourceItemBaseViewModel
    {
        private OneSPaymentOrderExportViewModel _formExportViewModel;
        private CatalogViewModel _contractorCatalogViewModel;

        public OneSDataSourceItemViewModel(DataSourceListViewModel parent, string name)
            : base(parent, name)
        {
        }

        public OneSPaymentOrderExportViewModel FormExportViewModel
        {
            get => _formExportViewModel;
            set => this.ChangePropertyValue(ref _formExportViewModel, value);
        }
        public CatalogViewModel ContractorCatalogViewModel
        {
            get => _contractorCatalogViewModel;
            set => this.ChangePropertyValue(ref _contractorCatalogViewModel, value);
        }

        public override void UpdateDataSource(object configDataSourceParam)
        {
            base.UpdateDataSource(configDataSourceParam);

            // The null-conditional chain gives null when the parent list, sync view model or form
            // items are missing, and then the export binding is left untouched.
            var bindedOneSExports = ParentDataSourceList?.ParentSyncViewModel?.FormItems?.SelectMany(f => f.Exports.OfType<OneSPaymentOrderExportViewModel>())?.ToArray();
            if (bindedOneSExports != null)
            {
                // Takes the first export whose data source Id matches; null when none matches,
                // which clears an earlier binding.
                var bindedOneSExport = bindedOneSExports.FirstOrDefault(m => m.DataSource?.Id == Id);
                // The reference check avoids posting a UI update and a change notification when
                // the binding is the same object.
                if (!ReferenceEquals(FormExportViewModel, bindedOneSExport))
                {
                    // The setter raises property change notification for bound views, so the
                    // assignment is posted to the UI thread.
                    ProcessInUIThread(() =>
                    {
                        FormExportViewModel = bindedOneSExport;
                    });
                }
            }

            var contractorCatalogs = ParentDataSourceList?.ParentSyncViewModel?.CatalogItems
                ?.Where(m => m.Driver == OdbcDriver.OneSV8NativeQuery)
                ?.ToArray();
            if (contractorCatalogs != null)
            {
                // Needs both the external contractors type and a OneS config pointing at this Id.
                // Null catalog entries or models are skipped instead of throwing.
                var oneSContractors = contractorCatalogs.FirstOrDefault(m =>
                    m?.Model?.CatalogType == CatalogTypeEnum.ExternalContractors && m?.Model?.OneSConfig?.DataSourceId == Id);
                if (!ReferenceEquals(ContractorCatalogViewModel, oneSContractors))
                {
                    ProcessInUIThread(() =>
                    {
                        ContractorCatalogViewModel = oneSContractors;
                    });
                }
            }
        }

        protected override void ChangeDataSourceCommandHandler()
        {
            // A separate instance with an empty name gets the current settings through
            // BuildDataSourceConfig, so this item stays as it is while the window is edited.
            var viewModel = new OneSDataSourceItemViewModel(ParentDataSourceList, string.Empty);
            viewModel.UpdateDataSource(BuildDataSourceConfig());
            ParentDataSourceList.ShowChangeDataSourceItemWindow(viewModel);
        }

        protected override void SaveCommandHandler(object parameter)
        {
            if (!ValidateSettings())
                return;

            var config = BuildDataSourceConfig();

            // Runs in the background: the handler continues without waiting, and Fill gets the
            // service response on a pool thread.
            Task.Run(async () =>
            {
                var response = await AsyncServiceClient.AddOrUpdateOneSDataSourceAsync(config);
                SyncItemsContainerHolder.Instance.Fill(response);
            });

            // Starts right after the request is issued, without waiting for it, using the Id of
            // the config that was sent.
            TurnCatalogIntegrationOn(config.Id);

            base.SaveCommandHandler(parameter);
        }

        /// <summary>
        /// Changes the catalog objects in the shared container directly. A catalog qualifies only
        /// with no OneS data source id, a driver among Undefined and native query, and an empty
        /// connection string. For example, an Undefined-driver catalog with no config and no
        /// connection string becomes native query, bound to integrationId, with AutoSync on.
        /// </summary>
        private static void TurnCatalogIntegrationOn(string integrationId)
        {
            SyncItemsContainerHolder.Instance
                .Catalogs?
                .Where(m => m?.CatalogType == CatalogTypeEnum.ExternalContractors)?
                .ToList()?.ForEach(m =>
                {
                    if (string.IsNullOrEmpty(m.OneSConfig?.DataSourceId) && m.Driver.In(OdbcDriver.Undefined, OdbcDriver.OneSV8NativeQuery) && string.IsNullOrEmpty(m.ConnectionString))
                    {
                        m.Driver = OdbcDriver.OneSV8NativeQuery;
                        m.OneSConfig = new OneSCatalogConfig { DataSourceId = integrationId };
                        m.AutoSync = true;

                        // Each qualifying catalog is sent in its own background request, and each
                        // response is passed to Fill as it arrives.
                        Task.Run(async () =>
                        {
                            var response = await AsyncServiceClient.ChangeCatalogSyncSettingsAsync(m);
                            SyncItemsContainerHolder.Instance.Fill(response);
                        });
                    }
                });
        }
    }
}
