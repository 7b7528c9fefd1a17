/*
 * Defines the JSON shape of an export step and turns each export rule's condition list into an
 * `ExportRuleCondition` tree. `JsonExportSettings` adds export options to the shared
 * `JsonBaseSettings`, and its `ExportRules` hold `JsonExportCondition` entries and column maps.
 * `ConvertCondition` recurses down the conditions, joining them with AND, and down each
 * condition's `Values`, joining them with OR. An empty list ends each chain. `JsonProperty` orders
 * fix where each key sits in the written JSON, and `DefaultValueHandling.Ignore` leaves out keys
 * that hold default values.
 */
using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
    /// <summary>
    /// Its orders 200–244 place these keys after the base class's `StepNo` (103) and `ResultUser`
    /// (105) and before the base scheduling and mapping keys (300–332).
    /// </summary>
    public class JsonExportSettings : JsonBaseSettings
    {
        [JsonProperty(Order = 200)]
        public string FilesPath { get; set; }


        [JsonProperty(Order = 201)]
        public string FileName { get; set; }

        [JsonProperty(Order = 202)]
        public string MovePath { get; set; }

        [JsonProperty(Order = 204)]
        public string Description { get; set; }
        [JsonProperty(Order = 206)]
        public string FromDate { get; set; }
        [JsonProperty(Order = 207)]
        public string ToDate { get; set; }

        /// <summary>
        /// With `DefaultValueHandling.Ignore` a false flag or a null value is not written, so only
        /// settings that are switched on show up in saved JSON; a missing key reads back as the
        /// default.
        /// </summary>
        [JsonProperty(Order = 208, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool CloseAfterExport { get; set; }
        [JsonProperty(Order = 209, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool ApproveAfterExport { get; set; }

        [JsonProperty(Order = 210)]
        public bool? SkipEmptyTableFooter { get; set; }

        /// <summary>
        /// These constants feed the `Order` of the next two attributes, placing `SkipColumnNames`
        /// and `CustomHeader` between `SkipEmptyTableFooter` (210) and `PayAccountNumber` (217).
        /// </summary>
        const int NAME_ORDER = 211;
        const int CUSTOM_HEADER_ORDER = 212;

        [JsonProperty(Order = NAME_ORDER, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool SkipColumnNames { get; set; }

        [JsonProperty(Order = CUSTOM_HEADER_ORDER)]
        public string[][] CustomHeader { get; set; }

        [JsonProperty(Order = 217, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PayAccountNumber { get; set; }

        [JsonProperty(Order = 218, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool SkipTaskValuesIfTableExists { get; set; }

        [JsonProperty(Order = 219, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string BatchNameTemplate { get; set; }

        [JsonProperty(Order = 220, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonSAPSettings SAPSettings { get; set; }

        [JsonProperty(Order = 221, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool SkipExportFiles { get; set; }

        [JsonProperty(Order = 222, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsUniqueCheck { get; set; }

        [JsonProperty(Order = 223, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DatabaseTable { get; set; }

        [JsonProperty(Order = 224, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] DatabaseTablePkColumns { get; set; }

        [JsonProperty(Order = 225, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultFieldId { get; set; }

        [JsonProperty(Order = 227, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultPaymentDateFieldId { get; set; }

        [JsonProperty(Order = 228, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultPaymentInfoFieldId { get; set; }

        [JsonProperty(Order = 229, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultTxnIDFieldId { get; set; }

        [JsonProperty(Order = 230, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultRemainingAmountFieldId { get; set; }

        [JsonProperty(Order = 231, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultPaidAmountFieldId { get; set; }

        [JsonProperty(Order = 232, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? QBBuildMemoType { get; set; }

        [JsonProperty(Order = 233, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? SourceTotalFieldId { get; set; }

        [JsonProperty(Order = 234, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? SourceDocumentFieldId { get; set; }

        [JsonProperty(Order = 235, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SplitTasksIntoSeparateFiles { get; set; }

        [JsonProperty(Order = 236, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IncludeFinishedTasks { get; set; }

        [JsonProperty(Order = 237, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? TimesheetFormat { get; set; }

        [JsonProperty(Order = 238, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool QuoteAllFields { get; set; }

        [JsonProperty(Order = 239, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool RemoveLastEmptyLine { get; set; }

        [JsonProperty(Order = 240, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public JsonOneSXMLDocumentSettings OneSXMLDocumentSettings { get; set; }

        [JsonProperty(Order = 241, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CatalogItemsDelimiter { get; set; }

        [JsonProperty(Order = 242, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CatalogItemColumnsDelimiter { get; set; }

        [JsonProperty(Order = 243, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string MultipleChoicesDelimiter { get; set; }

        [JsonProperty(Order = 244, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResultRefNumberFieldId { get; set; }

        /// <summary>
        /// Order 1000 is above every other order in this class and in the base class, so the rules
        /// array is written after all the settings.
        /// </summary>
        [JsonProperty(Order = 1000)]
        public JsonExportRule[] ExportRules { get; set; }
    }

    public class JsonExportRule
    {
        [JsonProperty(Order = 10000, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool NoBreak { get; set; }
        [JsonProperty(Order = 10001)]
        public string TableFooter { get; set; }   
        
        [JsonProperty(Order = 11000)]
        public JsonExportCondition[] Conditions { get; set; }
        
        [JsonProperty(Order = 12000)]
        public JsonColumnMap[] ColumnMap { get; set; }

        /// <summary>
        /// Passes this rule's own `Conditions` to the static overload; `index` skips that many
        /// leading conditions.
        /// </summary>
        public ExportRuleCondition ConvertCondition(int index = 0)
        {
            return ConvertCondition(Conditions, index);
        }

        /// <summary>
        /// Builds a right-nested AND chain, one link per condition from `index` onward, ending in
        /// `ExportConditionTrue`. For two conditions A and B the result is And(A', And(B', True)),
        /// where A' and B' come from `ConvertFieldCondition`.
        /// </summary>
        public static ExportRuleCondition ConvertCondition(JsonExportCondition[] conditions, int index = 0)
        {
            // A null array, or an index past the end, gives `ExportConditionTrue`; this ends the
            // recursion, and a rule with no conditions matches everything.
            if (conditions == null) return new ExportConditionTrue();
            if (index >= conditions.Length) return new ExportConditionTrue();

            return new ExportConditionAnd()
            {
                ConditionOne = ConvertFieldCondition(conditions, index),
                ConditionTwo = ConvertCondition(conditions, index + 1)
            };
        }

        /// <summary>
        /// Turns one condition into a right-nested OR over its `Values`, starting at `valueIndex`.
        /// For `Values` ["x", null] on field F the result is Or(F Equal "x", Or(F Any null,
        /// False)).
        /// </summary>
        static ExportRuleCondition ConvertFieldCondition(JsonExportCondition[] conditions, int conditionIndex, int valueIndex = 0)
        {
            var condition = conditions[conditionIndex];
            // `IsNotNull` takes precedence: a single NotNull test on the field is returned and
            // `Values` is not read.
            if (condition.IsNotNull) return new ExportFormValueConition()
            {
                LorlerexFieldName = condition.LorlerexField,
                LorlerexFieldId = condition.LorlerexFieldId,
                Relator = ExportRuleRelator.NotNull
            };
            // Ends the OR chain with `ExportConditionFalse`. A condition with null or empty
            // `Values` and no `IsNotNull` therefore never matches, which makes the whole AND chain
            // for the rule false.
            if (condition.Values == null || valueIndex >= condition.Values.Length) return new ExportConditionFalse();

            return new ExportConditionOr
            {
                ConditionOne = new ExportFormValueConition()
                {
                    LorlerexFieldName = condition.LorlerexField,
                    LorlerexFieldId = condition.LorlerexFieldId,
                    Relator = condition.Values[valueIndex] == null ? ExportRuleRelator.Any : ExportRuleRelator.Equal,
                    Value = condition.Values[valueIndex]
                },
                ConditionTwo = ConvertFieldCondition(conditions, conditionIndex, valueIndex + 1)
            };
        }
    }

    public class JsonExportCondition
    {
        [JsonProperty(Order = 30000)]
        public string LorlerexField { get; set; }
        [JsonProperty(Order = 30001, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsNotNull { get; set; }
        [JsonProperty(Order = 30004, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? LorlerexFieldId { get; set; }
        [JsonProperty(Order = 31000)]
        public string[] Values { get; set; }
        
    }
}
