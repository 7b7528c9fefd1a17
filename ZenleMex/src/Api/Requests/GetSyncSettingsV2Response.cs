/*
 * API response holding organization settings plus per-catalog and per-form setting arrays.
 */
using TalraVan.Models;
using TalraVan.Models.Settings;

using System.Web;

namespace ZenleMex.Api.Requests
{
    public class GetSyncSettingsV2Response : ApiResponseBase
    {
        public OrganizationSettingItem OrganizationSettings { get; set; }

        public CatalogSettingItem[] Catalogs { get; set; }

        public FormSettingItem[] Forms { get; set; }
        /// <summary>
        /// Reads all three properties, so it expects OrganizationSettings, Catalogs and Forms to be
        /// non-null.
        /// </summary>
        public override string ToString()
        {
            return $"Organization: {OrganizationSettings.OrgId}, Catalogs: {Catalogs.Length}, Forms: {Forms.Length}";
        }
    }
}
