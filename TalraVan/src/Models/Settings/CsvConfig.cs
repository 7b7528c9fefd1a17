/*
 * Form sync config stored as raw JSON text, with a cached JsonSettings parse; Config is the
 * source, and GetSettings parses it when the cache is empty.
 */
using TalraVan.Models.Import;
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace TalraVan.Models.Settings
{
    [DataContract()]
    public class CsvConfig
    {
        public CsvConfig(int formId, string configText, bool isSyncEnabled)
        {
            _settings = JsonConvert.DeserializeObject<JsonSettings>(configText);
            FormId = formId;
            IsSyncEnabled = isSyncEnabled;
            // Name comes from this first parse; the next line's Config assignment clears the
            // cache, so GetSettings parses the text again on its first call.
            Name = _settings?.Name;
            Config = configText;
        }

        [DataMember(EmitDefaultValue = false)]
        public int FormId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember]
        public bool IsSyncEnabled { get; set; }

        [DataMember]
        public DateTime? RealtimeNextRunTime { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Config
        {
            get { return _config; }
            set
            {
                // Dropping the cache makes the next GetSettings reflect the new text.
                _settings = null;
                _config = value;
            }
        }


        private string _config;
        private JsonSettings _settings;

        public JsonSettings GetSettings()
        {
            // A blank Config leaves the cache null, so GetSettings returns null.
            if (_settings == null)
                if (!String.IsNullOrWhiteSpace(Config))
                    _settings = JsonConvert.DeserializeObject<JsonSettings>(Config);
            return _settings;
        }

        public override string ToString()
        {
            return string.Format("FormId: {0}, Name: {1}", FormId, Name);
        }


        /// <summary>
        /// Kept out of both the data contract and JSON output.
        /// </summary>
        [IgnoreDataMember]
        [JsonIgnore]
        public bool NeedToRefresh { get; set; }
    }
}
