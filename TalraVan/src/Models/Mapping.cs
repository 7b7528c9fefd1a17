/*
 * Pairs a tag name with a field id; equality looks only at FieldId and ignores TagName.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract()]
    public class Mapping
    {
        [DataMember()]
        public string TagName { get; set; }

        [DataMember()]
        public int FieldId { get; set; }

        public override bool Equals(object obj)
        {
            // A null or non-Mapping argument yields a null id, which never equals an int, so the
            // result is false.
            return FieldId == (obj as Mapping)?.FieldId;
        }

        public override int GetHashCode()
        {
            // A constant hash stays consistent with FieldId equality; all instances share one
            // bucket.
            return 1;
        }

        public override string ToString()
        {
            return string.Format("FieldId: {0}, TagName: {1}", FieldId, TagName);
        }
    }
}
