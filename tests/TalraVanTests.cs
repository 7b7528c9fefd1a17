using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Import.Intrefaces;
using TalraVan.Resources;
using TalraVan.Utils;
using Xunit;

namespace Tests
{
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

        private static string WriteCsv(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), "talravan_" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        private static ImportSettings Settings(string path, params string[] columns) => new ImportSettings
        {
            DataSource = new CsvDataSource(path, ";", null),
            Rules = new RuleBase[]
            {
                new ImportRule
                {
                    Condition = new ImportRuleCondition { Relator = ImportRuleRelator.True },
                    Map = columns.Select(c => new ColumnMap(c, c, ColumnType.String)).ToArray()
                }
            }
        };

        [Fact]
        public async Task CsvDataSource_ReadsQuotedFieldsUnderTheHeader()
        {
            var path = WriteCsv("Id;Name;Amount\n1;\"Smith; John\";\"10,5\"\n2;\"He said \"\"hi\"\"\";7\n3;Short\n");
            try
            {
                var readers = (await new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "Id", "Name"), new NullProcessor())).ToList();
                var reader = Assert.Single(readers);
                Assert.Equal(new[] { "Id", "Name", "Amount" }, reader.Headers);

                Assert.True(await reader.NextLineAsync());
                Assert.Equal("Smith; John", reader.GetField("Name"));
                Assert.Equal(10.5m, reader.GetMoney("Amount"));
                Assert.True(await reader.NextLineAsync());
                Assert.Equal("He said \"hi\"", reader.GetField("Name"));
                Assert.Equal(7m, reader.GetNumber("Amount"));
                Assert.True(await reader.NextLineAsync());
                // A record shorter than the header has no value for the missing column.
                Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetField("Amount"));
                Assert.False(await reader.NextLineAsync());
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task CsvDataSource_MappedColumnMissingFromHeader_AbortsTheJob()
        {
            var path = WriteCsv("Id;Name\n1;A\n");
            try
            {
                var ex = await Assert.ThrowsAsync<JobAbortException>(() =>
                    new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "Id", "Vendor"), new NullProcessor()));
                Assert.Contains("Vendor", ex.Message);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ConvertHelper_ParsesTheFormatsImportsUse()
        {
            Assert.Equal(1.5m, ConvertHelper.GetNumber("1,5", NumberStyles.Number));
            Assert.Equal(1234.5m, ConvertHelper.GetNumber("1234.50", NumberStyles.Number));
            Assert.Null(ConvertHelper.GetNumber("  ", NumberStyles.Number));
            Assert.Throws<LineAbortException>(() => ConvertHelper.GetNumber("abc", NumberStyles.Number));

            Assert.Equal(new DateTime(2020, 12, 25), ConvertHelper.GetDate("25.12.2020"));
            Assert.Equal(new DateTime(2021, 3, 7), ConvertHelper.GetDateMMDDYY("03/07/2021"));
            Assert.Equal(new DateTime(2021, 3, 7), ConvertHelper.GetDateMMDDYY("3/7/21 02:15:00 PM"));
            Assert.Equal(new DateTime(2021, 3, 15), ConvertHelper.GetDateTimeYMD("2021/03/15"));
            Assert.Equal(new DateTime(2021, 3, 15), ConvertHelper.GetDateNumber(20210315m));
            Assert.Throws<LineAbortException>(() => ConvertHelper.GetDate("2020-12-25"));
            Assert.Throws<LineAbortException>(() => ConvertHelper.GetDateNumber(20211345m));
        }

        [Fact]
        public async Task ColumnTypeConverter_ReadsTypedValuesFromARow()
        {
            var path = WriteCsv("Date;Due;Money;Blank\n25.12.2020 00:00:00;12/31/2021;\"1 234,50\";\n");
            try
            {
                var reader = (await new CsvDataSource(path, ";", null).GetReadersAsync(Settings(path, "Date"), new NullProcessor())).Single();
                Assert.True(await reader.NextLineAsync());
                Assert.Equal(new DateTime(2020, 12, 25), reader.GetDate("Date"));
                Assert.Equal(DateTimeKind.Utc, reader.GetDate("Date").Value.Kind);
                Assert.Equal(new DateTime(2021, 12, 31), reader.GetDateMMDDYY("Due"));
                Assert.Null(reader.GetString("Blank"));
                Assert.Null(reader.GetNumber("Blank"));
                Assert.Throws<LineAbortException>(() => reader.GetDate("Due"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void SyncText_EveryKeyHasText_AndFormatKeysTakeTheirCallersArguments()
        {
            foreach (var p in typeof(SyncText).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)))
                Assert.False(string.IsNullOrWhiteSpace((string)p.GetValue(null)), p.Name);

            foreach (var item in FormatKeys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var key = item.Split(':')[0];
                var count = int.Parse(item.Split(':')[1]);
                var text = SyncText.ResourceManager.GetString(key);
                Assert.True(text != null, key);
                var args = Enumerable.Range(0, count).Select(i => (object)("<arg" + i + ">")).ToArray();
                var formatted = string.Format(text, args);
                foreach (var a in args)
                    Assert.True(formatted.Contains((string)a), key + ": " + text);
                Assert.DoesNotContain("{", formatted);
                Assert.DoesNotContain("}", formatted);
            }
        }

        private sealed class NullProcessor : IExceptionProcessor
        {
            public int LinesAborted => 0;
            public System.Collections.Generic.List<SyncEvent> Events { get; } = new System.Collections.Generic.List<SyncEvent>();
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
            public TimeSpan ElapsedTime => TimeSpan.Zero;
        }
    }
}
