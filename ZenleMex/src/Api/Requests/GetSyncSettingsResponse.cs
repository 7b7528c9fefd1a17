/*
 * Sync settings arrive as a JSON string with a version number and a NoChanges flag.
 * DeserializeSettings parses that string into ProfileData, which groups catalogs, forms, mappings,
 * profiles and sync configs.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Models.Settings;
using FormField = TalraVan.Models.LorlerexApi.FormField;

namespace ZenleMex.Api.Requests
{
	public class GetSyncSettingsResponse : ApiResponseBase
	{
		public string Settings { get; set; }

		public int Version { get; set; }

        public bool NoChanges { get; set; }

        /// <summary>
        /// Parses on every call, returning a new ProfileData each time.
        /// </summary>
        public ProfileData DeserializeSettings()
		{
			return JsonConvert.DeserializeObject<ProfileData>(Settings);
		}
	}

	public class ProfileData
	{
	    public List<Catalog> Catalogs { get; set; }
		public List<Form> Forms { get; set; }
		public List<SqlToTableParams> SqlToTableMappings { get; set; }
		public List<Profile> Profiles { get; set; }
		public List<CsvConfig> DataSyncSettings { get; set; }
		public string Mapping { get; set; }

		public BackupInfo BackupInfo { get; set; }
	}
}
