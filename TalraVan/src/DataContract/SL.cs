/*
 * Declares connection settings, company records and a connection test result that also lists
 * companies. BuildSLErrorMessage in TestConnectionResultExtension reads that result's Code and
 * Message.
 */
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public class DynSLConnectionSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string Server { get; set; }

        /// <summary>
        /// An auth type equal to the enum's default is omitted and reads back as that default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public DynSLServerAuthType AuthType { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserLogin { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SystemDatabase { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CompanyId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CompanyName { get; set; }
    }

    [DataContract]
    public class DynSLCompanyInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Database { get; set; }
    }

    [DataContract]
    public class TestSLConnectionResult : TestConnectionResult
    {
        /// <summary>
        /// Adds the company list to the inherited Code and Message; a null list is left out of the
        /// payload.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public DynSLCompanyInfo[] Companies { get; set; }
    }
}
