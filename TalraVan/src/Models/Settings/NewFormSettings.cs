/*
 * Holds a form and its config texts, each identified by the id JsonSettings.GetJsonSettingsId
 * reads from it. The list is created on first read, so callers never see null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using TalraVan.Models.Import;

namespace TalraVan.Models.Settings
{
	public class NewFormSettings
	{
		public Form Form { get; set; }

		public const int SchemeVersion = 2;

		private List<string> _originalImportExport;
		public List<string> OriginalImportExports => _originalImportExport ?? (_originalImportExport = new List<string>());

		/// <summary>
		/// Replaces the first entry with the same id in place, keeping its position, else appends;
		/// with stored ids [a, b], adding b overwrites index 1.
		/// </summary>
		public void AddOrUpdateConfig(string config)
		{
			var id = JsonSettings.GetJsonSettingsId(config);
			var oleConfigs = OriginalImportExports;
			var index = -1;

			for (int i = 0; i < oleConfigs.Count; i++)
			{
				var item = JsonSettings.GetJsonSettingsId(oleConfigs[i]);

				if (item == id)
				{
					index = i;
					break;
				}
			}

			if (index == -1)
				oleConfigs.Add(config);
			else
				oleConfigs[index] = config;
		}

		public bool RemoveConfig(string config)
		{
			var id = JsonSettings.GetJsonSettingsId(config);

			// Drops every entry sharing the id and reports whether any went.
			return OriginalImportExports.RemoveAll(c => JsonSettings.GetJsonSettingsId(c) == id) > 0;
		}

		public static NewFormSettings Create(string value)
		{
			return JsonConvert.DeserializeObject<NewFormSettings>(value);
		}
	}
}
