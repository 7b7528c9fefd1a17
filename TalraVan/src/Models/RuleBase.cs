/*
 * Base for import and export rules, holding their column maps.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using TalraVan.Models.Import;

namespace TalraVan.Models
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(ImportRule))]
    [KnownType(typeof(ExportRule))] 
    public class RuleBase : ICloneable
    {
        [DataMember(EmitDefaultValue = false)]
        public ColumnMap[] Map { get; set; }

        public object Clone()
        {
            var result = (RuleBase)MemberwiseClone();
            // Each map is cloned so the copy's maps can be edited without touching the original. A
            // null Map stays null.
            result.Map = Map?.Select(x => (ColumnMap)x.Clone()).ToArray();
            return result;
        }
    }
}
