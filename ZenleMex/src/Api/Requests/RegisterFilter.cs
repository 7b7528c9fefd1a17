
/*
 * A filter pairing a field id and an operator with values, each value holding an optional field id
 * and step.
 */
using System.Web;

namespace ZenleMex.Api.Requests
{
    public class RegisterFilter
    {
        public int FieldId { get; set; }

        public OperatorId OperatorId { get; set; }

        public FormValueForRegister[] Values { get; set; }
    }
    public class FormValueForRegister
    {
        public int? FieldId { get; set; }
        public int? CurrentStep { get; set; }
    }
}
