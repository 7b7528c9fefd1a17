/*
 * Represents a OneS HRM data source item. Save and delete each build a config from the current
 * settings and send it in a background task whose response refills SyncItemsContainerHolder. Save
 * calls the base handler right after starting its request. Deletion by the user is turned off
 * while IsNewDataSource is true.
 */
namespace TalroRio.ViewModel
{
    using Models;
    using TalraVan.Models;
    using System.Threading.Tasks;

    internal class OneSHRMDataSourceItemViewModel : OneSDataSourceItemBaseViewModel
    {
        public OneSHRMDataSourceItemViewModel(DataSourceListViewModel parent, string name)
            : base(parent, name)
        {
        }

        /// <summary>
        /// Read only by IsDeleteByUserEnabled below; while true, the user cannot delete the item.
        /// </summary>
        public bool IsNewDataSource { get; set; }

        protected override void ChangeDataSourceCommandHandler()
        {
            var viewModel = new OneSHRMDataSourceItemViewModel(ParentDataSourceList, string.Empty);
            viewModel.UpdateDataSource(BuildDataSourceConfig());
            ParentDataSourceList.ShowChangeDataSourceItemWindow(viewModel);
        }

        protected override void SaveCommandHandler(object parameter)
        {
            if (!ValidateSettings())
                return;

            var config = BuildDataSourceConfig();

            Task.Run(async () =>
            {
                var response = await AsyncServiceClient.UpdateOneSHRMDataSourceAsync(config);
                SyncItemsContainerHolder.Instance.Fill(response);
            });

            base.SaveCommandHandler(parameter);
        }

        protected override bool IsDeleteByUserEnabled => !IsNewDataSource;

        /// <summary>
        /// No base handler is called here; the item list changes only when Fill receives the
        /// service response.
        /// </summary>
        protected override void OnDeleteCommandConfirmed()
        {
            var config = BuildDataSourceConfig();

            Task.Run(async () =>
            {
                var response = await AsyncServiceClient.DeleteOneSHRMDataSource(config);
                SyncItemsContainerHolder.Instance.Fill(response);
            });
        }
    }
}
