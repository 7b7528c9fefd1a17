/*
 * Defines the transfer shapes for versioned settings. Catalog, form and organization items each
 * pair an owner id with a version, a scheme version and a string value. SetSyncSettingsV2Params
 * groups a new org item with the changed catalog and form items, and SyncSettingsV2 holds the
 * loaded containers.
 */
using System.Linq;

namespace TalraVan.Models.Settings
{
    public class CatalogSettingItem
    {
        public int CatalogId { get; set; }
        public int Version { get; set; }
        public int SchemeVersion { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return $"CatalogId: {CatalogId}, Version: {Version}, SchemeVersion: {SchemeVersion}";
        }
    }

    public class FormSettingItem
    {
        public int FormTemplateId { get; set; }
        public int Version { get; set; }
        public int SchemeVersion { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return $"FormTemplateId: {FormTemplateId}, Version: {Version}, SchemeVersion: {SchemeVersion}";
        }
    }

    public class OrganizationSettingItem
    {
        public int OrgId { get; set; }
        public int Version { get; set; }
        public int SchemeVersion { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return $"OrgId: {OrgId}, Version: {Version}, SchemeVersion: {SchemeVersion}";
        }
    }

    public class SetSyncSettingsV2Params
    {
        public OrganizationSettingItem NewOrgSettings { get; set; }

        public CatalogSettingItem[] ChangedCatalogsSettings { get; set; }

        public FormSettingItem[] ChangedFormsSettings { get; set; }
    }

    public class SyncSettingsV2
    {
        public OrgSettingItemContainer OrgSettings { get; set; }

        public FormSettingsItemContainer[] Forms { get; set; }

        public CatalogSettingsItemContainer[] Catalogs { get; set; }

        /// <summary>
        /// Starts from the org settings version, or -1 without OrgSettings, and keeps the largest
        /// Version among catalogs and forms, treating null arrays as empty. For example, org 3 with
        /// catalogs 5 and 2 and form 4 gives 5, and nothing at all gives -1.
        /// </summary>
        public int GetVersion()
        {
            var version = OrgSettings?.Version ?? -1;

            foreach (var catalog in Catalogs ?? Enumerable.Empty<CatalogSettingsItemContainer>())
            {
                if (catalog.Version > version) version = catalog.Version;
            }

            foreach (var form in Forms ?? Enumerable.Empty<FormSettingsItemContainer>())
            {
                if (form.Version > version) version = form.Version;
            }

            return version;
        }
    }
}
