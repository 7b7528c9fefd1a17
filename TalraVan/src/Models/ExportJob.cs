/*
 * Holds one form's export settings, progress flags and retry state. ShouldRetry depends only on
 * NextRetryTime being set, not on RetryCount.
 */
using System;
using System.Runtime.Serialization;
using TalraVan.Models.Import;

namespace TalraVan.Models
{
    [DataContract]
    public class ExportJob : ICloneable
    {
        [DataMember]
        public int FormId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool InProgress { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Completed { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ExportSettings Settings { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int RetryCount { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? NextRetryTime { get; set; }

        public bool ShouldRetry => NextRetryTime.HasValue;

        /// <summary>
        /// The clone is shallow, so it shares the same Settings instance with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
