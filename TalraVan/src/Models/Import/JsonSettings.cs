/*
 * Converts a sync configuration that Json.NET reads from JSON into the runtime ImportSettings and
 * ExportSettings models, and offers static helpers that turn runtime mapping and connection
 * objects back into their JSON forms. GetImportSettings and GetExportSettings first check for a
 * top-level ColumnMap. If one is present, they fold it into a single rule and write it back into
 * the ImportSettings or ExportSettings property. They then copy each option across and call the
 * private Build* helpers, which mostly return null for null input. Rule lists pass through
 * ConverImportRules or ConverExportRules, and both force the last rule to always match.
 * GetJsonSettingsId reads only the Id from raw JSON and returns null instead of throwing.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TalraVan.DataContract;

namespace TalraVan.Models.Import
{
   /// <summary>
   /// Root object of one configuration as Json.NET reads and writes it. Top-level values such as
   /// Id, Name, Path, Delimiter, Encoding and SyncManagers feed both conversions, while
   /// ImportSettings and ExportSettings hold the options for one direction each.
   /// </summary>
   public class JsonSettings
   {
       /// <summary>
       /// No Order is set here, and Json.NET sorts unordered properties ahead of ordered ones, so
       /// Id is written first. GetJsonSettingsId reads only this value.
       /// </summary>
       [JsonProperty]
       public string Id { get; set; }
       [JsonProperty(Order = 1)]
       public string Name { get; set; }
       [JsonProperty(Order = 3)]
       public string Path { get; set; }
       [JsonProperty(Order = 4)]
       public string Delimiter { get; set; }
       [JsonProperty(Order = 5)]
       public string Encoding { get; set; }
       /// <summary>
       /// DefaultValueHandling.Ignore leaves this out of written JSON while it holds the enum's
       /// default value. Server, Database and SyncManagers below are likewise omitted while null.
       /// GetImportSettings and GetExportSettings cast the value straight to IntegrationType, so
       /// the two enums must keep matching numeric values.
       /// </summary>
       [JsonProperty(Order = 7, DefaultValueHandling = DefaultValueHandling.Ignore)]
       public JsonIntegrationType IntegrationType { get; set; }
       [JsonProperty(Order = 8, DefaultValueHandling = DefaultValueHandling.Ignore)]
       public string Server { get; set; }
       [JsonProperty(Order = 9, DefaultValueHandling = DefaultValueHandling.Ignore)]
       public string Database { get; set; }
       [JsonProperty(Order = 10, DefaultValueHandling = DefaultValueHandling.Ignore)]
       public int[] SyncManagers { get; set; }
       /// <summary>
       /// Read only by GetDataSource on the import side, where a non-blank ConnectionString selects
       /// an ODBC source. Export ignores it and always builds a CSV source from Path.
       /// </summary>
       [JsonProperty(Order = 100)]
       public JsonDataSource DataSource { get; set; }
       /// <summary>
       /// Top-level column map. When non-null, GetImportSettings and GetExportSettings each replace
       /// their settings property with one built around this map, so whatever ImportSettings or
       /// ExportSettings the JSON held is discarded.
       /// </summary>
       [JsonProperty(Order = 1000)]
       public JsonColumnMap[] ColumnMap { get; set; }
       [JsonProperty(Order = 2000)]
       public JsonImportSettings ImportSettings { get; set; }
       [JsonProperty(Order = 3000)]
       public JsonExportSettings ExportSettings { get; set; }

       /// <summary>
       /// Private and without JsonProperty, so Json.NET neither reads nor writes it. Nothing in
       /// this class sets it, and GetImportSettings only copies its current value into the result.
       /// </summary>
       private string ConfigPath { get; set; }

       /// <summary>
       /// Parameterless constructor that Json.NET can use before filling the properties from JSON.
       /// </summary>
       public JsonSettings()
       {
       }

       /// <summary>
       /// Builds the runtime import model, or returns null when neither ColumnMap nor
       /// ImportSettings is present. It has a side effect: with a ColumnMap it overwrites the
       /// ImportSettings property. Any exception thrown while building is logged rather than
       /// rethrown. When that happens, the caller gets null if the failure came during
       /// construction, or the built object with FilesPath unresolved if it came during path
       /// resolution.
       /// </summary>
       public ImportSettings GetImportSettings()
       {
           // Past this check, at least one of the two is non-null, and after the ColumnMap block
           // ImportSettings is always set. GetDataSource and the initializer below rely on that.
           if (ColumnMap == null && ImportSettings == null)
               return null;
           ImportSettings result = null;
           try
           {
               //check deprecated settings
               if (ColumnMap != null)
               {
                   // With a ColumnMap, this object replaces any ImportSettings from the JSON.
                   // Repeated calls rebuild it the same way. FilesPath becomes the whole formatted
                   // Path, file name included, not its folder; a rooted Path is then left
                   // unchanged by the relative-path step below.
                   ImportSettings = new JsonImportSettings
                   {
                       FilesPath = FormatPath(Path),
                       ImportRules = new[]
                       {
                           new JsonImportRule
                           {
                               // This rule is the only one, so ConverImportRules overwrites the
                               // condition it produces with an always-true one. The CsvColumn
                               // value therefore does not decide whether the rule matches.
                               CsvColumn = "???",
                               Values = null,
                               ColumnMap = ColumnMap
                           }
                       }
                   };
               }
               // The object initializer assigns result only after every member is built, so a
               // throw in any Build* call leaves result null. CreateNewTask is on unless
               // explicitly false, while JustImportWithTables and SkipDuplications are on only
               // when explicitly true. WaitForDataToBeImported turns on when either its own flag
               // is set or a WaitForDataSettings block exists. A null SyncManagers becomes an
               // empty array.
               result = new ImportSettings
               {
                   IntegrationType = (IntegrationType)IntegrationType,
                   Id = Id,
                   DataSource = GetDataSource(),
                   ConfigPath = ConfigPath,
                   Name = Name,
                   Database = Database,
                   Description = ImportSettings.Description,
                   CreateNewTask = ImportSettings.CreateNewTask != false,
                   JustImportWithTables = ImportSettings.JustImportWithTables == true,
                   SkipDuplications = ImportSettings.SkipDuplications == true,
                   UseSearchTask = ImportSettings.UseSearchTask,
                   JustImport = ImportSettings.JustImport,
                   SyncExistingTasks = ImportSettings.SyncExistingTasks,
                   UseTaskIdSearch = ImportSettings.UseTaskIdSearch,
                   FilesPath = ImportSettings.FilesPath ?? "",
                   MovePath = ImportSettings.MovePath,
                   MoveAttaches = ImportSettings.MoveAttaches,
                   ErrorPath = ImportSettings.ErrorPath,
                   StepFieldValue = ImportSettings.StepNo,
                   CoordinatorId = ImportSettings.CoordinatorId,
                   PkFields = ImportSettings.PkFields,
                   TablePkFields = ImportSettings.TablePkFields,
                   NoCsvHeaders = ImportSettings.NoCsvHeaders,
                   // A RuleBase[] proper: Mono's DataContractSerializer cannot write an ImportRule[] held in a RuleBase[] member.
                   Rules = ConverImportRules(ImportSettings.ImportRules).ToArray<RuleBase>(),
                   ResultUser = ImportSettings.ResultUser,
                   ScheduledTimes = ImportSettings.ScheduledTimes,
                   ScheduledPeriod = ImportSettings.ScheduledPeriod,
                   ScheduledRealtime = ImportSettings.ScheduledRealtime,
                   ErrorApprovalPerson = ImportSettings.ErrorApprovalPerson,
                   ReturnStepOnError = ImportSettings.ReturnStepOnError,
                   SkipOtherStepsRerequest = ImportSettings.SkipOtherStepsRerequest,
                   SAPSettings = BuildSAPSettings(ImportSettings.SAPSettings),
                   SAPMapping = BuildSAPMapping(ImportSettings.SAPMapping),
                   GPSettings = BuildGPSettings(ImportSettings.GPSettings),
                   GPMapping = BuildGPMapping(ImportSettings.GPMapping),
                   QBMapping = BuildQBMapping(ImportSettings.QBMapping),
                   QBDataSourceId = ImportSettings.QBDataSourceId,
                   QBDataSourceFieldId = ImportSettings.QBDataSourceFieldId,
                   OneSDataSourceId = ImportSettings.OneSDataSourceId,
                   DataSourceId = ImportSettings.DataSourceId,
                   SAPB1Settings = BuildSAPB1Settings(ImportSettings.SAPB1Settings),
                   SAPB1Mapping = BuildSAPB1Mapping(ImportSettings.SAPB1Mapping),
                   FieldsMapping = BuildFieldsMapping(ImportSettings.FieldsMapping),
                   SourceNumberFieldId = ImportSettings.SourceNumberFieldId,
                   SourceNumberSource = ImportSettings.SourceNumberSource,
                   MatchSkipCheckReceiptOpenQuantity = ImportSettings.MatchSkipCheckReceiptOpenQuantity,
                   OraDbSettings = BuildOraDbSettings(ImportSettings.OraDbSettings),
                   MySQLDbSettings = BuildMySQLDbSettings(ImportSettings.MySQLDbSettings),
                   PostgreSQLDbSettings = BuildPostgreSQLDbSettings(ImportSettings.PostgreSQLDbSettings),
                   WaitForDataToBeImported = ImportSettings.WaitForDataToBeImported || ImportSettings.WaitForDataSettings != null,
                   WaitForDataSettings = BuildWaitForDataSettings(ImportSettings.WaitForDataSettings),
                   CloseAfterImport = ImportSettings.CloseAfterImport,
                   ApproveAfterImport = ImportSettings.ApproveAfterImport,
                   MatchLogicByInvoiceTotal = ImportSettings.MatchLogicByInvoiceTotal,
                   MatchMultipleGRDocs = ImportSettings.MatchMultipleGRDocs,
                   IncludePOItemHistoryData = ImportSettings.IncludePOItemHistoryData,
                   SyncManagers = SyncManagers ?? Array.Empty<int>()
               };
               // FilesPath is never null here because of the "" fallback, so the null check only
               // guards later edits. A relative folder is resolved against the folder of the
               // formatted Path and given a trailing backslash. For example, Path
               // "D:\\data\\orders.csv" with FilesPath "incoming" gives "D:\\data\\incoming\\". An
               // empty FilesPath gives "D:\\data\\". If Path is null, GetDirectoryName yields
               // null, "" is used instead, and the relative folder stays relative.
               if (result.FilesPath != null && !System.IO.Path.IsPathRooted(result.FilesPath))
                   result.FilesPath = FormatPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FormatPath(Path)) ?? "", result.FilesPath)) + "\\";
           }
           catch (Exception ex)
           {
               // The message is the localized config-load text followed by the exception message.
               // Execution continues to the return below.
               TalraVan.Logging.Logger.Error(ex, TalraVan.Resources.SyncText.ErrorWhileLoadConfig + " " + ex.Message);
           }
           // Null here means one of two things: the early exit found nothing to convert, or the
           // initializer threw.
           return result;
       }

       /// <summary>
       /// Picks the import source in a fixed order: folder import, then ODBC, then CSV.
       /// ImportSettings must already be non-null. GetImportSettings guarantees that before calling
       /// here.
       /// </summary>
       private DataSource GetDataSource()
       {
           // The folder source receives Path as written, without FormatPath, so date placeholders
           // are not substituted for it.
           if (this.ImportSettings.ImportFolder)
               return (DataSource)new FolderDataSource(this.ImportSettings.FilesField, this.Path, this.ImportSettings?.TodayField);
           // A null, empty or whitespace-only ConnectionString falls through to CSV. Only the CSV
           // branch expands date placeholders in Path.
           return !string.IsNullOrWhiteSpace(this.DataSource?.ConnectionString) ? (DataSource)new OdbcDataSource(this.DataSource.ConnectionString, this.DataSource.PartitionQuery, this.DataSource.Query, this.DataSource.Platform) : (DataSource)new CsvDataSource(this.FormatPath(this.Path), this.Delimiter, this.Encoding);
       }

       /// <summary>
       /// Substitutes today's date into three literal, case-sensitive tokens. "{Today}" and
       /// "{Today:dd.mm.yyyy}" both become day.month.year with two-digit day and month, and
       /// "{Today:yyyymmdd}" becomes eight digits in year, month, day order. A null path stays
       /// null. Any other token text is left as it is.
       /// </summary>
       private string FormatPath(string path) => path?.Replace("{Today}", DateTime.Today.ToString("dd.MM.yyyy")).Replace("{Today:dd.mm.yyyy}", DateTime.Today.ToString("dd.MM.yyyy")).Replace("{Today:yyyymmdd}", DateTime.Today.ToString("yyyyMMdd"));

       /// <summary>
       /// Converts each JSON rule into an ImportRule, keeping their order, which presumably decides
       /// which rule is tried first.
       /// </summary>
       private ImportRule[] ConverImportRules(JsonImportRule[] importRules)
       {
           // Returns an empty array, not null, so callers can enumerate the result without a null
           // check.
           if (importRules == null)
               return new ImportRule[0];
           ImportRule[] importRuleArray = new ImportRule[importRules.Length];
           for (int index = 0; index < importRules.Length; ++index)
               importRuleArray[index] = new ImportRule()
               {
                   Condition = importRules[index].ConvertCondition(),
                   Map = JsonColumnMap.ConvertMap(importRules[index].ColumnMap)
               };
           // The last rule's converted condition is replaced with an always-true one, so it acts
           // as the catch-all. With three rules, rules 0 and 1 keep their own conditions and rule
           // 2 matches everything. A single rule, as in the ColumnMap case, always matches.
           if (importRuleArray.Length > 0)
               importRuleArray[importRuleArray.Length - 1].Condition = new ImportRuleCondition()
               {
                   Relator = ImportRuleRelator.True
               };
           return importRuleArray;
       }

       /// <summary>
       /// Export counterpart of GetImportSettings with the same null exit and the same ColumnMap
       /// override of the ExportSettings property. Unlike the import path, nothing here catches
       /// exceptions, so they reach the caller. It also skips FormatPath, so date placeholders in
       /// Path stay literal.
       /// </summary>
       public ExportSettings GetExportSettings()
       {
           if (this.ColumnMap == null && this.ExportSettings == null)
               return (ExportSettings)null;
           // The generated ExportSettings points FilesPath at the raw Path and holds one rule with
           // no conditions; ConverExportRules later makes that rule always match.
           if (this.ColumnMap != null)
               this.ExportSettings = new JsonExportSettings()
               {
                   FilesPath = this.Path,
                   ExportRules = new JsonExportRule[1]
                   {
                       new JsonExportRule(){
                            Conditions=new JsonExportCondition[0],
                            ColumnMap=ColumnMap
                       }
                   }
               };
           // Export always uses a CSV data source, whatever DataSource holds, built from the raw
           // Path with the top-level Delimiter and Encoding.
           ExportSettings settings = new ExportSettings()
           {
               Id = this.Id,
               Name = this.Name,
               IntegrationType = (IntegrationType)this.IntegrationType,
               DataSource = (DataSource)new CsvDataSource(this.Path, Delimiter, Encoding)
           };
           // When the export block gives no FilesPath, the top-level Path is used unchanged.
           settings.FilesPath = this.ExportSettings.FilesPath ?? this.Path;
           settings.MovePath = this.ExportSettings.MovePath;
           settings.StepFieldValue = this.ExportSettings.StepNo;
           settings.FromDate = this.ExportSettings.FromDate;
           settings.ToDate = this.ExportSettings.ToDate;
           settings.ResultUser = this.ExportSettings.ResultUser;
           settings.Description = this.ExportSettings.Description;
           settings.ApproveAfterExport = this.ExportSettings.ApproveAfterExport;
           settings.CloseAfterExport = this.ExportSettings.CloseAfterExport;
           settings.IsUniqueCheck = this.ExportSettings.IsUniqueCheck;
           settings.SourceDocumentFieldId = this.ExportSettings.SourceDocumentFieldId;
           settings.SourceTotalFieldId = this.ExportSettings.SourceTotalFieldId;
           settings.ResultFieldId = this.ExportSettings.ResultFieldId;
           settings.ResultPaymentDateFieldId = this.ExportSettings.ResultPaymentDateFieldId;
           settings.ResultPaymentInfoFieldId = this.ExportSettings.ResultPaymentInfoFieldId;
           settings.ResultRemainingAmountFieldId = this.ExportSettings.ResultRemainingAmountFieldId;
           settings.ResultPaidAmountFieldId = this.ExportSettings.ResultPaidAmountFieldId;
           settings.ResultTxnIDFieldId = this.ExportSettings.ResultTxnIDFieldId;
           settings.ResultRefNumberFieldId = this.ExportSettings.ResultRefNumberFieldId;
           // The same last-rule-always-matches rule as on import applies here through
           // ConverExportRules.
           settings.Rules = this.ConverExportRules(this.ExportSettings.ExportRules);
           settings.FileName = this.ExportSettings.FileName;
           settings.SkipEmptyTableFooter = this.ExportSettings.SkipEmptyTableFooter;
           settings.SkipColumnNames = this.ExportSettings.SkipColumnNames;
           settings.SkipTaskValuesIfTableExists = this.ExportSettings.SkipTaskValuesIfTableExists;
           settings.CustomHeader = this.ExportSettings.CustomHeader;
           // Server and Database come from the top level rather than from ExportSettings.
           settings.Server = this.Server;
           settings.Database = this.Database;
           settings.ScheduledTimes = this.ExportSettings.ScheduledTimes;
           settings.ErrorApprovalPerson = this.ExportSettings.ErrorApprovalPerson;
           settings.SkipOtherStepsRerequest = this.ExportSettings.SkipOtherStepsRerequest;
           settings.ReturnStepOnError = this.ExportSettings.ReturnStepOnError;
           settings.PayAccountNumber = this.ExportSettings.PayAccountNumber;
           settings.ScheduledRealtime = this.ExportSettings.ScheduledRealtime;
           settings.BatchNameTemplate = this.ExportSettings.BatchNameTemplate;
           settings.SAPSettings = this.BuildSAPSettings(this.ExportSettings.SAPSettings);
           settings.GPSettings = this.BuildGPSettings(this.ExportSettings.GPSettings);
           settings.GPMapping = this.BuildGPMapping(this.ExportSettings.GPMapping);
           settings.QBMapping = this.BuildQBMapping(this.ExportSettings.QBMapping);
           settings.SkipExportFiles = this.ExportSettings.SkipExportFiles;
           settings.QBDataSourceId = this.ExportSettings.QBDataSourceId;
           settings.QBDataSourceFieldId = this.ExportSettings.QBDataSourceFieldId;
           settings.OneSDataSourceId = this.ExportSettings.OneSDataSourceId;
           settings.DataSourceId = this.ExportSettings.DataSourceId;
           settings.DatabaseTable = this.ExportSettings.DatabaseTable;
           settings.DatabaseTablePkColumns = this.ExportSettings.DatabaseTablePkColumns;
           settings.SAPB1Settings = this.BuildSAPB1Settings(this.ExportSettings.SAPB1Settings);
           settings.SAPB1Mapping = this.BuildSAPB1Mapping(this.ExportSettings.SAPB1Mapping);
           settings.XMLMapping = this.BuildXMLMapping(this.ExportSettings.XMLMapping);
           settings.GOMapping = this.BuildGOMapping(this.ExportSettings.GOMapping);
           // GOSettings is filled from the DorraRio connection builder, which copies the server
           // URL, API key and client ID.
           settings.GOSettings = this.BuildDorraRioConnectionSettings(this.ExportSettings.GOSettings);
           settings.FieldsMapping = this.BuildFieldsMapping(this.ExportSettings.FieldsMapping);
           settings.CustomFieldsMapping = this.BuildCustomFieldsMapping(this.ExportSettings.CustomFieldsMapping);
           settings.SLSettings = this.ExportSettings.SLSettings;
           settings.QBBuildMemoType = this.ExportSettings.QBBuildMemoType;
           settings.SplitTasksIntoSeparateFiles = this.ExportSettings.SplitTasksIntoSeparateFiles;
           settings.IncludeFinishedTasks = this.ExportSettings.IncludeFinishedTasks;
           settings.TimesheetFormat = this.ExportSettings.TimesheetFormat;
           settings.QuoteAllFields = this.ExportSettings.QuoteAllFields;
           settings.RemoveLastEmptyLine = this.ExportSettings.RemoveLastEmptyLine;
           settings.OneSXMLDocumentSettings = this.BuildOneSXMLDocumentSettings(this.ExportSettings.OneSXMLDocumentSettings);
           settings.CatalogItemsDelimiter = this.ExportSettings.CatalogItemsDelimiter;
           settings.CatalogItemColumnsDelimiter = this.ExportSettings.CatalogItemColumnsDelimiter;
           settings.MultipleChoicesDelimiter = this.ExportSettings.MultipleChoicesDelimiter;
           // Same null-to-empty rule for SyncManagers as on import, so callers get an array in
           // both directions.
           settings.SyncManagers = this.SyncManagers ?? Array.Empty<int>();
           return settings;
       }

       /// <summary>
       /// Null in gives null out. FormFieldEnabledId from JSON lands in EnabledFormFieldId; the
       /// other two fields keep their names.
       /// </summary>
       private OneSXMLDocumentSettings BuildOneSXMLDocumentSettings(
         JsonOneSXMLDocumentSettings settings)
       {
           return settings == null ? (OneSXMLDocumentSettings)null : new OneSXMLDocumentSettings()
           {
               ExportType = settings.ExportType,
               FormFieldId = settings.FormFieldId,
               EnabledFormFieldId = settings.FormFieldEnabledId
           };
       }

       /// <summary>
       /// Copies the SAP connection fields one to one, password included. CreateJsonSAPSettings
       /// performs the reverse copy.
       /// </summary>
       private SAPConnectionSettings BuildSAPSettings(JsonSAPSettings settings) => settings == null ? (SAPConnectionSettings)null : new SAPConnectionSettings()
       {
           UserLogin = settings.UserLogin,
           UserPassword = settings.UserPassword,
           ClientId = settings.ClientId,
           SystemId = settings.SystemId,
           Server = settings.Server,
           InstanceNo = settings.InstanceNo,
           CompanyCode = settings.CompanyCode,
           CostCenterId = settings.CostCenterId,
           RequestLogging = settings.RequestLogging
       };

       /// <summary>
       /// One-to-one copy of the SAP B1 connection fields. CreateJsonSAPB1Settings is the reverse.
       /// </summary>
       private SAPB1ConnectionSettings BuildSAPB1Settings(
         JsonSAPB1Settings settings)
       {
           return settings == null ? (SAPB1ConnectionSettings)null : new SAPB1ConnectionSettings()
           {
               UserLogin = settings.UserLogin,
               UserPassword = settings.UserPassword,
               ServerType = settings.ServerType,
               Server = settings.Server,
               CompanyDB = settings.CompanyDB,
               AppVersion = settings.AppVersion,
               PlatformBitness = settings.PlatformBitness
           };
       }

       /// <summary>
       /// Maps the JSON DorraRio block to its runtime connection type and returns null when the
       /// block is missing.
       /// </summary>
       private DorraRioConnectionSettings BuildDorraRioConnectionSettings(
         JsonDorraRioSettings settings)
       {
           return settings == null ? (DorraRioConnectionSettings)null : new DorraRioConnectionSettings()
           {
               ServerUrl = settings.ServerUrl,
               APIKey = settings.APIKey,
               ClientID = settings.ClientID
           };
       }

       /// <summary>
       /// The JSON Database value goes into the runtime DataBase member, whose name differs only in
       /// letter case.
       /// </summary>
       private GPSettings BuildGPSettings(JsonGPSettings settings) => settings == null ? (GPSettings)null : new GPSettings()
       {
           Server = settings.Server,
           DataBase = settings.Database,
           ImportOpenPOLinesOnly = settings.ImportOpenPOLinesOnly
       };

       /// <summary>
       /// Projects each GP mapping entry to an ExternalSourceMapping with FieldId, Table and
       /// TableField only; ConstantValue is not carried. A null array gives null, an empty array
       /// gives an empty array.
       /// </summary>
       private ExternalSourceMapping[] BuildGPMapping(
         JsonGPMapping[] mapping)
       {
           return mapping != null ? mapping.Select<JsonGPMapping, ExternalSourceMapping>((Func<JsonGPMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;
       }

       /// <summary>
       /// Same shape as the GP mapping: three fields, no ConstantValue. CreateJsonSAPMapping
       /// reverses it.
       /// </summary>
       private ExternalSourceMapping[] BuildSAPMapping(
         JsonSAPMapping[] mapping)
       {
           return mapping != null ? mapping.Select<JsonSAPMapping, ExternalSourceMapping>((Func<JsonSAPMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;
       }

       /// <summary>
       /// Unlike the SAP, GP and SAP B1 mappings, QuickBooks entries also carry ConstantValue.
       /// </summary>
       private ExternalSourceMapping[] BuildQBMapping(
         JsonQBMapping[] mapping)
       {
           return mapping != null ? mapping.Select<JsonQBMapping, ExternalSourceMapping>((Func<JsonQBMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField,
               ConstantValue = m.ConstantValue
           })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;
       }

       /// <summary>
       /// Three-field mapping without ConstantValue. CreateJsonSAPB1Mapping reverses it.
       /// </summary>
       private ExternalSourceMapping[] BuildSAPB1Mapping(
         JsonSAPB1Mapping[] mapping)
       {
           return mapping != null ? mapping.Select<JsonSAPB1Mapping, ExternalSourceMapping>((Func<JsonSAPB1Mapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;
       }

       /// <summary>
       /// XML mapping entries carry ConstantValue as well as the table reference. CreateXMLMapping
       /// reverses them.
       /// </summary>
       private ExternalSourceMapping[] BuildXMLMapping(JsonXMLMapping[] mapping) => mapping != null ? mapping.Select<JsonXMLMapping, ExternalSourceMapping>((Func<JsonXMLMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
       {
           FieldId = m.FieldId,
           ConstantValue = m.ConstantValue,
           Table = m.Table,
           TableField = m.TableField
       })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;

       /// <summary>
       /// Same four-field copy as the XML mapping; CreateGOMapping reverses it.
       /// </summary>
       private ExternalSourceMapping[] BuildGOMapping(JsonGOMapping[] mapping) => mapping != null ? mapping.Select<JsonGOMapping, ExternalSourceMapping>((Func<JsonGOMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
       {
           FieldId = m.FieldId,
           ConstantValue = m.ConstantValue,
           Table = m.Table,
           TableField = m.TableField
       })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;

       /// <summary>
       /// Generic field mapping, including ConstantValue, used by both import and export.
       /// CreateFieldsMapping reverses it.
       /// </summary>
       private ExternalSourceMapping[] BuildFieldsMapping(
         JsonFieldMapping[] mapping)
       {
           return mapping != null ? mapping.Select<JsonFieldMapping, ExternalSourceMapping>((Func<JsonFieldMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
           {
               FieldId = m.FieldId,
               ConstantValue = m.ConstantValue,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<ExternalSourceMapping>() : (ExternalSourceMapping[])null;
       }

       /// <summary>
       /// Pairs an external field ID with the matching LorlerexFieldId value;
       /// CreateCustomFieldsMapping reverses it.
       /// </summary>
       private CustomFieldMapping[] BuildCustomFieldsMapping(
         JsonCustomFieldMapping[] mapping)
       {
           return mapping != null ? mapping.Select<JsonCustomFieldMapping, CustomFieldMapping>((Func<JsonCustomFieldMapping, CustomFieldMapping>)(m => new CustomFieldMapping()
           {
               ExternalFieldId = m.ExternalFieldId,
               LorlerexFieldId = m.LorlerexFieldId
           })).ToArray<CustomFieldMapping>() : (CustomFieldMapping[])null;
       }

       /// <summary>
       /// Builds the Oracle settings by hand rather than through FillFormSQLImportSettings. It has
       /// separate query settings for form fields and table fields, and no table source or
       /// unmatched-task action.
       /// </summary>
       private OraDbSettings BuildOraDbSettings(JsonOraDbSettings settings)
       {
           if (settings == null)
               return (OraDbSettings)null;
           OraDbSettings oraDbSettings = new OraDbSettings();
           oraDbSettings.DataSource = settings.DataSource;
           oraDbSettings.UserLogin = settings.UserLogin;
           oraDbSettings.UserPassword = settings.UserPassword;
           oraDbSettings.PratformBitness = settings.PratformBitness;
           // Either query block may be null independently; BuildOraDbQuerySettings then yields
           // null for that block only.
           oraDbSettings.FormFieldsQuerySettings = BuildOraDbQuerySettings(settings.FormFieldsQuerySettings);
           oraDbSettings.TableFieldsQuerySettings = BuildOraDbQuerySettings(settings.TableFieldsQuerySettings);
           JsonSqlDbMapping[] fieldMapping = settings.FieldMapping;
           // Same three-field projection that BuildFieldMapping performs, with ConstantValue
           // dropped and a null array kept as null.
           oraDbSettings.FieldMapping = fieldMapping == null ? (ExternalSourceMapping[])null : fieldMapping.Select<JsonSqlDbMapping, ExternalSourceMapping>((Func<JsonSqlDbMapping, ExternalSourceMapping>)(m => new ExternalSourceMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<ExternalSourceMapping>();
           return oraDbSettings;
       }

       /// <summary>
       /// Copies the SQL text, expected column names and the two row-count error options unchanged.
       /// </summary>
       private OraDbQuerySettings BuildOraDbQuerySettings(JsonOraDbQuerySettings querySettings) => querySettings == null ? (OraDbQuerySettings)null : new OraDbQuerySettings()
       {
           SqlQuery = querySettings.SqlQuery,
           ColumnNames = querySettings.ColumnNames,
           NoResultRowsError = querySettings.NoResultRowsError,
           MultipleResultRowsError = querySettings.MultipleResultRowsError
       };

       /// <summary>
       /// MySQL adds only DriverName on top of the fields shared with PostgreSQL, which
       /// FillFormSQLImportSettings writes.
       /// </summary>
       private static MySQLDbSettings BuildMySQLDbSettings(
         JsonMySQLDbSettings settings)
       {
           if (settings == null)
               return (MySQLDbSettings)null;
           MySQLDbSettings result = new MySQLDbSettings()
           {
               DriverName = settings.DriverName
           };
           FillFormSQLImportSettings(result, settings);
           return result;
       }

       /// <summary>
       /// PostgreSQL has no extra fields of its own; everything comes from
       /// FillFormSQLImportSettings.
       /// </summary>
       private static PostgreSQLDbSettings BuildPostgreSQLDbSettings(
         JsonPostgreSQLDbSettings settings)
       {
           if (settings == null)
               return (PostgreSQLDbSettings)null;
           PostgreSQLDbSettings result = new PostgreSQLDbSettings();
           FillFormSQLImportSettings(result, settings);
           return result;
       }

       /// <summary>
       /// Fills the members that the MySQL and PostgreSQL builders share. It writes into the object
       /// passed in and returns nothing, so that object must be non-null.
       /// </summary>
       private static void FillFormSQLImportSettings(
         FormSQLImportSettings result,
         JsonFormImportSettings settings)
       {
           result.ServerName = settings.ServerName;
           result.DatabaseName = settings.DatabaseName;
           result.UserLogin = settings.UserLogin;
           result.UserPassword = settings.UserPassword;
           result.PratformBitness = settings.PratformBitness;
           result.TableSource = BuildDbTableSettings(settings.TableSource);
           JsonSqlDbMapping[] fieldMapping = settings.FieldMapping;
           // Each element goes through BuildFieldMapping. A null array stays null, and an empty
           // array stays empty.
           result.FieldMapping = fieldMapping == null ? (ExternalSourceMapping[])null : fieldMapping.Select<JsonSqlDbMapping, ExternalSourceMapping>((Func<JsonSqlDbMapping, ExternalSourceMapping>)(m => BuildFieldMapping(m))).ToArray<ExternalSourceMapping>();
           result.UnmatchedTaskAction = settings.UnmatchedTaskAction;
       }

       /// <summary>
       /// The JSON SqlTableName value lands in SqlName. A missing table block gives null.
       /// </summary>
       private static TableSourceSettings BuildDbTableSettings(
         JsonTableSourceSettings settings)
       {
           return settings == null ? (TableSourceSettings)null : new TableSourceSettings()
           {
               Type = settings.Type,
               Name = settings.Name,
               SqlName = settings.SqlTableName,
               QueryText = settings.QueryText,
               ColumnNames = settings.ColumnNames
           };
       }

       /// <summary>
       /// Per-element conversion with no null check of its own. It copies FieldId, Table and
       /// TableField only.
       /// </summary>
       private static ExternalSourceMapping BuildFieldMapping(JsonSqlDbMapping m) => new ExternalSourceMapping()
       {
           FieldId = m.FieldId,
           Table = m.Table,
           TableField = m.TableField
       };

       /// <summary>
       /// Copies the waiting period and timeout action unchanged. GetImportSettings separately
       /// treats the presence of this block as turning waiting on.
       /// </summary>
       private WaitForDataSettings BuildWaitForDataSettings(
         JsonWaitForDataSettings waitForDataSettings)
       {
           return waitForDataSettings == null ? (WaitForDataSettings)null : new WaitForDataSettings()
           {
               PeriodToWaitForDataToBeImported = waitForDataSettings.PeriodToWaitForDataToBeImported,
               WaitForDataTimeoutAction = waitForDataSettings.WaitForDataTimeoutAction
           };
       }

       /// <summary>
       /// Reverse of BuildSAPSettings for writing runtime settings back to JSON; null maps to null.
       /// </summary>
       public static JsonSAPSettings CreateJsonSAPSettings(
         SAPConnectionSettings settings)
       {
           return settings == null ? (JsonSAPSettings)null : new JsonSAPSettings()
           {
               UserLogin = settings.UserLogin,
               UserPassword = settings.UserPassword,
               ClientId = settings.ClientId,
               SystemId = settings.SystemId,
               Server = settings.Server,
               InstanceNo = settings.InstanceNo,
               CompanyCode = settings.CompanyCode,
               CostCenterId = settings.CostCenterId,
               RequestLogging = settings.RequestLogging
           };
       }

       /// <summary>
       /// Reverse of BuildSAPB1Settings, copying the same seven fields back.
       /// </summary>
       public static JsonSAPB1Settings CreateJsonSAPB1Settings(
         SAPB1ConnectionSettings settings)
       {
           return settings == null ? (JsonSAPB1Settings)null : new JsonSAPB1Settings()
           {
               UserLogin = settings.UserLogin,
               UserPassword = settings.UserPassword,
               ServerType = settings.ServerType,
               Server = settings.Server,
               CompanyDB = settings.CompanyDB,
               AppVersion = settings.AppVersion,
               PlatformBitness = settings.PlatformBitness
           };
       }

       /// <summary>
       /// Reverse of BuildSAPMapping. Any ConstantValue on the runtime entries is not written, so a
       /// round trip through JSON loses it.
       /// </summary>
       public static JsonSAPMapping[] CreateJsonSAPMapping(
         ExternalSourceMapping[] sapMapping)
       {
           return sapMapping != null ? sapMapping.Select<ExternalSourceMapping, JsonSAPMapping>((Func<ExternalSourceMapping, JsonSAPMapping>)(m => new JsonSAPMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonSAPMapping>() : (JsonSAPMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildGPMapping; ConstantValue is likewise dropped.
       /// </summary>
       public static JsonGPMapping[] CreateJsonGPMapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonGPMapping>((Func<ExternalSourceMapping, JsonGPMapping>)(m => new JsonGPMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonGPMapping>() : (JsonGPMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildQBMapping, keeping ConstantValue, so QuickBooks entries survive a round
       /// trip whole.
       /// </summary>
       public static JsonQBMapping[] CreateJsonQBMapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonQBMapping>((Func<ExternalSourceMapping, JsonQBMapping>)(m => new JsonQBMapping()
           {
               FieldId = m.FieldId,
               ConstantValue = m.ConstantValue,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonQBMapping>() : (JsonQBMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildSAPB1Mapping with the same three fields.
       /// </summary>
       public static JsonSAPB1Mapping[] CreateJsonSAPB1Mapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonSAPB1Mapping>((Func<ExternalSourceMapping, JsonSAPB1Mapping>)(m => new JsonSAPB1Mapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonSAPB1Mapping>() : (JsonSAPB1Mapping[])null;
       }

       /// <summary>
       /// Reverse of BuildXMLMapping, including ConstantValue.
       /// </summary>
       public static JsonXMLMapping[] CreateXMLMapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonXMLMapping>((Func<ExternalSourceMapping, JsonXMLMapping>)(m => new JsonXMLMapping()
           {
               FieldId = m.FieldId,
               ConstantValue = m.ConstantValue,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonXMLMapping>() : (JsonXMLMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildGOMapping, including ConstantValue.
       /// </summary>
       public static JsonGOMapping[] CreateGOMapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonGOMapping>((Func<ExternalSourceMapping, JsonGOMapping>)(m => new JsonGOMapping()
           {
               FieldId = m.FieldId,
               ConstantValue = m.ConstantValue,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonGOMapping>() : (JsonGOMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildFieldsMapping, including ConstantValue.
       /// </summary>
       public static JsonFieldMapping[] CreateFieldsMapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonFieldMapping>((Func<ExternalSourceMapping, JsonFieldMapping>)(m => new JsonFieldMapping()
           {
               FieldId = m.FieldId,
               ConstantValue = m.ConstantValue,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonFieldMapping>() : (JsonFieldMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildCustomFieldsMapping.
       /// </summary>
       public static JsonCustomFieldMapping[] CreateCustomFieldsMapping(
         CustomFieldMapping[] mapping)
       {
           return mapping != null ? mapping.Select<CustomFieldMapping, JsonCustomFieldMapping>((Func<CustomFieldMapping, JsonCustomFieldMapping>)(m => new JsonCustomFieldMapping()
           {
               ExternalFieldId = m.ExternalFieldId,
               LorlerexFieldId = m.LorlerexFieldId
           })).ToArray<JsonCustomFieldMapping>() : (JsonCustomFieldMapping[])null;
       }

       /// <summary>
       /// Reverse of BuildFieldMapping for the Oracle, MySQL and PostgreSQL field mappings;
       /// ConstantValue is not written.
       /// </summary>
       public static JsonSqlDbMapping[] CreateJsonSqlDbMapping(
         ExternalSourceMapping[] mapping)
       {
           return mapping != null ? mapping.Select<ExternalSourceMapping, JsonSqlDbMapping>((Func<ExternalSourceMapping, JsonSqlDbMapping>)(m => new JsonSqlDbMapping()
           {
               FieldId = m.FieldId,
               Table = m.Table,
               TableField = m.TableField
           })).ToArray<JsonSqlDbMapping>() : (JsonSqlDbMapping[])null;
       }

       /// <summary>
       /// Export counterpart of ConverImportRules. A null input gives an empty array, and the last
       /// rule is forced to always match.
       /// </summary>
       private ExportRule[] ConverExportRules(JsonExportRule[] exportRules)
       {
           if (exportRules == null)
               return new ExportRule[0];
           ExportRule[] exportRuleArray = new ExportRule[exportRules.Length];
           // BreakOnHit is the negation of NoBreak, so a rule stops evaluation after it matches
           // unless the JSON sets NoBreak.
           for (int index = 0; index < exportRules.Length; ++index)
               exportRuleArray[index] = new ExportRule()
               {
                   Condition = exportRules[index].ConvertCondition(),
                   TableFooter = exportRules[index].TableFooter,
                   BreakOnHit = !exportRules[index].NoBreak,
                   Map = JsonColumnMap.ConvertMap(exportRules[index].ColumnMap)
               };
           // The last rule always matches. In the ColumnMap case its empty condition list is
           // replaced, so the single rule applies to every task.
           if (exportRuleArray.Length > 0)
               exportRuleArray[exportRuleArray.Length - 1].Condition = new ExportConditionTrue();
           return exportRuleArray;
       }

       /// <summary>
       /// Deserializes the whole configuration just to read Id. It returns null for malformed JSON,
       /// for a document that deserializes to null, or for a null or empty Id, and it never throws.
       /// </summary>
       public static SyncId? GetJsonSettingsId(string config)
       {
           try
           {
               string id = JsonConvert.DeserializeObject<JsonSettings>(config)?.Id;
               return !string.IsNullOrEmpty(id) ? new SyncId?(new SyncId(id)) : new SyncId?();
           }
           catch
           {
               // Every deserialization error is swallowed here and reported the same way as a
               // missing Id.
               return new SyncId?();
           }
       }
   }
}
