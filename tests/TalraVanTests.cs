/*
 * Tests for the import library run against real CSV files and the library's own resources. Each
 * CSV test writes its text to a unique temporary file with WriteCsv and gets readers from a
 * CsvDataSource. It passes settings from Settings, which maps the named columns, and a
 * NullProcessor that records nothing. The file is deleted in a finally block. Other tests call the
 * static conversion helpers, the schedule check, the token template builder and the voucher
 * splitter directly. The last test loads the sync text and the listed message resources by name
 * and formats each key with as many arguments as its callers pass.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Resources;
using TalraVan.Utils;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests share no instance state. Each CSV test owns the temporary file it creates, and the
    /// culture test restores CurrentCulture before returning, so the tests do not depend on one
    /// another's order.
    /// </summary>
    public class TalraVanTests
    {
        // SyncText keys that callers use as format strings, with the number of arguments they pass.
        private const string FormatKeys =
            "AccessFileNotFound:1 AccessReportNRowsInserted:1 AccessReportNRowsUpdated:1 AccessReportNRowsWithError:1 " +
            "AccessToFileDeniedFormat:2 CS_ConnectedTo:1 CannotDeleteCatalogKey:1 CannotGetDataFromSource:1 " +
            "CannotParseNumericValue:1 CannotReadOracleDataSource:1 CannotSaveADSynchronizationResult:1 " +
            "CatalogParametersAreWrong:1 CheckTokenFailed:1 CheckingPaidStatusNoTaskWithPending:1 " +
            "CheckingQBPaidStatusPrepareError:2 CheckingQBPaidStatusQueued:1 CheckingQBPaidStatusResultFailedTask:2 " +
            "CheckingQBPaidStatusResultFailedTasks:2 CheckingQBPaidStatusResultMultipleBills:1 " +
            "CheckingQBPaidStatusResultPartialUpdateFailed:2 CheckingQBPaidStatusViaCompanyFile:2 ConnectedTo:1 " +
            "CsvFileAccessError:1 CsvFileIsBusy:1 CustomFieldMappingDuplicateExternalField:1 " +
            "CustomFieldMappingDuplicateLorlerexField:1 CustomFieldMappingIncomplete:1 Db_WaitDataTimeout:1 " +
            "DorraRio_ErrorConnection:1 DorraRio_ErrorIntegration:1 DynSL_ProjectRequiredForAccount:1 " +
            "DynSL_TaskRequiredForAccount:1 ErrorSaveSettingsFormat:1 ExportAborted:1 ExportDirectoryNotFound:1 " +
            "ExportFileError:2 ExportFileTransformError:1 ExportMoveMessage:1 ExportProcessTask:1 " +
            "ExportProcessTaskGP:3 ExportProcessTaskSAP:4 ExportResultHeader:5 ExportRetry:1 " +
            "ExportSAPSettingsNotSpecified:1 ExportServerError:1 ExportTaskAborted:2 ExportTaskSaved:1 " +
            "ExportTaskSuccessful:1 ExportUnableToDownloadFile:4 ExportWriteInto:1 FailedToResetApproversAtSteps:3 " +
            "FileTransformCsvNotFound:1 FileTransformFieldNotFoundInFile:1 GPDuplicateFound:1 GPInactiveGLCode:1 " +
            "GPInactiveVendorCode:1 GPInvalidGLCode:1 GPInvalidVendorCode:1 GP_ConnectedTo:1 GP_ErrorConnection:1 " +
            "GP_ErrorIntegration:1 GP_ErrorLogin:1 GP_PONotFoundInGP:1 HangupConnectorsKillFailed:1 " +
            "HangupConnectorsKillProcess:2 ImportAbortedError:1 ImportCatalogNotFound:1 ImportCloseTask:1 " +
            "ImportCoordinatorReport:8 ImportCreateTaskResponse:3 ImportCreateTaskWithFile:4 " +
            "ImportDirecoryEnumerateError:2 ImportDirectoryNotExists:1 ImportFileAccessError:1 ImportFileError:2 " +
            "ImportFileNotFound:3 ImportFormAccessError:1 ImportFoundDataRows:2 ImportLineError:2 " +
            "ImportLineFromFile:1 ImportMoveError:1 ImportMoveMessage:1 ImportMultipleFieldChanges:5 " +
            "ImportMultipleTaskFoundByPk:3 ImportResultHeader:7 ImportRowSkippedBlank:2 ImportRowSkippedNoMapping:2 " +
            "ImportSettingsColumnNotFound:1 ImportSettingsFieldNotFound:1 ImportSettingsMultipleColumns:1 " +
            "ImportSettingsMultipleFields:2 ImportSpareFile:2 ImportStringToNumberConvertError:2 " +
            "ImportSummaryClosedTasks:1 ImportSummaryLines:3 ImportSummaryLinesPerFile:4 ImportSummaryTasks:3 " +
            "ImportTablePKCollision:4 ImportTablePkNoSet:1 ImportTablePkViolation:1 ImportTaskNotFoundById:1 " +
            "ImportTaskNotFoundByPk:2 ImportTasksLoaded:1 ImportUnhandledException:2 ImportUnknownError:2 " +
            "ImportUpdateTaskError:2 ImportUpdateTaskResponse:3 ImportUploadException:1 ImportUploadFileError:3 " +
            "ImportValidateFile:2 InaccessibleFolder:1 InfVWaitMatchingTimeout:1 InfV_AlreadyInvoiced:1 " +
            "InfV_DuplicateInvoiceFound:2 InfV_ErrorConnection:1 InfV_ExportProcessTask:1 InfV_FailedCreateInvoice:2 " +
            "InfV_FailedToCheckInvoicePayments:1 InfV_FailedToGetPurchaseOrder:2 InfV_OrderIsNotLoaded:2 " +
            "InfV_PaymentNotFound:1 InfV_ResultInvoiceDocument:1 InfV_VoucherIsCancelled:1 InfV_VoucherNotFound:1 " +
            "KeyColumnMustBeUnique:1 MappedFieldNotFound:1 MappingNotFound:1 MatchFieldCodeNotFound:1 " +
            "MatchTaskGetError:1 MultiplePODocsFoundWithNumber:1 NullResult:1 OdbcExcelDriverNotInstalled:1 " +
            "OdbcFileNotExists:1 OdbcSourceIsNotAccessible:1 " +
            "OneSContractorExportSuccess:1 OneSPaymentOrderExportSuccess:1 " +
            "OraDb_ErrorConnection:1 OutOfRangeValue:2 PODocsNotFoundWithNumber:1 PONumberFieldNotMapped:1 " +
            "ProcessTaskException:2 ProcessTaskExceptionShort:1 QBExportResultProcessing:1 " +
            "QBExportResultProcessingTask:1 QB_CheckingDuplicateSuccess:1 QB_DataSourceIsEmpty:1 " +
            "QB_UnablePOImportWithDetails:1 ReadTaskError:1 RequiredFieldUnmapped:1 RowTooLong:3 " +
            "SAPB1_ExportProcessTask:3 SAPB1_ResultGoodsReceiptDocument:1 SAP_DocumentIsReversed:1 " +
            "SAP_DocumentNotFound:1 SAP_ErrorConnection:1 SAP_ErrorIntegration:1 SL_CompanyNotFound:2 " +
            "SL_ErrorConnection:1 SL_ErrorIntegration:1 SL_ExportProcessTask:4 SL_InvalidDatabase:1 " +
            "SL_ResultAPVoucherDocument:2 ShrinkTooLongRows:1 SqlDb_ErrorConnection:1 TCD_DriverNotFoundInList:2 " +
            "TCD_DriverNotFoundInSystem:2 TCD_DriverVersionNotSupported:1 TCD_ProviderNotFoundInList:2 " +
            "TCD_ProviderVersionNotSupported:1 TaskKeyFieldIsEmpty:1 TooMuchRows:1 UIShouldBeOpened:1 " +
            "UnableToSendRequestedReport:1 UnknownEncoding:1 UsedNetworkLetteredDrive:1 WrongLoginWithError:1 " +
            "XMLInvoice_ExportProcessTask:1";

        /// <summary>
        /// Writes the text to a new file in the temp directory and returns its path, which the
        /// caller must delete. Guid "N" formatting gives 32 hex digits without hyphens, so parallel
        /// tests never share a file.
        /// </summary>
        private static string WriteCsv(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), "talravan_" + Guid.NewGuid().ToString("N") + ".csv");
            // UTF8Encoding(false) writes no byte order mark, so the file's first bytes are the
            // first header name itself.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Builds import settings whose data source is a semicolon-delimited CsvDataSource on the
        /// same path. It has a single rule mapping each given column to a target of the same name
        /// as ColumnType.String. For example, Settings(path, "Id", "Name") yields two maps, Id to
        /// Id and Name to Name. The mapped columns are what the reader checks against the file's
        /// header.
        /// </summary>
        private static ImportSettings Settings(string path, params string[] columns) => new ImportSettings
        {
            DataSource = new CsvDataSource(path, ";", null),
            Rules = new RuleBase[]
            {
                new ImportRule
                {
                    // The rule's condition uses the True relator and sets nothing else. Its Map
                    // array has one ColumnMap per column name, in the order given.
                    Condition = new ImportRuleCondition { Relator = ImportRuleRelator.True },
                    Map = columns.Select(c => new ColumnMap(c, c, ColumnType.String)).ToArray()
                }
            }
        };

        /// <summary>
        /// Covers quoting rules on a three-record file. A quoted delimiter stays inside its field,
        /// a quoted comma stays part of a money value, and a doubled quote stands for one quote. A
        /// record with fewer fields than the header gives no value for its missing column.
        /// </summary>
        [Fact]
        public async Task CsvDataSource_ReadsQuotedFieldsUnderTheHeader()
        {
            // Record 1 has "Smith; John" with the delimiter inside quotes and "10,5" quoted so its
            // comma is data. Record 2 escapes quotes by doubling them. Record 3 has only two of
            // the three fields.
            var path = WriteCsv("Id;Name;Amount\n1;\"Smith; John\";\"10,5\"\n2;\"He said \"\"hi\"\"\";7\n3;Short\n");
            try
            {
                // GetReadersAsync returns a sequence of readers. Assert.Single checks that exactly
                // one is produced for this one file. The source is a fresh CsvDataSource on the
                // same path as the one in the settings.
                var readers = (await new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "Id", "Name"), new NullProcessor())).ToList();
                var reader = Assert.Single(readers);
                // Headers come from the file and keep the header line's order. Amount is listed
                // even though Settings maps only Id and Name.
                Assert.Equal(new[] { "Id", "Name", "Amount" }, reader.Headers);

                // The header line is not returned as data: the first NextLineAsync moves to record
                // 1.
                Assert.True(await reader.NextLineAsync());
                Assert.Equal("Smith; John", reader.GetField("Name"));
                // GetMoney reads the comma as a decimal separator, so "10,5" becomes 10.5m.
                Assert.Equal(10.5m, reader.GetMoney("Amount"));
                Assert.True(await reader.NextLineAsync());
                // The doubled quotes in the file reduce to single quotes in the field value.
                Assert.Equal("He said \"hi\"", reader.GetField("Name"));
                // GetNumber turns the unquoted "7" into 7m.
                Assert.Equal(7m, reader.GetNumber("Amount"));
                Assert.True(await reader.NextLineAsync());
                // A record shorter than the header has no value for the missing column.
                Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetField("Amount"));
                // After the third record there is no more data, so NextLineAsync returns false.
                Assert.False(await reader.NextLineAsync());
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// A mapped column that the header lacks stops the whole job before any line is read. Here
        /// "Vendor" is mapped but the header is only Id;Name.
        /// </summary>
        [Fact]
        public async Task CsvDataSource_MappedColumnMissingFromHeader_AbortsTheJob()
        {
            var path = WriteCsv("Id;Name\n1;A\n");
            try
            {
                // The JobAbortException comes straight from GetReadersAsync, not from a later
                // NextLineAsync. Its message must name the missing column so the user can find it.
                var ex = await Assert.ThrowsAsync<JobAbortException>(() =>
                    new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "Id", "Vendor"), new NullProcessor()));
                Assert.Contains("Vendor", ex.Message);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Static parsing helpers used by imports. Blank input gives null, while unparsable input
        /// throws LineAbortException rather than a framework exception.
        /// </summary>
        [Fact]
        public void ConvertHelper_ParsesTheFormatsImportsUse()
        {
            // With NumberStyles.Number, a comma is read as the decimal separator: "1,5" becomes
            // 1.5m.
            Assert.Equal(1.5m, ConvertHelper.GetNumber("1,5", NumberStyles.Number));
            // A dot is read as the decimal separator as well, and the trailing zero does not
            // change the value: "1234.50" becomes 1234.5m.
            Assert.Equal(1234.5m, ConvertHelper.GetNumber("1234.50", NumberStyles.Number));
            // Whitespace-only input returns null, not zero.
            Assert.Null(ConvertHelper.GetNumber("  ", NumberStyles.Number));
            // Text that is not a number aborts the line by throwing LineAbortException.
            Assert.Throws<LineAbortException>(() => ConvertHelper.GetNumber("abc", NumberStyles.Number));

            // GetDate reads day.month.year with dots: "25.12.2020" is 25 December 2020.
            Assert.Equal(new DateTime(2020, 12, 25), ConvertHelper.GetDate("25.12.2020"));
            // GetDateMMDDYY puts the month first: "03/07/2021" is 7 March, not 3 July.
            Assert.Equal(new DateTime(2021, 3, 7), ConvertHelper.GetDateMMDDYY("03/07/2021"));
            // One-digit month and day with a two-digit year also parse. The year 21 becomes 2021.
            // The result equals midnight, so the 02:15 PM time part is not kept.
            Assert.Equal(new DateTime(2021, 3, 7), ConvertHelper.GetDateMMDDYY("3/7/21 02:15:00 PM"));
            // GetDateTimeYMD reads year/month/day with slashes.
            Assert.Equal(new DateTime(2021, 3, 15), ConvertHelper.GetDateTimeYMD("2021/03/15"));
            // GetDateNumber splits the decimal's digits as yyyyMMdd: 20210315 gives year 2021,
            // month 03, day 15.
            Assert.Equal(new DateTime(2021, 3, 15), ConvertHelper.GetDateNumber(20210315m));
            // An ISO dashed date is not accepted by GetDate and aborts the line.
            Assert.Throws<LineAbortException>(() => ConvertHelper.GetDate("2020-12-25"));
            // 20211345 splits into month 13 and day 45, which is not a real date, so the line is
            // aborted.
            Assert.Throws<LineAbortException>(() => ConvertHelper.GetDateNumber(20211345m));
        }

        /// <summary>
        /// The same conversions through a reader's typed getters on one row. Only "Date" is mapped,
        /// but every header column can be read.
        /// </summary>
        [Fact]
        public async Task ColumnTypeConverter_ReadsTypedValuesFromARow()
        {
            // One data row: Date has a time part, Due is month-first, Money is quoted because its
            // comma is data, and Blank is empty because the line ends right after the last
            // delimiter.
            var path = WriteCsv("Date;Due;Money;Blank\n25.12.2020 00:00:00;12/31/2021;\"1 234,50\";\n");
            try
            {
                var reader = (await new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "Date"), new NullProcessor())).Single();
                Assert.True(await reader.NextLineAsync());
                // A day-first date with a midnight time part parses to that calendar date.
                Assert.Equal(new DateTime(2020, 12, 25), reader.GetDate("Date"));
                // Dates from the reader carry DateTimeKind.Utc. Assert.Equal on DateTime ignores
                // Kind, so the line above does not check it.
                Assert.Equal(DateTimeKind.Utc, reader.GetDate("Date").Value.Kind);
                Assert.Equal(new DateTime(2021, 12, 31), reader.GetDateMMDDYY("Due"));
                // An empty field reads as null, not as an empty string.
                Assert.Null(reader.GetString("Blank"));
                // The empty field also gives a null number rather than zero.
                Assert.Null(reader.GetNumber("Blank"));
                // "12/31/2021" does not fit GetDate's dotted day-first format, so the line is
                // aborted.
                Assert.Throws<LineAbortException>(() => reader.GetDate("Due"));
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Month-first parsing must not take its order or separators from the current culture. The
        /// test switches to German, where the date separator is "." and the day comes first.
        /// </summary>
        [Fact]
        public async Task MonthFirstDates_ParseWhateverTheCurrentCulture()
        {
            var path = WriteCsv("At\n3/7/21 02:15:00 PM\n");
            try
            {
                // The reader is created and advanced before the culture changes, so only the
                // parsing runs under de-DE.
                var reader = (await new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "At"), new NullProcessor())).Single();
                Assert.True(await reader.NextLineAsync());
                // The culture is saved here and restored in the inner finally. A failing assertion
                // then cannot leave de-DE in place for code that later runs on this thread.
                var culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    // Under de-DE, "3/7/21" would read day-first. The expected 7 March shows the
                    // month still comes first, both through the reader and through the static
                    // helper.
                    Assert.Equal(new DateTime(2021, 3, 7), reader.GetDateMMDDYY("At"));
                    Assert.Equal(new DateTime(2021, 3, 7), ConvertHelper.GetDateMMDDYY("3/7/21 02:15:00 PM"));
                }
                finally { CultureInfo.CurrentCulture = culture; }
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// ShouldRun is called on one settings object with a period of 1, at times counted from
        /// 10:00 today. The calls keep this order: 10:00:30 and 10:01:30 return true, 10:05:00
        /// returns false, and 10:05:05 returns true.
        /// </summary>
        [Fact]
        public void Schedule_OneMinutePeriodFiresEveryMinute_AndALateCheckStillSchedulesTheNext()
        {
            // DateTime.Today gives midnight of the current day, so the test does not depend on the
            // time it runs.
            var ten = DateTime.Today.AddHours(10);
            var everyMinute = new JsonImportSettings { ScheduledPeriod = 1 };
            Assert.True(everyMinute.ShouldRun(ten.AddSeconds(30)));
            Assert.True(everyMinute.ShouldRun(ten.AddSeconds(90)));
            // The scheduler was busy for minutes: this check misses its slot, the next one runs.
            Assert.False(everyMinute.ShouldRun(ten.AddMinutes(5)));
            Assert.True(everyMinute.ShouldRun(ten.AddMinutes(5).AddSeconds(5)));
        }

        /// <summary>
        /// Two tokens with no text between them are both replaced, and the literal prefix is kept.
        /// </summary>
        [Fact]
        public void TokenTemplate_KeepsAdjacentTokens()
        {
            // For 6 May 2024 14:30, {YYYYMMDD} becomes 20240506 and {HHMM} becomes 1430, with the
            // hour in 24-hour form. Behind "B" this gives "B202405061430".
            Assert.Equal("B202405061430", TokenStringBuilder.BuildStringForTemplate("B{YYYYMMDD}{HHMM}", new DateTime(2024, 5, 6, 14, 30, 0)));
        }

        /// <summary>
        /// ExpandLinesForMultipleReceipts turns one voucher line with several receipts into one
        /// line per receipt. Each line's quantity is taken from its receipt's RcptQty, and a
        /// receipt with quantity zero produces no line.
        /// </summary>
        [Fact]
        public void SLVoucher_SplitSkipsAReceiptWithNoQuantity_AndKeepsTheRest()
        {
            // The line's Qty of 5 equals the receipts' total, 3 + 0 + 2. Price is set but not
            // checked.
            var line = new DynSLVoucherTransaction { Qty = 5, Price = 2, Receipt = new Receipt { RcptNbr = "R1", RcptQty = 3 } };
            // R2 has a quantity of zero, so the expansion must skip it.
            line.AdditionalReceipts.Add(new Receipt { RcptNbr = "R2", RcptQty = 0 });
            line.AdditionalReceipts.Add(new Receipt { RcptNbr = "R3", RcptQty = 2 });
            // The collection initializer adds the line to the Transactions list the voucher
            // already has.
            var voucher = new DynSLVoucher { Transactions = { line } };
            voucher.ExpandLinesForMultipleReceipts();
            // Assert.Equal compares in order. The line from additional receipt R3 with 2 comes
            // first, and the line keeping the original receipt R1 with 3 comes last. No line
            // exists for R2.
            Assert.Equal(new[] { "R3:2", "R1:3" }, voucher.Transactions.Select(t => t.Receipt.RcptNbr + ":" + t.Qty));
        }

        // The ERP data libraries' message names per resource ("<namespace>.Messages" in its assembly), with the most
        // arguments their callers pass.
        private static readonly (string Assembly, string Resource, string Names)[] MessageNames =
        {
            ("Bridevel", "Bridevel.Messages",
                "AccessDenied:0 AdditionalWhereClauseFailed:2 AdminConnectionRequired:0 BusinessObjectAlreadyExists:1 " +
                "BusinessObjectIllegalExec:0 BusinessObjectIllegalOption:0 BusinessObjectIllegalSave:0 " +
                "CannotDeleteRole:1 CannotFindClass:2 CannotFindLibrary:1 ColumnExists:3 ColumnManagementNotSupported:0 " +
                "ColumnNameInvalid:0 ColumnNotFound:3 ColumnNotUserColumn:3 ContextValueInvalid:0 " +
                "CreateDatabaseNotSupported:0 CurrencyInvalid:1 DataColumnNotFound:2 DataspaceNameInvalid:0 " +
                "DataspaceNotFound:1 DataspaceVersionIncorrect:3 DecimalPlacesInvalid:0 DomainNotFoundForMetaColumn:2 " +
                "ESB_FromLogicalIDInvalid:0 ESB_TenantIDInvalid:0 ESB_ToLogicalIDInvalid:0 ESB_XmlInvalid:0 " +
                "ForeignKeyMismatch:5 ForeignKeyViolation:4 InputLevelCountIllegalUse:0 InstanceDefined:2 " +
                "InstanceGroupCannotChange:0 InstanceNameInvalid:0 InstanceNotDefined:1 InstanceNotOpen:1 " +
                "InvalidDataType:1 InvalidRelatedColumnDefinition:2 KeySpecificationIllegal:0 LicenseNumberExpired:1 " +
                "LicenseNumberInvalid:1 LicenseTemplateInvalid:0 LicensingNotSupported:0 LoginTokenInvalid:0 " +
                "MathResultIllegal:1 MathScaleInvalid:0 MathSyntaxError:0 MaxUsersExceeded:1 " +
                "NextNumberSequenceUndefined:1 OwnerInstanceNotSame:0 PasswordAgeError:1 PasswordLengthError:2 " +
                "PasswordModificationNotSupported:0 PasswordReuseError:1 PasswordSimilarityError:0 PrimaryKeyNotFound:2 " +
                "Pub InstanceNotOpen:1 QueryColumnNotFound:1 QuerySyntaxError:2 RangeParserExpressionSyntaxError:1 " +
                "RelatedKeySpecificationIllegal:0 RelationshipNotFound:2 RemoteTransactionEnding:1 " +
                "RemoteTransactionExists:1 RemoteTransactionStarting:1 ReportBadExpression:0 ReportSortsNotAllowed:1 " +
                "RoleExists:1 RoleNotFound:1 ScriptError:2 SettingNameInvalid:0 SettingsNotSupported:0 SSODisabled:0 " +
                "SSOUserNotAuthorized:0 Sub InstanceNotOpen:1 TableNameInvalid:0 TableNameSyntaxError:1 TableNotFound:2 " +
                "UnsupportedOperation:0 UpdateDatabaseNotSupported:0 UpdaterStatementTypeInvalid:0 UpdaterSyntaxError:0 " +
                "UpdaterWrongTable:2 UserAccountBeingDisabled:1 UserAccountDisabled:2 UserChangeNotAllowed:0 " +
                "UserDeleteNotAllowed:0 UserExists:1 UserManagementNotSupported:0 UserNotFound:2 ValueOutOfRange:2 " +
                "VersionInvalid:1 WildcardQualificationInvalid:0 WorkflowInvalidAction:1"),
            ("Bridevel", "Bridevel.DataLogic.Messages",
                "ExchangeQueryManager_QueryNotFound:1 ExchangeQueryManager_UpdaterNotFound:1"),
            ("AlviRio", "AlviRio.Messages",
                "Attachment_FilePathRequired:0 LogFilePathNotSet:1 LogFilePathNotFound:1 Notation_CannotAutoNumberLine:1 " +
                "Notation_InvalidUserID:0 Notation_CannotDeleteOnlyLink:0 NotationCtl_RecordNotFound:0 " +
                "OutgoingMail_Disposed:0 OutgoingMail_NotSetup:0 Toolbar_ClassNameRequired:0 Toolbar_ItemTypeRequired:0 " +
                "Toolbar_BitmapEnabledRequired:0 Toolbar_BitmapHoverRequired:0 Toolbar_BitmapDisabledRequired:0 " +
                "Toolbar_ToolbarClassNameRequired:0 Topology_DuplicateDataSource:2 Topology_InvalidVfinInstance:2 " +
                "Topology_InvalidVmfgInstance:2 Topology_InvalidVscpInstance:2 Topology_InvalidVtaInstance:2 " +
                "Topology_InvalidVqInstance:2 Topology_InvalidIqmInstance:2 UserCatalog_ReadOnly:0 " +
                "UserCatalog_NameReadOnly:0 UserCatalog_TypeReadOnly:0 VxcFixExchange101to102_LogHeader:1 " +
                "VxcFixExchange101to102_LogMessage:2 VxcFixExchange101to102_LogFooter:1"),
            ("VmfgFinancials", "Bridevel.Vmfg.Financials.Messages",
                "AccountingEntityNotFound:1 BankAccountNotFound:1 CashReceiptAlreadyPosted:1 " +
                "CashReceiptBankAccountRequired:0 CashReceiptCheckDateRequired:0 " +
                "CashReceiptCurrencyRoundingAccountNotFound:2 CashReceiptDepositIDAlreadyCleared:1 " +
                "CashReceiptDistributionOutOfBalance:1 CashReceiptFailedToObtainDepositID:0 " +
                "CashReceiptInvalidPostingDate:1 CashReceiptTotalMismatch:2 ColumnProtected:1 " +
                "CostInvTrans_FailedPOLookup:1 CurrencyNotFound:1 CustomerNotFound:1 CustOrderLineNotFound:2 " +
                "CustOrderNotFound:1 DutyGLAcctIDInvalid:1 DutyGLAcctIDNotFound:1 EntityNotFound:1 GLAcctIDInvalid:1 " +
                "GLAcctIDNotFound:1 GLInterfaceAccountNotFound:1 GlobalFinInstalledSaveNotAllowed:1 HtsCodeNotFound:1 " +
                "InvoiceNotFound:1 JournalChangesNotAllowed:0 MemoVoucherNotFound:1 ParentRecordNotFound:1 " +
                "PayableGLAcctIDInvalid:1 PayableGLAcctIDNotFound:1 PayablesAcctPdClosed:1 PayablesAlreadyPosted:1 " +
                "PayablesBadDate:1 PayablesCannotUnvoid:0 PayablesCurrencyRoundingAccountNotFound:2 " +
                "PayablesDistributionOutOfBalance:1 PayablesHeaderLinesMismatch:2 PayablesInvalidPostingDate:1 " +
                "PayablesInvoiceIDReqd:0 PayablesPOCurrencyMismatch:0 PayablesPOEntityMismatch:0 " +
                "PayablesReceiverIDReqd:0 PayablesSiteIDRequired:0 POGLAcctIDInvalid:1 POGLAcctIDNotFound:1 " +
                "PrepayInvoiceInvalid:1 PrepayInvoiceNotFound:1 PrepayOrderInvalid:1 PrepayOrderNotFound:1 " +
                "PurcOrderLineNotFound:2 PurcOrderNotFound:1 ReceivableAlreadyPosted:1 ReceivableAlreadyPrinted:0 " +
                "ReceivableGLAcctIDInvalid:1 ReceivableGLAcctIDNotFound:1 ReceivablesCurrencyRoundingAccountNotFound:2 " +
                "ReceivablesDistributionOutOfBalance:1 ReceivablesInvalidPostingDate:1 ReceivablesTotalMismatch:2 " +
                "ReceiverLineNotFound:4 RemitToAddrNoNotFound:2 SalesrepNotFound:1 SFReceivablesInvalidPostingDate:1 " +
                "SFReceivablesTotalMismatch:2 ShipperLineNotFound:4 SiteNotFound:1 TermsNotFound:1 VatCategoryNotFound:1 " +
                "VatCodeNotFound:1 VatGLAcctIDInvalid:1 VatGLAcctIDNotFound:1 VatRcvGLAcctIDInvalid:1 " +
                "VatRcvGLAcctIDNotFound:1 VendorNotFound:1 VoucherNotFound:1 VrPayable_CancelledNotAllowed:1 " +
                "VrPayable_CannotFindHeaderRow:3 VrPayable_ExchangeRateNotFound:2 VrPayable_InvalidInvoiceStyle:1 " +
                "VrPayable_InvalidPayStatus:1 VrPayable_TableNotFound:1 VrReceivable_ExchangeRateNotFound:2 " +
                "VrReceivable_InvalidInvoiceStyle:1 VrReceivable_TableNotFound:1 WithholdingCodeNotFound:1 " +
                "WorkOrderInvalid:4 WorkOrderNotFound:4"),
            ("VmfgInventory", "Bridevel.Vmfg.Inventory.Messages",
                "_PartLocation_LocationIDRequired:0 _PartLocation_PartIDRequired:0 _PartLocation_SiteIDRequired:0 " +
                "_PartLocation_StockQtyRequired:0 _PartLocation_WarehouseIDRequired:0 AdjustmentReasonNotFound:1 " +
                "CarrierNotFound:1 ColumnProtected:1 ContactNotFound:1 CoProductNotFound:1 CountryNotFound:1 " +
                "CustomerNotFound:1 CustomerShipToNotFound:2 CustOrderNotFound:1 DeleteInventoryLinkedToCoNoDelete:2 " +
                "DeleteInventoryPostedNoDelete:1 DescReqd:0 GLAcctIDInvalid:1 GLAcctIDNotFound:1 IbtAddLocationFailed:1 " +
                "IbtAddPartLocationFaild:1 IbtCancelledNoChanges:1 IbtClosedNoChanges:1 IbtCrossEntityNotAllowed:0 " +
                "IbtDefaultWhseLocReqd:1 IbtFromWhseReqd:0 IbtHasTrcReceiveAllNotAllowed:1 IbtHasTrcShipAllNotAllowed:1 " +
                "IbtLineFullyReceived:0 IbtLineFullyShipped:0 IbtLocationNotFound:1 IbtLocationNotTransit:1 " +
                "IbtOwnerIDReqd:0 IbtpartIDRequired:0 IbtPartNotTraced:1 IbtReceiptNoShipperIDsFound:0 " +
                "IbtReceiptShipperIDNotFound:1 IbtReceiptShipperIDReqd:0 IbtReceiverIbtLineNotFound:1 " +
                "IbtReceiverIbtNotFound:1 IbtRecvTraceIDNotFound:1 IbtShippedNoChanges:1 IbtShippedNoDelete:1 " +
                "IbtShipperIbtLineNotFound:1 IbtShipperIbtNotFound:1 IbtShipTraceIDNotFound:1 IbtSiteIDReqd:0 " +
                "IbtToWhseReqd:0 IbtTraceReqd:3 IbtUserQtyInvalid:0 IbtWarehouseChangeNotAllowed:0 " +
                "IbtWhseDefaultLocReqd:1 InvalidFromWarehouseLocationForPart:3 InvalidToWarehouseLocationForPart:3 " +
                "InventoryTraceRequired:0 InventoryTransactionTypeInvalid:0 InventoryTransactionTypeReqd:0 " +
                "InventoryTransClosedPeriod:0 InventoryTransConsumablePartNotAllowed:1 " +
                "InventoryTransCPPartiallyLinkedToCO:0 InventoryTransECNLocked:1 InventoryTransFromLocReqd:0 " +
                "InventoryTransFromWhseReqd:0 InventoryTransHeightInvalid:0 InventoryTransHeightReqd:0 " +
                "InventoryTransInvalidQty:0 InventoryTransLengthInvalid:0 InventoryTransLengthReqd:0 " +
                "InventoryTransNotFound:1 InventoryTransPieceCountInvalid:0 InventoryTransRequirementKeyMissing:0 " +
                "InventoryTransToLocReqd:0 InventoryTransToWhseReqd:0 InventoryTransWidthInvalid:0 " +
                "InventoryTransWidthReqd:0 InventoryTransWOCannotBeLinkedtoCO:0 InventoryTransWOPartiallyLinkedToCO:0 " +
                "IssueReasonNotFound:1 MissingWorkOrderKey:0 ObsoletePartDeleteNotAllowed:1 PackageTypeNotFound:1 " +
                "ParentRecordNotFound:1 PartHasInvTransNoDelete:1 PartIDReqd:0 PartInvalid:2 PartInventoryLocked:1 " +
                "PartLabelFormatNotFound:1 PartLocationLocked:3 PartLocationNegativeBalance:3 PartLocationNotFound:3 " +
                "PartLocationOnHold:3 PartLocationOnHoldUnavailable:3 PartLocationTransitOnly:3 PartNotAvailable:1 " +
                "PartNotFound:1 PartsSiteNotFound:2 PartTariffCodeNotFound:1 PartUnitOfMeasureNotFound:1 " +
                "PartVendorNotFound:1 PartWarehouseNotFound:1 PhysicalInventoryCountCountClosed:1 " +
                "PhysicalInventoryCountCountIDNotFound:1 PhysicalInventoryCountCountIDReqd:0 " +
                "PhysicalInventoryCountCountTagNoReqd:0 PhysicalInventoryCountHeightGTZero:0 " +
                "PhysicalInventoryCountHeightReqd:0 PhysicalInventoryCountLengthGTZero:0 " +
                "PhysicalInventoryCountLengthReqd:0 PhysicalInventoryCountPartNotPieceTracked:1 " +
                "PhysicalInventoryCountQtyExceedsMaxLotQty:1 PhysicalInventoryCountQtyGTZero:0 " +
                "PhysicalInventoryCountSubTagNoNotFound:2 PhysicalInventoryCountSubTagReqd:0 " +
                "PhysicalInventoryCountTagAlreadyCounted:1 PhysicalInventoryCountTagNoIsVoid:1 " +
                "PhysicalInventoryCountTagNoNotFound:1 PhysicalInventoryCountTagNotYetCounted:1 " +
                "PhysicalInventoryCountWidthGTZero:0 PhysicalInventoryCountWidthReqd:0 PieceTrackingNoPiecesFound:6 " +
                "PieceTrackingNotEnoughPieces:6 RegionNotFound:1 RequirementNotFound:1 ShipViaNotFound:1 " +
                "SiteIDRequired:0 SiteNotFound:1 SkidPartIDNotFound:1 TraceAProperty1NotEditable:0 " +
                "TraceAProperty2NotEditable:0 TraceAProperty3NotEditable:0 TraceAProperty4NotEditable:0 " +
                "TraceAProperty5NotEditable:0 TraceAvailableDateTitle:0 TraceExpirationDateTitle:0 " +
                "TraceMissingProperty:0 TraceNProperty1NotEditable:0 TraceNProperty2NotEditable:0 " +
                "TraceNProperty3NotEditable:0 TraceNProperty4NotEditable:0 TraceNProperty5NotEditable:0 " +
                "TraceNumberingIDNotFound:1 TraceProductionDateTitle:0 TraceQtyExceedsMaxAllowed:2 TraceQtyMismatch:0 " +
                "TraceReceiveByDateTitle:0 TraceShipByDateTitle:0 UnitOfMeasureNotFound:1 UserDimension1NotFound:1 " +
                "UserDimension2NotFound:1 VendorNotFound:1 WarehouseNotFound:1 WHLabelFormatIDNotFound:1 " +
                "WipVasIDNotFound:1 WorkOrderNotFound:1"),
            ("VmfgPurchasing", "Bridevel.Vmfg.Purchasing.Messages",
                "AccountingEntityNotFound:1 AccountingPeriodClosed:0 AvgCost_AvgCostRunError:0 " +
                "AvgCost_CannotStartAvgCostExe:0 CarrierNotFound:1 ColumnProtected:1 ContactNotFound:1 " +
                "CopyOrderSourceNotFound:1 CurrencyIDRequired:0 CurrencyNotFound:1 CustomerQuoteNotFound:2 " +
                "CustOrderLineDelSchedNotFound:3 CustOrderLineNotFound:1 DemandPartIDRequired:0 " +
                "DemandSuppLinkInvalidPOLinkForOp:6 DemandSuppLinkInvalidPOLinkForOp2:2 " +
                "DemandSupplyLink_DemandBaseIDReqd:0 DemandSupplyLink_DemandTypeReqd:0 " +
                "DemandSupplyLink_SupplyBaseIDReqd:0 DemandSupplyLink_SupplyTypeReqd:0 " +
                "DemSuppLinkAllocQtyExceedsAvailQty:2 EntityNotFound:1 ExpenseGLAcctIDInvalid:1 " +
                "ExpenseGLAcctIDNotFound:1 GLAcctIDNotActiveLine:1 HeightRequired:0 IBTLineNotFound:2 " +
                "InspectionReasonNotFound:1 InvalidDemandType:1 InvalidSupplyType:1 LabelFormatIDNotFound:1 " +
                "LengthRequired:0 MultipleOperationRequirementsLinked:0 NatureOfTransCodeNotFound:1 " +
                "ParentRecordNotFound:1 PartInventoryLocked:1 PartNotFound:1 PartSiteNotFound:2 PartWarehouseNotFound2:2 " +
                "PieceCountReqd:0 PurchaseOrderCancelledNoChanges:1 PurchaseOrderPrintedNoChanges:1 " +
                "PurchaseOrderReceivedDeleteNotAllowed:1 PurcOrderDelSchedLineReqd:2 PurcOrderLineDelSchedNotFound:3 " +
                "PurcOrderLineNotFound:1 PurcOrderNotFound:1 ReceiptInvalidPOStatusForReceipt:0 " +
                "ReceiptPartLocInventoryNotActive:3 ReceiptPartLocInventoryNotHold:3 " +
                "ReceiptPOHasDelSchedRecvAllNotAllowed:1 ReceiptPOHasTraceRecvAllNotAllowed:1 " +
                "ReceiptTransactionDateClosedPeriod:1 ReceivingInspectionInvalidTraceID:0 " +
                "ReceivingInspectionMultipleRowsNotSupported:0 ReceivingInspectionNoItemsFound:2 " +
                "ReceivingInspectionNoQtysSpecified:0 ReceivingInspectionPartLocInventoryNotActive:3 " +
                "ReceivingInspectionPartNotFound:1 ReceivingInspectionPieceTrackedPartNotSupported:0 " +
                "ReceivingInspectionPurchaseOrderLineNotFound:2 ReceivingInspectionPurcOrderNotFound:1 " +
                "ReceivingInspectionQtyExceedsInspQty:0 ReceivingInspectionReceiverDelSchedNotSupported:2 " +
                "ReceivingInspectionReceiverLineNotFound:2 ReceivingInspectionReceiverNotFound:1 " +
                "ReceivingInspectionReleaseFrom:3 ReceivingInspectionReleaseTo:3 ReceivingInspectionReleaseToWorkOrder:2 " +
                "ReceivingInspectionReturnFromInsp:2 ReceivingInspectionTracedPartNotTraced:1 " +
                "ReceivingInspectionTraceProfleNotApplicable:1 ReceivingInspectionTraceQtysDoNotMachHeader:0 " +
                "ReceivingInspectionTraceRequired:0 RequirementNotFound:1 ReturnPartLocInventoryNotActive:3 " +
                "ReturnPartLocInventoryNotHold:3 ReturnPOHasDelSchedRecvAllNotAllowed:1 " +
                "ReturnPOHasTraceRecvAllNotAllowed:1 ReturnTransCodeNotFound:1 RFQLineNotFound:2 RFQNotFound:1 " +
                "RFQVendorDefaultPriceReqd:0 RFQVendorParentRecordNotFound:2 ServDispQtyExceedsOrderQty:0 " +
                "ServiceNotFound:1 ServiceOperationInvalid:3 ServiceOperationNotFound:1 ServiceSiteNotFound:2 " +
                "ServiceUsageUMRequired:0 ShipToAddrNoNotFound:1 SiteIDRequired:0 SiteNotFound:1 StateNotFound:1 " +
                "TermsNotFound:1 TraceReqdForThisTrans:0 TransCategoryNotFound:1 UnitOfMeasureNotFound:1 " +
                "VatCategoryNotFound:1 VatCodeNotFound:1 VendorArrivalCodeNotFound:1 VendorCountryNotFound:1 " +
                "VendorDefaultExpAcctNotFound:1 VendorDefTransCurrencyNotFound:1 VendorIDReqd:0 " +
                "VendorLabelFormatNotFound:1 VendorModeOfTransNotFound:1 VendorNotFound:1 VendorPortOfTransNotFound:1 " +
                "VendorWithholdingCodeNotFound:1 WarehouseNotFound:1 WidthRequired:0"),
            ("VmfgShared", "Bridevel.Vmfg.Shared.Messages",
                "BOD_HeaderInsertFailed:0 CalendarNotFound:1 ColumnProtected:1 ContractTypeNotFound:1 " +
                "CostCategoryNotFound:1 CountryNotFound:1 CurrencyNotFound:1 CustomerNotFound:1 CustOrderNotFound:1 " +
                "DepartmentIDReqd:0 DepartmentNotFound:1 DivisionNotFound:1 EarningCodeNotFound:1 EntityNotFound:1 " +
                "GenericBOD_HeaderInsertFailed:0 GetManufacturingJournalInfo_NotMfgBatch:1 GLAccountIDReqd:0 " +
                "GLAcctIDNotFound:1 GLBurdenMapping_CostCatReq:0 GLBurdenMapping_DeptReq:0 GLBurdenMapping_InvalidMap:0 " +
                "GlobalFinInstalledSaveNotAllowed:1 IndirectIDNotFound:1 InvalidLongDescDataType:0 " +
                "InvalidTableForNextIDGen:1 JournalBatch_APInvoice:0 JournalBatch_GeneralJournal:0 JournalBatch_InvAdj:0 " +
                "JournalBatch_LaborTicket:0 JournalBatch_Material:0 JournalBatch_MaterialIssue:0 JournalBatch_Receipt:0 " +
                "JournalBatch_Service:0 JournalBatch_ServiceRec:0 JournalBatch_Shipment:0 JournalBatch_Voucher:0 " +
                "JournalBatch_WBSTransfer:0 MustSupplyConversionFactor:0 MustSupplyTaxGLAcct:0 MustSupplyTaxPercent:0 " +
                "PartNotFound:1 ProjectInfo_ProjectTypeReqd:0 ProjectInfo_SiteIdReqd:0 ProjectStatus_NotReleased:1 " +
                "ProjectTypeNotFound:1 ReceiptAvgCostApplGlobalError:0 ReceiptAvgCostExeFailure:2 " +
                "ReceiptAvgCostExeFileNotFound:1 ReceiptAvgCostExeFolderNotFound:1 ReceiptAvgCostExeLoadFailure:3 " +
                "SegmentNotFound:1 ShiftIDNotFound:1 SICNotFound:1 SiteNotFound:1 StieEntityReqd:0 SummaryCodeNotFound:1 " +
                "Sync_CannotDeleteEvents:1 TermsInstallmentPctMustBe100:0 TermsNotFound:1 TermsNotInstallment:0 " +
                "UMConversionFailed:0 UnitOfMeasureNotFound:1 UOMCategoryNotFound:1 VatTaxPercentPositive:0 " +
                "VatTaxRcvPercentPositive:0 VendorNotFound:1 Wbs_DefDeptIdReqd:0 WBSCodeNotFound:1 " +
                "WHTaxAllowPercentPositive:0 WHTaxPercentPositive:0 WithholdingCodeNotFound:1"),
        };

        /// <summary>
        /// Two checks on resources. First, each public static string property of SyncText must
        /// return non-blank text. Second, each "key:count" entry in FormatKeys and in MessageNames
        /// must exist in its resource and format cleanly with that many arguments.
        /// </summary>
        [Fact]
        public void SyncTextAndErpMessages_EveryKeyHasText_AndFormatKeysTakeTheirCallersArguments()
        {
            // The property name is passed as the assertion message, so a failure shows which key
            // is empty.
            foreach (var p in typeof(SyncText).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)))
                Assert.False(string.IsNullOrWhiteSpace((string)p.GetValue(null)), p.Name);

            // SyncText's own ResourceManager is paired with FormatKeys. Each MessageNames entry
            // gets a new ResourceManager built from its base name and the assembly loaded by that
            // simple name. Assembly.Load throws if the assembly cannot be found.
            var lists = new[] { (Resources: SyncText.ResourceManager, Names: FormatKeys) }
                .Concat(MessageNames.Select(m => (new ResourceManager(m.Resource, Assembly.Load(m.Assembly)), m.Names)));
            // The regex matches lazily from the first non-space character up to the first colon
            // followed by digits. A key may therefore contain a space: "Pub InstanceNotOpen:1"
            // gives the key "Pub InstanceNotOpen" and the count 1.
            foreach (var (resources, names) in lists)
            foreach (Match item in Regex.Matches(names, @"(\S.*?):(\d+)"))
            {
                var key = item.Groups[1].Value;
                var count = int.Parse(item.Groups[2].Value);
                // ResourceManager.GetString returns null for a key the resource does not have, and
                // the next assertion reports that key.
                var text = resources.GetString(key);
                Assert.True(text != null, key);
                // Builds placeholder arguments "<arg0>" up to "<arg(count-1)>". A count of 0 gives
                // an empty array.
                var args = Enumerable.Range(0, count).Select(i => (object)("<arg" + i + ">")).ToArray();
                // string.Format throws FormatException if the text uses an index at or above count
                // or has an unbalanced brace. So text that expects more arguments than its callers
                // pass fails here.
                var formatted = string.Format(text, args);
                // Each placeholder must appear in the output. So every index from 0 to count-1 is
                // used, and text that ignores an argument its callers pass fails.
                foreach (var a in args)
                    Assert.True(formatted.Contains((string)a), key + ": " + text);
                // No brace may be left after formatting. An escaped "{{" or "}}" turns into a
                // single brace and fails. So a key with count 0 must contain no braces at all.
                Assert.DoesNotContain("{", formatted);
                Assert.DoesNotContain("}", formatted);
            }
        }

        private sealed class NullProcessor : IExceptionProcessor
        {
            /// <summary>
            /// Always zero, because this processor never counts aborted lines.
            /// </summary>
            public int LinesAborted => 0;
            /// <summary>
            /// Each instance has its own empty event list, and none of this class's methods add to
            /// it.
            /// </summary>
            public System.Collections.Generic.List<SyncEvent> Events { get; } = new System.Collections.Generic.List<SyncEvent>();
            /// <summary>
            /// Returns a completed task holding false and the exception's message. It does not
            /// rethrow or record the exception.
            /// </summary>
            public Task<(bool, string)> HandleAsync(Exception ex) => Task.FromResult((false, ex.Message));
            public Task SetCurrentTaskAsync(TalraVan.Models.LorlerexApi.TaskWithNotes task) => Task.CompletedTask;
            public Task SetCurrentPrimaryKeyAsync(string primaryKey) => Task.CompletedTask;
            public void SetCurrentLine(CsvLine currentLine) { }
            public void SetCurrentRule(ImportRule currentRule) { }
            public void Log(string message) { }
            public void Log(string format, params object[] obj) { }
            public Task LogErrorAsync(string message) => Task.CompletedTask;
            public Task LogErrorAsync(string format, params object[] obj) => Task.CompletedTask;
            public Task JobAbortedAsync(JobAbortException ex) => Task.CompletedTask;
            public Task JobRetryAsync(JobRetryException ex) => Task.CompletedTask;
            public Task UnknownExceptionAsync(Exception ex) => Task.CompletedTask;
            public Task TablePkCollisionAsync(string tableName, string[] pkHeaders, string[] pkValues) => Task.CompletedTask;
            public Task TaskNotFoundAsync(string pkValue) => Task.CompletedTask;
            public Task MultipleTaskFoundAsync(int count, string pkValue) => Task.CompletedTask;
            public Task MultipleFieldChangesAsync(int taskId, string msg) => Task.CompletedTask;
            public Task MultipleFiledChangesLineAsync(string text) => Task.CompletedTask;
            public void LogStartValidatingSource(string source, int fileIndex) { }
            /// <summary>
            /// Always zero, because this processor keeps no timer.
            /// </summary>
            public TimeSpan ElapsedTime => TimeSpan.Zero;
        }
    }
}
