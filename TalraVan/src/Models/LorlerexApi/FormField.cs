/*
 * Describes a form field by id, type, name and optional code, and lets callers test it against a
 * FormFieldIdentity by code, id or name. FromMetadata builds one from import metadata, using its
 * LocalId as the Id.
 */
using Newtonsoft.Json;
using TalraVan.Models.Import;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TalraVan.Models.LorlerexApi
{
    public class FormField
    {
        public int Id { get; set; }
        public FormFieldType Type { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool? DueWithTime { get; set; }

        public static FormField FromMetadata(FieldMetaData fieldMetaData)
        {
            return new FormField
            {
                Id = fieldMetaData.LocalId,
                Name = fieldMetaData.Name,
                Code = fieldMetaData.Code,
                Type = (FormFieldType)fieldMetaData.FieldType,
            };
        }

        /// <summary>
        /// Kept out of both JSON and data-contract serialization. It yields the code identity
        /// first, and only when Code is non-empty, then the id identity, then the name identity.
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public IEnumerable<FormFieldIdentity> Identities
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Code))
                    yield return FormFieldIdentity.FromCode(this.Code);
                yield return FormFieldIdentity.FromId(this.Id);
                yield return FormFieldIdentity.FromName(this.Name);
            }
        }

        public bool Has(FormFieldIdentity identity) => Identities.Any(i => i == identity);

        public override string ToString()
        {
            // For example, "[5] Total(Number)".
            return $"[{this.Id}] {this.Name}({this.Type})";
        }
    }
}
