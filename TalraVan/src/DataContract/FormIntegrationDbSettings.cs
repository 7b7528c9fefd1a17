/*
 * Declares settings for pulling form and table field values from a database through configured SQL
 * queries. Each query has its own result column names and texts for unexpected row counts. A
 * separate type holds the settings for waiting on imported data.
 */
using System.Runtime.Serialization;
using Connector.Client;
using TalraVan.Exceptions;

namespace TalraVan.DataContract
{
    [DataContract]
    public class OraDbSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string DataSource { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserLogin { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserPassword { get; set; }

        /// <summary>
        /// Nullable, so an unset value is omitted and reads back as null rather than as the enum's
        /// default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PlatformBitness? PratformBitness { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public OraDbQuerySettings FormFieldsQuerySettings { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public OraDbQuerySettings TableFieldsQuerySettings { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] FieldMapping { get; set; }
    }

    [DataContract]
    public class OraDbQuerySettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string SqlQuery { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] ColumnNames { get; set; }

        /// <summary>
        /// Texts kept alongside the query for the cases of zero result rows and of more than one
        /// row.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string NoResultRowsError { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string MultipleResultRowsError { get; set; }
    }

    [DataContract]
    public class WaitForDataSettings
    {
        /// <summary>
        /// A null period is omitted from the payload.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? PeriodToWaitForDataToBeImported { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public WaitForDataTimeoutAction WaitForDataTimeoutAction { get; set; }
    }
}
