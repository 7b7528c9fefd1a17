/*
 * Data-contract settings for exporting a form to a path on a schedule of days and a time, with
 * last and next run times. Every member omits its default value when serialized, so false, zero
 * and null are left out.
 */
using TalraVan.Models.LorlerexApi;
using System;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract()]
    public class ExcelExportSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public Int32 FormId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public String PathToExport { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Boolean ExportActive { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Int32 ExportDays { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Time ExportTime { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? LastRun { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime NextRun { get; set; }
    }
}
