/*
 * Describes forms for the data contract and Json.NET: a form's id, name, step names and list of
 * field descriptors. FieldMetaData can be matched against a FormFieldIdentity by code, local id or
 * name through its lazily built Identities sequence. Its equality compares only structural fields,
 * and ToString renders a compact one-line label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using TalraVan.Models.Import;

namespace TalraVan.Models
{
    [DataContract]
    public class Form
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public List<FieldMetaData> Fields { get; set; }

        /// <summary>
        /// With EmitDefaultValue = false, a false value is dropped from the output, so readers must
        /// treat a missing member as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsManager { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string[] StepNames { get; set; }
    }

    [DataContract]
    public class FieldMetaData
    {
        /// <summary>
        /// A LocalId of 0 is dropped from serialized output, just as NumberDecimals and Index are
        /// when they are 0.
        /// </summary>
        [DataMember (EmitDefaultValue=false)]
        public int LocalId { get; set; }
        [DataMember (EmitDefaultValue=false)] 
        public int? ParentId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool IsTable { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public FieldTypeId FieldType { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int Index { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? CatalogId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Code { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int NumberDecimals { get; set; }

        [JsonIgnore]
        [IgnoreDataMember]
        public IEnumerable<FormFieldIdentity> Identities
        {
            // Iterator block, so the sequence is rebuilt on every enumeration and reflects the
            // current Code, LocalId and Name. The code identity comes first and only when Code is
            // non-empty; the id and name identities are always yielded, even when Name is null.
            get
            {
                if (!string.IsNullOrEmpty(Code))
                    yield return FormFieldIdentity.FromCode(Code);
                yield return FormFieldIdentity.FromId(LocalId);
                yield return FormFieldIdentity.FromName(Name);
            }
        } 

        public bool Has(FormFieldIdentity identity)
        {
            // Tries each identity in turn and stops at the first match, using FormFieldIdentity's
            // == operator.
            return Identities.Any(i => i == identity);
        }

        public override bool Equals(object obj)
        {
            // Only IsTable, FieldType, Name, LocalId, ParentId and Index take part, so two
            // descriptors that differ only in CatalogId, Code or NumberDecimals compare equal.
            if (obj is FieldMetaData info
                && info.IsTable == IsTable
                && info.FieldType == FieldType
                && info.Name == Name
                && info.LocalId == LocalId
                && info.ParentId == ParentId
                && info.Index == Index)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Every instance returns the same hash, so it stays consistent with Equals, and hashed
            // collections separate entries only through Equals.
            return 1;
        }

        public override string ToString()
        {
            // LocalId is right-aligned to width 2. For example, LocalId 5, Name "Total", IsTable
            // true and ParentId 3 give "[ 5] Total (Table) ParentId: 3".
            return $"[{LocalId,2}] {Name}{(IsTable ? " (Table)" : "")}{(ParentId.HasValue ? $" ParentId: {ParentId}" : "")}";
        }
    }
}
