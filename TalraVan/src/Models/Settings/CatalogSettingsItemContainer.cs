/*
 * Wraps a Catalog with a version number and a dirty flag and turns it into a CatalogSettingItem
 * holding the catalog as JSON. Building from a stored item restores its version and scheme version
 * and throws if the JSON yields null; building from a Catalog starts at version 0 and clean.
 * Assigning Catalog bumps the version and marks it dirty, while SetNeedToWrite marks it dirty
 * without a bump.
 */
using Newtonsoft.Json;

namespace TalraVan.Models.Settings
{
	public class CatalogSettingsItemContainer
	{
		private Catalog _item;
		private int _version;
		private bool _needToWrite;

		public CatalogSettingsItemContainer(Catalog catalog)
		{
			_version = 0;
			_item = catalog;
			SchemeVersion = Catalog.SchemeVersion;
		}

		public void SetNeedToWrite()
		{
			_needToWrite = true;
		}
		public CatalogSettingsItemContainer(CatalogSettingItem item)
		{
			_version = item.Version;
			SchemeVersion = item.SchemeVersion;
			_item = JsonConvert.DeserializeObject<Catalog>(item.Value);

			if (_item == null)
				throw new System.Exception($"Settings of catalog {item.CatalogId} are empty.");
		}

		public int Version
		{
			get { return _version; }
		}

		public Catalog Catalog
		{
			get { return _item; }

			set
			{
				_item = value;
				_version++;
				_needToWrite = true;
			}
		}

		public int? SchemeVersion { get; }

		/// <summary>
		/// Returns null for a catalog without an Id or when nothing changed, and otherwise clears
		/// the flag, so a second call returns null until the next change.
		/// </summary>
		public CatalogSettingItem ToCatalogSettingItem()
		{
			if (!_item.Id.HasValue)
				return null;

			if (!_needToWrite)
				return null;

			_needToWrite = false;

			return new CatalogSettingItem
			{
				CatalogId = _item.Id.Value,
				SchemeVersion = Catalog.SchemeVersion,
				Version = _version,
				Value = JsonConvert.SerializeObject(_item),
			};
		}
	}
}
