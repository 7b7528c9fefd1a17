/*
 * A JSON task record with its id, creation and last change times, an optional last note id, the
 * current step and its fields, using snake_case names.
 */
using System;
using Newtonsoft.Json;

namespace TalraVan.Models.LorlerexApi
{
    public class RegisterFormTask
    {
        [JsonProperty("id")]
        public Int32 Id { get; set; }

        [JsonProperty("create_date")]
        public DateTime CreateDate { get; set; }

        [JsonProperty("last_modified_date")]
        public DateTime LastModifiedDate { get; set; }

        [JsonProperty("last_note_id")]
        public long? LastNoteId { get; set; }

        [JsonProperty("current_step")]
        public int CurrentStep { get; set; }

        [JsonProperty("fields")]
        public RegisterFormField[] Fields { get; set; }
    }
}
