/*
 * Groups the organization-wide settings sections that OrgSettingItemContainer reads and writes as
 * one JSON object.
 */
namespace TalraVan.Models.Settings
{
    public class OrgSettings
    {
        /// <summary>
        /// Equals the scheme number that ToOrgSettingItem writes as a literal.
        /// </summary>
        public const int SchemeVersion = 1;

        public BackupInfo BackupInfo { get; set; }

        public ADIntegrationInfo ADIntegrationInfo { get; set; }

        public ADRolesIntegrationInfo ADRolesIntegrationInfo { get; set; }

        public QBDataSources QBDataSources { get; set; }

        public InfVDataSources InfVDataSources { get; set; }

        public OneSDataSources OneSDataSources { get; set; }

        public OneSHRMDataSources OneSHRMDataSources { get; set; }
    }
}
