/*
 * Holds the configuration of one import job: a polymorphic DataSource, connection settings for
 * several external systems, field mappings, rules and scheduling values, all persisted as
 * data-contract members. Path, Delimiter and GetEncoding are not persisted; they forward to the
 * concrete DataSource, so what they return or throw depends on its runtime type. The static
 * BuildMappingForFormFields overloads pair form fields with external fields by code. The
 * attachment-path helpers resolve relative paths against FilesPath, and Clone gives a shallow
 * copy.
 */
using TalraVan.DataContract;
using TalraVan.Models.Import;
using TalraVan.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalraVan.Models.Import
{
    /// <summary>
    /// Import job settings stored through data contracts. EmitDefaultValue false omits null, false
    /// and zero values, and omitted members read back as their defaults.
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class BaseSettings : ICloneable
    {
        /// <summary>
        /// Not stored separately, because the value lives inside the CSV or folder source object
        /// and is persisted there.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        public string Path
        {
            get
            {
                // Only CSV and folder sources carry a path. Any other source falls back to the
                // user's Personal folder.
                switch (DataSource)
                {
                    // Type patterns never match null, so a null DataSource also reaches the
                    // default branch and yields the Personal folder.
                    case CsvDataSource csvSource:
                        return csvSource.Path;
                    // Folder sources can be read through this property but not written, since the
                    // setter accepts only CSV sources.
                    case FolderDataSource folderSource:
                        return folderSource.Path;
                    default:
                        return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
            }
            // Settable only for CSV sources. Any other source throws ArgumentException.
            set
            {
                // The is check is false for null, so a null DataSource throws here as well.
                if (!(DataSource is CsvDataSource csvSource))
                    throw new ArgumentException(nameof(DataSource));

                // Writes into the source object itself, so a copy made by Clone, which shares
                // DataSource, sees the new path too.
                csvSource.Path = value;
            }
        }

        /// <summary>
        /// There is no setter. Change the delimiter on the CsvDataSource directly.
        /// </summary>
        [System.Runtime.Serialization.IgnoreDataMember]
        public string Delimiter
        {
            get
            {
                // Valid only for CSV sources, like GetEncoding below.
                if (!(DataSource is CsvDataSource csvSource))
                    throw new ArgumentException(nameof(DataSource));

                // The CsvDataSource constructor replaces a null delimiter with the culture list
                // separator, but its Delimiter property can still be set to null later, so this
                // can return null.
                return csvSource.Delimiter;
            }
        }

        /// <summary>
        /// Throws ArgumentException for non-CSV sources. For CSV sources an unknown code page
        /// surfaces as JobAbortException from CsvDataSource.GetEncoding.
        /// </summary>
        public System.Text.Encoding GetEncoding()
        {
            if (!(DataSource is CsvDataSource csvSource))
                throw new ArgumentException(nameof(DataSource));

            // A blank code page on the source gives UTF-8 without a byte-order mark.
            return csvSource.GetEncoding();
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Id { get; set; }
        /// <summary>
        /// A new SyncId is built from Id on every read.
        /// </summary>
        public SyncId SyncId => new SyncId(Id);
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public IntegrationType IntegrationType { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Server { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Database { get; set; }
        /// <summary>
        /// Serialised with its concrete type, so Path, Delimiter and GetEncoding keep working after
        /// the settings are read back.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public DataSource DataSource { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Name { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string Description { get; set; }
        /// <summary>
        /// For int? members the default is null, not 0, so a value of 0 is still written and read
        /// back as 0. Only null is omitted.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public int? ResultUser { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string FilesPath { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string MovePath { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public bool MoveAttaches { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string ErrorPath { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public int? StepFieldValue { get; set; }
        /// <summary>
        /// Clone shares this array, so replacing an element through a copy also changes the
        /// original.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public RuleBase[] Rules { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public int? ScheduledPeriod { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public string[] ScheduledTimes { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public int? ErrorApprovalPerson { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public int? ReturnStepOnError { get; set; }
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public bool SkipOtherStepsRerequest { get; set; }
        /// <summary>
        /// Nullable, so three states survive a round trip: null is omitted, while false and true
        /// are both written.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)] public bool? ScheduledRealtime { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public GPSettings GPSettings { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] GPMapping { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] QBMapping { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string QBDataSourceId { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int? QBDataSourceFieldId { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string OneSDataSourceId { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] SAPB1Mapping { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public SAPB1ConnectionSettings SAPB1Settings { get; set; }
        
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public DorraRioConnectionSettings GOSettings { get; set; }
        
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] XMLMapping { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] GOMapping { get; set; }
        
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public ExternalSourceMapping[] FieldsMapping { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public CustomFieldMapping[] CustomFieldsMapping { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public DynSLConnectionSettings SLSettings { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string DataSourceId { get; set; }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int[] SyncManagers { get; set; }

        /// <summary>
        /// Returns null when the form or its field list is null, but an empty array when no codes
        /// match.
        /// </summary>
        public static ExternalSourceMapping[] BuildMappingForFormFields(Form form, ExtSourceField[] externalFields)
        {
            // The null-conditional makes a null form take this branch too, so callers can tell
            // missing input from an empty result.
            if (form?.Fields == null)
                return null;

            return BuildMappingForFormFields(form.Fields, externalFields);
        }

        public static ExternalSourceMapping[] BuildMappingForFormFields(IReadOnlyCollection<FieldMetaData> fields, ExtSourceField[] externalFields)
        {
            // The output follows the order of fields, not the order of externalFields.
            var mapping = new List<ExternalSourceMapping>();
            foreach(var field in fields)
            {
                // Fields without a code are never mapped. When several external fields share a
                // code, the first one wins.
                var fieldSetting = !String.IsNullOrEmpty(field.Code) ? externalFields.FirstOrDefault(m => m.FieldCode == field.Code) : null;
                // Unmatched fields are skipped. For example, fields coded "A", "" and "B" against
                // external codes "A" and "C" give one mapping, for "A".
                if (fieldSetting != null)
                    mapping.Add(new ExternalSourceMapping() { FieldId = field.LocalId, Table = fieldSetting.Table, TableField = fieldSetting.TableField });
            }
            // Returns an empty array, not null, when nothing matched.
            return mapping.ToArray();
        }

        /// <summary>
        /// Only relative paths are combined, and only when FilesPath is set. Rooted paths pass
        /// through unchanged.
        /// </summary>
        public bool CanTransformAttachmentPath(string path)
        {
            // For example, a UNC path such as "\\server\x.pdf" counts as rooted and is left alone,
            // and a FilesPath of only spaces disables the transform.
            return !System.IO.Path.IsPathRooted(path) && !string.IsNullOrWhiteSpace(FilesPath);
        }

        public string TryTransformAttachmentPath(string path)
        {
            // For example, FilesPath "C:\Files" and path "a\b.pdf" give "C:\Files\a\b.pdf".
            return CanTransformAttachmentPath(path) ? System.IO.Path.Combine(FilesPath, path) : path;
        }

        /// <summary>
        /// Shallow copy, so DataSource, Rules and the mapping arrays stay shared with the original.
        /// </summary>
        public virtual object Clone()
        {
            // SyncId is computed from Id on each read, so a copy's SyncId follows the copied Id
            // with no extra step.
            return MemberwiseClone();
        }


    }
}
