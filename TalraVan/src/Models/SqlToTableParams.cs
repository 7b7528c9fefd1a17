/*
 * Data-contract parameters for filling a form's table field from an SQL query, with default values
 * omitted when serialized.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract()]
    public class SqlToTableParams
    {
        [DataMember(EmitDefaultValue = false)]
        public string ConnectionString { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ConnectionPlatform { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SqlQuery { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int FormId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int FieldId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ConnectionDescription ConnectionDescription { get; set; }

        public override bool Equals(object obj)
        {
            var otherParams = obj as SqlToTableParams;
            if (otherParams == null)
                return false;
            // Two instances are equal when their form and field ids match, whatever their
            // connection or query; anything not of this type is unequal.
            return otherParams.FormId == FormId && otherParams.FieldId == FieldId;
        }

        public override int GetHashCode()
        {
            // A constant hash keeps hashing consistent with that equality.
            return 1;
        }
    }
}
