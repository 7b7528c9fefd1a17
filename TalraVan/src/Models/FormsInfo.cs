/*
 * Data shape for a forms response: three dictionaries keyed by an int id, plus per-form step names
 * and a manager flag.
 */
using System.Collections.Generic;

namespace TalraVan.Models
{
    public class FormsResponse : ApiResponseBase {
        public Dictionary<int, string> Forms { get; set; }
        public Dictionary<int, FormInfo> FormsInfo { get; set; }
        public Dictionary<int, List<FieldMetaData>> Fields { get; set; }
    }

    public class FormInfo {
        public string[] StepNames;
        public bool IsManager;
    }
}
