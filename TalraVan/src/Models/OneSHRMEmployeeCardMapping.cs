/*
 * Pairs a form id with external mappings; IsFilled needs an id and at least one mapping, and a
 * null array counts as unfilled.
 */
using System.Runtime.Serialization;
using TalraVan.DataContract;

namespace TalraVan.Models
{
    [DataContract]
    public class OneSHRMEmployeeCardMapping
    {
        [DataMember(EmitDefaultValue = false)]
        public int? FormId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] Mapping { get; set; }

        public bool IsFilled()
        {
            return FormId.HasValue && Mapping?.Length > 0;
        }
    }
}
