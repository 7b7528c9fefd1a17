using Newtonsoft.Json;
using TalraVan.Models.Import;
using System;
using System.Runtime.Serialization;

namespace TalraVan.Models.Settings
{
	/// <summary>
	/// One sync configuration of a form. Setting Config parses the JSON and also fills SyncIdValue
	/// and Name from it.
	/// </summary>
	[DataContract]
	public class SyncConfig
	{
		private string _config; 
		private JsonSettings _settings;

		public SyncConfig(int formId, string configText, bool isSyncEnabled)
		{
			Config = configText;
			FormId = formId;
			IsSyncEnabled = isSyncEnabled;
		}
		
		[DataMember(EmitDefaultValue = false)]
		public int FormId { get; set; }
		
		[DataMember(Name = "SyncId", EmitDefaultValue = false)]
		public string SyncIdValue { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Name { get; set; }

		[DataMember]
		public bool IsSyncEnabled { get; set; }

		/// <summary>
		/// Время следующего запуска синхронизации при Realtime интеграции
		/// </summary>
		[DataMember]
		public DateTime? RealtimeNextRunTime { get; set; }
		
		[DataMember(EmitDefaultValue = false)]
		public string Config
		{
			get { return _config; }
			set
			{
				// The cache is cleared first so that GetSettings parses the new text. Empty or
				// whitespace text leaves _settings null, and then Name is set to null.
				_settings = null;
				_config = value; 
				GetSettings();
				Name = _settings?.Name;
			}
		}

		/// <summary>
		/// Builds a new SyncId on each call, which Fill uses for its comparisons.
		/// </summary>
		public SyncId SyncId => new SyncId(SyncIdValue);

		public bool NeedToRefresh { get; set; }

		public JsonSettings GetSettings()
		{
			if (_settings == null && !string.IsNullOrWhiteSpace(Config))
			{
				_settings = JsonConvert.DeserializeObject<JsonSettings>(Config);
				SyncIdValue = _settings.Id;
			}

			return _settings;
		}

		public override string ToString()
		{
			return $"FormId: {FormId}, SyncId: {SyncId}, Name: {Name}";
		}
	}
}
