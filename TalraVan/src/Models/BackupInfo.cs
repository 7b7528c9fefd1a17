/*
 * Carries backup run state for data-contract serialization: progress counters, target path, start
 * time as text, a with-files flag, a message, elapsed seconds and a machine id. Every member omits
 * defaults, so zero counters, false flags and null strings are left out of the output.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    public class BackupInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public bool InProgress { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int Completed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int Total { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Path { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string StartingDate { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool WithFiles { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int SecondsElapsed { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MachineId { get; set; }
    }
}
