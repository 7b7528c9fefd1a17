/*
 * Base for import and export forms that only managers may save and that can always be run on
 * demand. RunNowAsync deserializes CurrentConfig as JsonSettings. It starts an export or import
 * job for this form on the service, depending on IsExport. The path-check and settings hooks throw
 * NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroRio.Models;
using Connector.Client;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
	internal abstract class UIConfigImportExportViewModel : BaseImportExportViewModel
	{
		protected UIConfigImportExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
		{
		}

		protected UIConfigImportExportViewModel(FormViewModel parent) : base(parent)
		{
		}

		public override bool CanSave()
		{
			return Parent.Model.IsManager;
		}

		public override bool CanRunNow(object param = null)
		{
			return true;
		}

		public override async Task RunNowAsync(object param = null)
		{
			// CurrentConfig must contain JSON that deserializes into JsonSettings.
			var jsonSettings = JsonConvert.DeserializeObject<JsonSettings>(CurrentConfig);

			if (IsExport)
			{
				var settings = jsonSettings.GetExportSettings();
				// Realtime scheduling is cleared on the settings sent with this job; the form is
				// identified by Parent.Model.Id.
				settings.ScheduledRealtime = null;
				var job = new ExportJob
				{
					FormId = Parent.Model.Id,
					Settings = settings
				};
				await AsyncServiceClient.StartExportAsync(job);
			}
			else
			{
				var settings = jsonSettings.GetImportSettings();
				// Same clearing as for export, applied to the import settings before the job is
				// started.
				settings.ScheduledRealtime = null;
				var job = new ImportJob
				{
					FormId = Parent.Model.Id,
					Settings = settings
				};
				await AsyncServiceClient.StartImportAsync(job);
			}
		}

		protected override bool CheckPath(string path)
		{
			throw new NotSupportedException();
		}

		protected override BaseSettings GetSettings()
		{
			throw new NotSupportedException();
		}
	}
}
