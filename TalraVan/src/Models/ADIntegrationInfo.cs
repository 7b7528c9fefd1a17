/*
 * Defines serializable settings and live progress for a directory user import: a directory path
 * and account, per-field attribute mappings, excluded addresses, property-matching exclusion
 * rules, group filters and job counters. All three classes opt in through DataContract, so only
 * members marked DataMember are serialized. Most members omit default values. The exception rule's
 * two strings are written even when null. InProgress is marked JsonIgnore, so Json.NET skips it
 * while the data contract serializer still writes it when true.
 */
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace TalraVan.Models
{
    [DataContract]
    public class ADIntegrationInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public string LdapPath { get; set; }
        /// <summary>
        /// Nullable, so only null is omitted and an explicit 0 is still written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? SampleUsersCount { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string UserName { get; set; }
        /// <summary>
        /// Each mapping pairs a source property name with an integer array; an unset mapping is
        /// null and left out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo MailMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo FirstNameMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo MiddleNameMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo LastNameMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo NativeFirstNameMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo NativeLastNameMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo PositionMapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department1Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department2Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department3Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department4Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department5Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department6Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department7Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department8Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department9Mapping { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ADIntegrationMappingInfo Department10Mapping { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] ExceptionEmails { get; set; }

        /// <summary>
        /// Rules are matched on a property name and a value; RegexCache lets a compiled pattern be
        /// kept on the rule between uses.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ADExceptionRule[] ExceptionRules { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] FilterGroups { get; set; }

        /// ==========================
        /// Progress and other info
        /// ==========================
        [DataMember(EmitDefaultValue = false)]
        [JsonIgnore]
        public bool InProgress { get; set; }
        /// <summary>
        /// Non-nullable with EmitDefaultValue false, so a count of 0 is not written and a reader
        /// falls back to 0 anyway; Completed and SecondsElapsed behave the same.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Total { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int Completed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public System.DateTime? StartingDate { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int SecondsElapsed { get; set; }
        /// <summary>
        /// False is omitted, so only a pending cancel appears in serialized output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool CancelRequest { get; set; }

    }

    [DataContract]
    public class ADIntegrationMappingInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public string PropertyName { get; set; }
        /// <summary>
        /// Null or empty arrays are handled by the consumer; null is not serialized here.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int[] Words { get; set; }
    }

    [DataContract]
    public class ADExceptionRule
    {
        /// <summary>
        /// EmitDefaultValue true keeps the key in output even when the value is null.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public string PropName { get; set; }
        [DataMember(EmitDefaultValue = true)]
        public string Value { get; set; }
        /// <summary>
        /// Has no DataMember and is JsonIgnore, so neither serializer writes it, and after
        /// deserialization it is null until set again.
        /// </summary>
        [JsonIgnore]
        public Regex RegexCache { get; set; }
    }
}
