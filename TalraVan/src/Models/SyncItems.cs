/*
 * Carries everything the client needs in one sync reply: catalogs, forms, persons, user and backup
 * info, import/export and sync configuration, and scheme versions per settings type. It also
 * carries credential-change errors and per-database configuration for the accounting and HR
 * sources. It extends ServiceResponse, so the Connected and MultipleUIFound flags travel with it.
 * Every member here uses EmitDefaultValue = false, so a null list or a false flag is left out of
 * the serialized form.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalraVan.Models
{
    [DataContract]
    public class SyncItems : ServiceResponse
    {
        [DataMember(EmitDefaultValue = false)]
        public List<Catalog> Catalogs { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public List<Form> Forms { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public List<Person> Persons { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public UserInfo User { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public BackupInfo BackupInfo { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ImportExportInfo ImportExportInfo { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public List<SyncConfig> DataSyncConfig { get; set; }
        /// <summary>
        /// Maps each settings type to its scheme version number. A type missing from the map is
        /// different from a type set to version 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Dictionary<SettingsType, int> SchemeVersions { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string LastVersion { get; set; }
        /// <summary>
        /// Nullable enum, so no error means the member is left out. ChangeCredentialsErrorText is
        /// the text that goes with it.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ChangeCredentialsErrorCode? ChangeCredentialsError { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string ChangeCredentialsErrorText { get; set; } 

        #region AD now are not used
        
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationInfo ADIntegrationInfo { get; set; }
        /// <summary>
        /// Left out when false, so a receiver cannot tell an explicit false from a missing member.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool ADUserSyncEnabled { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADRolesIntegrationInfo ADRolesIntegrationInfo { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool ADRoleSyncEnabled { get; set; }
        
        #endregion
        
        /// <summary>
        /// Конфиги для каждой из БД Quickbooks
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public QBDataSources QBDataSources { get; set; }
        
        /// <summary>
        /// Конфиги для каждой из БД InfoVista
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public InfVDataSources InfVDataSources { get; set; }
        
        /// <summary>
        /// Конфиги для каждой из БД 1C
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public OneSDataSources OneSDataSources { get; set; }
        
        /// <summary>
        /// Конфиги для каждой из БД 1C
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public OneSHRMDataSources OneSHRMDataSources { get; set; }
        
        /// <summary>
        /// Enables the HR sync that uses the OneSHRMDataSources configurations above.
        /// OneSHRMEmployeeCardSyncEnabled below is a separate flag, also left out when false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool OneSHRMSyncEnabled { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public bool OneSHRMEmployeeCardSyncEnabled { get; set; }
    }
}
