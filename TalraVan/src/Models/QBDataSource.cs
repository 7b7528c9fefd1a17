/*
 * Serializable list of data sources, each with an id, a name and an array of company files given
 * by a display name and a file name. The list container starts empty when built with new, and
 * every member is left out of the output while null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TalraVan.Models {
    [DataContract]
    public class QBDataSources {
        [DataMember(EmitDefaultValue = false)]
        public List<QBDataSource> DataSources { get; set; }

        public QBDataSources() {
            DataSources = new List<QBDataSource>();
        }
    }

    [DataContract]
    public class QBDataSource {
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public QBCompanyFile[] Files { get; set; }
    }

    [DataContract]
    public class QBCompanyFile {
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string FileName { get; set; }
    }
}
