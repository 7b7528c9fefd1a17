/*
 * Serializable pair of web app URLs, a base and a person profile template, built on
 * ServiceResponse; each is omitted while null.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models {
    [DataContract]
    public class WebAppLinks : ServiceResponse {
        [DataMember(EmitDefaultValue = false)]
        public string BaseUrl { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string PersonProfileUrlTemplate { get; set; }
    }
}
