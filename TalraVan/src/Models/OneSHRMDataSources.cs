/*
 * Holds a primary data source, extra data sources and an employee card mapping. GetDataSources
 * flattens the sources into one list, and ApplyDataSources splits such a list back, keeping order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    public class OneSHRMDataSources
    {
        [DataMember(EmitDefaultValue = false)]
        public OneSDataSource HRMDataSource { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public OneSDataSource[] AdditionalHRMDataSources { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public OneSHRMEmployeeCardMapping EmployeeCardMapping { get; set; }

        public List<OneSDataSource> GetDataSources()
        {
            // Never returns null; both unset gives an empty list, and null entries inside the
            // extra array are copied as-is.
            var allDataSources = new List<OneSDataSource>();
            if (HRMDataSource != null)
                allDataSources.Add(HRMDataSource);
            if (AdditionalHRMDataSources != null)
                allDataSources.AddRange(AdditionalHRMDataSources);
            return allDataSources;
        }

        public void ApplyDataSources(IReadOnlyCollection<OneSDataSource> dataSources)
        {
            // Null or empty clears both fields; one item leaves the extras null, not an empty
            // array; a, b, c gives primary a and extras b, c.
            HRMDataSource = dataSources != null && dataSources.Count > 0
                ? dataSources.First()
                : null;
            AdditionalHRMDataSources = dataSources != null && dataSources.Count > 1
                ? dataSources.Skip(1).ToArray()
                : null;
        }
    }
}
