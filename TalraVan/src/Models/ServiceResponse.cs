/*
 * Base reply for service calls, reporting whether a connection exists and whether several UIs were
 * found.
 */
using System.Runtime.Serialization;

// ReSharper disable InconsistentNaming

namespace TalraVan.Models
{
    [DataContract]
    public class ServiceResponse
    {
        /// <summary>
        /// DataContractSerializer does not run constructors, so after deserializing, Connected
        /// comes only from the payload.
        /// </summary>
        public ServiceResponse()
        {
            Connected = true;
        }

        [DataMember]
        public bool Connected { get; set; }

        [DataMember]
        public bool MultipleUIFound { get; set; }
    }
}
