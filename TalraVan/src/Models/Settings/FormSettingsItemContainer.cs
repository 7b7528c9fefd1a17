/*
 * Wraps NewFormSettings for one form with a version number and a dirty flag. Each successful
 * config change increments the version and marks it dirty, and ToFormSettingItem then serializes
 * the whole settings object once, returning null until the next change. Restoring from a stored
 * item keeps its version and scheme version and throws when the JSON is empty or lacks a form
 * section.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalraVan.Models.Settings
{
	public class FormSettingsItemContainer
	{
		private readonly NewFormSettings _item;
		private bool _needToWrite;

		private int _version;

		/// <summary>
		/// New containers start at version 0 and clean, so nothing is written before the first
		/// config change.
		/// </summary>
		public FormSettingsItemContainer(int formId)
		{
			_item = new NewFormSettings { Form = new Form { Id = formId } };
			_version = 0;
			SchemeVersion = NewFormSettings.SchemeVersion;
		}

		public FormSettingsItemContainer(Form form)
		{
			_item = new NewFormSettings { Form = form };
			_version = 0;
			SchemeVersion = NewFormSettings.SchemeVersion;
		}

		public FormSettingsItemContainer(FormSettingItem item)
		{
			_version = item.Version;
			SchemeVersion = item.SchemeVersion;
			_item = NewFormSettings.Create(item.Value);

			if (_item == null)
				throw new System.Exception($"Settings of form {item.FormTemplateId} are empty.");

			if (_item.Form == null)
				throw new System.Exception($"Settings of form {item.FormTemplateId} have no form section.");
		}

		public int Version => _version;

		public int FormId => _item.Form.Id;

		public int? SchemeVersion { get; }

		public Form Form => _item.Form;

		public List<string> DataSyncConfigs => _item.OriginalImportExports;

		/// <summary>
		/// Counts as a change even when the text equals the stored one.
		/// </summary>
		public void AddOrUpdateConfig(string config)
		{
			_item.AddOrUpdateConfig(config);
			_version++;
			_needToWrite = true;
		}

		public bool RemoveConfig(string config)
		{
			var result = _item.RemoveConfig(config);

			if (!result)
				return false;

			_version++;
			_needToWrite = true;

			return true;
		}

		/// <summary>
		/// Matches oldConfig by exact text, unlike RemoveConfig, which matches by settings id; only
		/// the first equal entry is replaced.
		/// </summary>
		public bool ReplaceConfig(string oldConfig, string newConfig)
		{
			var index = _item.OriginalImportExports.IndexOf(oldConfig);

			if (index == -1)
				return false;

			_item.OriginalImportExports[index] = newConfig;
			_version++;
			_needToWrite = true;

			return true;
		}

		/// <summary>
		/// The output always carries the current NewFormSettings.SchemeVersion, not the one read at
		/// load.
		/// </summary>
		public FormSettingItem ToFormSettingItem()
		{
			if (!_needToWrite)
				return null;

			_needToWrite = false;

			return new FormSettingItem
			{
				FormTemplateId = Form.Id,
				SchemeVersion = NewFormSettings.SchemeVersion,
				Version = _version,
				Value = JsonConvert.SerializeObject(_item)
			};
		}
	}
}
