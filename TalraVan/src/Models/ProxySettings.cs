/*
 * Serializable proxy settings, with a server, a port kept as text, a login and a password, plus a
 * datacenter address and a scheme, built on ServiceResponse. Each member is left out of the output
 * while null.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models {
    [DataContract]
    public class ProxySettings : ServiceResponse {
        [DataMember(EmitDefaultValue = false)]
        public string Server { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Port { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string UserLogin { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string UserPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DatacenterAddress { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Scheme { get; set; }
    }
}
