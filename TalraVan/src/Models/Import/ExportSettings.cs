using System.IO;
using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Text.RegularExpressions;
    using DataContract;
    using Utils;

    /// <summary>
    /// Export settings for one sync: date filters, post-export approve/close steps, CSV layout and
    /// file naming, and the field links used by the accounting targets.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ExportSettings : BaseSettings
    {
        private static HashSet<char> _invalid;

        /// <summary>
        /// first date filter (created or modified) 
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string FromDate { get; set; }

        /// <summary>
        /// second date filter (created or modified) 
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ToDate { get; set; }

        /// <summary>
        /// Approve after export
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool ApproveAfterExport { get; set; }

        /// <summary>
        /// Close form after export
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool CloseAfterExport { get; set; }

        /// <summary>
        /// export csv to date processed and unique check
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsUniqueCheck { get; set; }

        /// <summary>
        /// You can specify a custom name for Csv export file
        /// That custom name overwrites setting "{ExportName} {FirstName} {LastName} {now:yyyy-MM-dd HH.mm.ss.fff}"
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string FileName { get; set; }

        /// <summary>
        /// Skip the footer of a table from Lorlerex
        /// </summary>        
        [DataMember(EmitDefaultValue = false)]
        public bool? SkipEmptyTableFooter { get; set; }

        /// <summary>
        /// Skip the header (column names) of a table from Lorlerex
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool SkipColumnNames { get; set; }

        /// <summary>
        /// Values to add in the beginning of each file
        /// Every string[] represent a line with entries separated by comma
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string[][] CustomHeader { get; set; }

        /// <summary>
        /// For CSV export to Bill.com
        /// A number that Bill.com ist providing to identify your chart-of-account
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string PayAccountNumber { get; set; }

        /// <summary>
        /// For CSV export to Bill.com
        /// informal managed batch title string
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string BatchNameTemplate { get; set; }

        /// <summary>
        /// For CSV export, works with export and approve task in one file.
        /// Enables a simple configuration to export the tableheader, the subsections and just one time
        /// the task values of the task/form.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool SkipTaskValuesIfTableExists { get; set; }

        /// <summary>
        /// For CSV export to SAP
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SAPConnectionSettings SAPSettings { get; set; }

        /// <summary>
        /// Skip the export of the files. Only run approve step.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool SkipExportFiles { get; set; }

        /// <summary>
        /// Database Table name
        /// This name can be used in the rules -> CopyValuesToDatabase.ToTable
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DatabaseTable { get; set; }

        /// <summary>
        /// Primary keys columns from 'DatabaseTable'
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string[] DatabaseTablePkColumns { get; set; }

        #region Bill.com Export

        [DataMember(EmitDefaultValue = false)]
        public int? SourceDocumentFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? SourceTotalFieldId { get; set; }


        // export links

        [DataMember(EmitDefaultValue = false)]
        public int? ResultFieldId { get; set; }
        /// <summary>
        /// The paid status field of the SAP paid-status check: the result field.
        /// </summary>
        [IgnoreDataMember]
        public int? PaidStatusFieldId { get => ResultFieldId; set => ResultFieldId = value; }
        /// <summary>
        /// A second field that the SAP paid-status check sets together with the paid status.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? ChangePaidStatusFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? ResultPaymentDateFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? ResultPaymentInfoFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? ResultTxnIDFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? ResultRefNumberFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? ResultRemainingAmountFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? ResultPaidAmountFieldId { get; set; }

        #endregion



        #region QBExport

        [DataMember(EmitDefaultValue = false)]
        public int? QBBuildMemoType { get; set; }

        #endregion

        [DataMember(EmitDefaultValue = false)]
        public string SplitTasksIntoSeparateFiles { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool IncludeFinishedTasks { get; set; }

        /// <summary>
        /// Returns every matching rule in order, stopping after the first matching rule whose
        /// BreakOnHit is set. Footer lookups see only rules with a TableFooter, and other lookups
        /// only rules without one. A footer lookup may return an empty list; any other lookup
        /// throws when nothing matches.
        /// </summary>
        public List<ExportRule> FindRule(string headerName, Dictionary<int, string> formValues, bool isTableFooter)
        {
            List<ExportRule> rules = new List<ExportRule>();
            foreach (ExportRule rule in Rules.OfType<ExportRule>()
                .Where(r => !(isTableFooter && r.TableFooter == null))
                .Where(r => !(!isTableFooter && r.TableFooter != null)))
            {
                if (rule.Condition.Check(headerName, formValues))
                {
                    rules.Add(rule);
                    if (rule.BreakOnHit)
                    {
                        break;
                    }
                }
            }

            if (!isTableFooter && rules.Count == 0)
            {
                throw new IndexOutOfRangeException("Not found");
            }

            return rules;
        }

        public string GetFileName(DateTime now, string firstName, string lastName)
        {
            try
            {
                // Positional arguments must match the indexes GetFormat produces: 0 now, 1
                // firstName, 2 lastName, 3 export name. With the default pattern and Name "Exp",
                // this gives "Exp A B " plus the timestamp plus ".csv".
                string safeFileName = string.Format(GetFormat(), now, firstName, lastName, Name ?? "")
                    + "." + GetExtension();
                // Invalid characters are replaced only after formatting, so a name or pattern
                // containing a path separator becomes '_' rather than creating a folder.
                return RemoveInvalid(safeFileName);
            }
            catch (Exception)
            {
                // Any format error, such as an unknown placeholder or a bad format specifier,
                // falls back to this fixed name instead of failing the export.
                return "InvalidFileName";
            }
        }

        public string GetExtension() => "csv";
        
        private string RemoveInvalid(string result)
        {
            // The set is shared by all instances and built on first use from both invalid-name and
            // invalid-path characters.
            if (_invalid == null)
            {
                _invalid = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
                _invalid.UnionWith(System.IO.Path.GetInvalidPathChars());
            }

            StringBuilder safeFileName = new StringBuilder();

            foreach (char ch in result)
            {
                safeFileName.Append(_invalid.Contains(ch) ? '_' : ch);
            }

            return safeFileName.ToString();
        }

        /// <summary>
        /// Rewrites named placeholders in FileName into string.Format indexes, so
        /// "{ExportName}_{now:yyyyMMdd}" becomes "{3}_{0:yyyyMMdd}". An empty or whitespace
        /// FileName uses the default layout, which is already indexed.
        /// </summary>
        private string GetFormat()
        {
            string formatFile = FileName;
            if (string.IsNullOrWhiteSpace(formatFile))
            {
                formatFile = "{3} {1} {2} {0:yyyy-MM-dd HH.mm.ss.fff}";
            }

            StringBuilder sb = new StringBuilder();
            // Matches "{word}" and "{word:"; the trailing '}' or ':' is kept, so a format
            // specifier after the colon passes through unchanged.
            Regex rg = new Regex(@"{(\w+)[}:]");
            Match match = rg.Match(formatFile);
            int last = 0;
            while (match.Success)
            {
                // Matching is case-insensitive because the matched text is lowercased. An unknown
                // placeholder is copied back lowercased and later makes string.Format throw, which
                // yields "InvalidFileName".
                string matchValue = match.Value.ToLower();
                string variable = matchValue.Substring(0, matchValue.Length - 1);
                sb.Append(formatFile, last, match.Index - last);

                if (variable == "{now")
                {
                    sb.Append("{0" + matchValue[matchValue.Length - 1]);
                }
                else if (variable == "{firstname")
                {
                    sb.Append("{1" + matchValue[matchValue.Length - 1]);
                }
                else if (variable == "{lastname")
                {
                    sb.Append("{2" + matchValue[matchValue.Length - 1]);
                }
                else if (variable == "{exportname")
                {
                    sb.Append("{3" + matchValue[matchValue.Length - 1]);
                }
                else
                {
                    sb.Append(matchValue);
                }

                // This uses the length of the original match, which equals the lowercased text, so
                // copying resumes right after the '}' or ':'.
                last = match.Index + matchValue.Length;
                match = match.NextMatch();
            }

            // Copies whatever text follows the last placeholder, or the whole pattern if there
            // were none.
            sb.Append(formatFile, last, formatFile.Length - last);

            return sb.ToString();
        }

        /// <summary>
        /// Collects every violation into one message instead of stopping at the first; the result
        /// is valid only when the message stays blank.
        /// </summary>
        public bool ValidateSettings(out string errorMessage)
        {
            errorMessage = string.Empty;

            // Finished tasks cannot also be approved or closed after export, so each of these
            // combinations adds an error.
            if (IncludeFinishedTasks)
            {
                if (ApproveAfterExport)
                    errorMessage = string.Format(Resources.SyncText.MutuallyExclusiveSettings,
                        nameof(ApproveAfterExport), nameof(IncludeFinishedTasks));

                if (CloseAfterExport)
                    errorMessage += string.Format(Resources.SyncText.MutuallyExclusiveSettings,
                        nameof(CloseAfterExport), nameof(IncludeFinishedTasks));
            }

            // Approving needs StepFieldValue, which holds the step to move the task to.
            if (ApproveAfterExport && StepFieldValue == null)
                errorMessage += $"Setting {nameof(ApproveAfterExport)} requires {nameof(StepFieldValue)} to be specified.";
            
            return string.IsNullOrWhiteSpace(errorMessage);
        }
        
        #region 1C export

        [DataMember(EmitDefaultValue = false)]
        public int? TimesheetFormat { get; set; }

        #endregion

        [DataMember(EmitDefaultValue = false)]
        public bool QuoteAllFields { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public bool RemoveLastEmptyLine { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public OneSXMLDocumentSettings OneSXMLDocumentSettings { get; set; }


        
        /// <summary>
        /// The character(s) use to split the values of the Catalog items of a form
        /// If *Delimiter is not set and IsCompoundCatalogItem=true, the single items of a compound catalog item will be split with a ','.
        /// </summary>        
        [DataMember(EmitDefaultValue = false)]
        public string CatalogItemsDelimiter { get; set; }

        /// <summary>
        /// The character(s) use to split the values (column-wise) of the Catalog items of a form
        /// </summary>        
        [DataMember(EmitDefaultValue = false)]
        public string CatalogItemColumnsDelimiter { get; set; }

        /// <summary>
        /// The character(s) use to split the values of the Multiple Choics field of a form
        /// </summary>        
        [DataMember(EmitDefaultValue = false)]
        public string MultipleChoicesDelimiter { get; set; }
    }
}
