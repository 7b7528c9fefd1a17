 /*
  * Writes each exported task as rows into a table of a Microsoft Access database, using a
  * connector created through ConnectorFactory. DoExportAsync checks the database file and target
  * table, picks an OLE DB connection string from the connector's bitness, then exports tasks from
  * the enumerator one by one. Per task, EnumerateTask flattens the form into task-level values,
  * one entry per table row and table footers. Each matching export rule turns an entry into a row
  * of a DataTable keyed by the CSV headers, and the whole table is merged in one call. Merge
  * results become a summary message or a LineAbortException that fails only that task.
  */
 using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class AccessExportProvider : ExportProvider
    {
        /// <summary>
        /// Matches the file extension case-insensitively against the Access extensions, so
        /// "Data.MDB" is accepted. Null or whitespace returns false, and so does a name with no
        /// extension, because GetExtension then gives an empty string.
        /// </summary>
        public static bool IsAccessDatabase(string name) {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var extension = Path.GetExtension(name);
            return AccessDatabaseFileExtensions.Any(m => string.Equals(m, extension, StringComparison.InvariantCultureIgnoreCase));
        }


        private static readonly string[] AccessDatabaseFileExtensions = new[] {".accdb", ".mdb"};

        public AccessExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime) : base(formId, form, settings, api, containerManager, logger, isRealTime) { }

        protected override bool ReadTaskOnExport => false;
        
        /// <summary>
        /// The loop reads tasks.Current before it first calls MoveNext, so the caller must hand
        /// over an enumerator already positioned on the first task.
        /// </summary>
        public override async Task DoExportAsync(IEnumerator<TaskWithNotes> tasks)
        {
            var dbName = Settings.Database;
            if (!File.Exists(dbName)) throw new JobAbortException(String.Format(SyncText.AccessFileNotFound, Path.GetFileName(dbName)));

            if (string.IsNullOrEmpty(Settings.DatabaseTable)) throw new JobAbortException(SyncText.AccessNoDatabaseTable);

            var headers = ExportHelper.CalculateCsvHeaders(Settings.Rules.OfType<ExportRule>().ToArray());

            using (var proxyConnector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(PlatformBitness.DualMode))
            {
                string connectionString = null;
                var platformInfo = proxyConnector.Connector.GetPlatformInfo();
                // A 64-bit process uses the ACE provider for both extensions. A 32-bit process
                // falls back to Jet, which this code allows only for .mdb, and an .accdb file
                // aborts the whole job there.
                if (platformInfo.Is64BitProcess)
                {
                    connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + dbName + ";";
                }
                else
                {
                    if (string.Equals(Path.GetExtension(dbName), ".accdb", StringComparison.OrdinalIgnoreCase)) throw new JobAbortException(SyncText.AccessAccDbNotSupported);
                    connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + dbName + ";";
                }

                do
                {
                    var t = tasks.Current;
                    try
                    {
                        // When the requested step check fails, the task is skipped without being
                        // counted as a success or an error.
                        if (RegisterHelper.CheckRequestedStep(Settings, t, Logger))
                        {
                            // если задача была пропущена - не нужно логировать, что экспорт записей отменен
                            SuccessExportMessage = null;

                            await ExportTaskAsync(headers, t, proxyConnector.Connector, connectionString);

                            Logger.Log(SyncText.ExportTaskSaved, t.Id);
                            Success++;

                        }
                    }
                    catch (LineAbortException ex)
                    {
                        // A LineAbortException fails only this task: it is logged, handed to the
                        // failure processing and counted in Errors, and the loop goes on with the
                        // next task.
                        await Logger.LogErrorAsync(SyncText.ExportTaskAborted, t?.Id.ToString() ?? "", ex.Reason);
                        await ProcessTaskAfterFailureExportAsync(t, ex.Reason);
                        Errors++;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is only logged. It is counted in neither Success nor
                        // Errors, and the loop still continues.
                        await Logger.LogErrorAsync(SyncText.ExportTaskAborted, t?.Id.ToString() ?? "", ex.Message);
                    }

                } while (tasks.MoveNext());
            }
        }

        /// <summary>
        /// The base per-task hook does no work here. The real export is the private overload below,
        /// which DoExportAsync calls with the headers, connector and connection string.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            return Task.FromResult(true);
        }
        
        private async Task ExportTaskAsync(List<string> headers, TaskWithNotes task, IDataSourceProviderAsync proxyConnector, string connectionString)
        {

            // новый процесс обработки
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            // One table is built and merged per task, with one untyped column per header in header
            // order.
            var table = new ServerDataTableBuilder();
            table.TableName(Settings.DatabaseTable);
            foreach (var header in headers)
            {
                table.AddColumn(header, null);
            }
            if (Settings.DatabaseTablePkColumns?.Any() == true)
            {
                foreach (var column in Settings.DatabaseTablePkColumns) table.AddPKColumn(column);
            }

            foreach (var taskValues in EnumerateTask(Form, task, Settings.SkipEmptyTableFooter, Settings.SkipTaskValuesIfTableExists))
            {

                // An empty header marks the task-level entry rather than a table row or footer,
                // and GetStringValues is told which case it has.
                var rName = string.IsNullOrEmpty(taskValues.Header);
                var stringValues = GetStringValues(taskValues, rName);
                // Several rules can match one entry, and each one adds its own row. For example,
                // two matching rules give two rows built from the same values.
                var ruleList = Settings.FindRule(taskValues.Header, stringValues, taskValues.IsTableFooter);

                foreach (var rule in ruleList)
                {
                    var values = await BuildRowValuesAsync(task.Id, headers, rule, taskValues);

                    if (values != null) 
                        table.AddRow(values);
                }
            }

            // All rows of the task go to the database in a single merge. A merge-level error
            // aborts the task before any summary is built.
            var mergeResult = proxyConnector.MergeOleDBData(connectionString, table.GetDataTable());
            if (mergeResult?.ErrorMessage != null) throw new LineAbortException(mergeResult.ErrorMessage);
            // The parts from EnumerateSummary are joined with ", " and end with a period, for
            // example an inserted-rows part followed by an updated-rows part.
            var taskExportSummary = string.Join(", ", EnumerateSummary(mergeResult.RowResults)) + ".";
            // If any row failed, the task still fails, even when other rows merged. The message is
            // the summary followed by each row's error on its own line.
            if (mergeResult.RowResults.Where(m => m.ErrorMessage != null).Any()) {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(taskExportSummary);
                foreach (var rowError in mergeResult.RowResults.Where(m => m.ErrorMessage != null)) sb.AppendLine(rowError.ErrorMessage);
                throw new LineAbortException(sb.ToString());
            }

            // This is reached only when every row merged without error.
            SuccessExportMessage = taskExportSummary;
            await ProcessTaskAfterSuccessExportAsync(task.Id);
        }

        private IEnumerable<string> EnumerateSummary(MergeDataRowResult[] rowResults) {

            // Errors are counted whatever the operation. For example, 2 inserts and 1 failed
            // update give the N-rows-inserted part and the one-row-with-error part, with no update
            // part.
            var insert = rowResults.Where(m => m.Operation == MergeOperation.Insert && m.ErrorMessage == null).Count();
            var update = rowResults.Where(m => m.Operation == MergeOperation.Update && m.ErrorMessage == null).Count();
            var errors = rowResults.Where(m => m.ErrorMessage != null).Count();

            if (insert + update + errors == 0) {
                yield return SyncText.AccessReportNoRows;
                yield break;
            }

            if (insert == 1) yield return SyncText.AccessReportOneRowInserted;
            else if (insert > 0) yield return string.Format(SyncText.AccessReportNRowsInserted, insert);

            if (update == 1) yield return SyncText.AccessReportOneRowUpdated;
            else if (update > 0) yield return string.Format(SyncText.AccessReportNRowsUpdated, update);

            if (errors == 1) yield return SyncText.AccessReportOneRowWithError;
            else if (errors > 0) yield return string.Format(SyncText.AccessReportNRowsWithError, errors);
        }

        /// <summary>
        /// Returns null for a rule without a map, so the caller adds no row. Otherwise values[i]
        /// holds the value for headers[i].
        /// </summary>
        private async Task<object[]> BuildRowValuesAsync(int taskId, List<string> headers, ExportRule rule, ExportTaskValues taskValues) {
            if (rule?.Map?.Any() != true) return null;
            var values = new object[headers.Count];
            for (var i = 0; i < headers.Count; i++)
                values[i] = await FindValueObjectAsync(taskId, rule.Map, headers[i], taskValues.Values, true);
            return values;
        }


        /// <summary>
        /// Yields the task-level values first, unless skipTaskValuesIfTableExists is set. In that
        /// case they are held back and yielded last, but only if no table yielded a row, since each
        /// row clears them. Table rows get a 1-based index per table.
        /// </summary>
        internal static IEnumerable<ExportTaskValues> EnumerateTask(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, bool? skipEmptyTablesFooter, bool skipTaskValuesIfTableExists)
        {
            // This is an iterator, so these checks throw on the first MoveNext and fail only the
            // current task.
            if (task == null) throw new LineAbortException("Task is null");
            if (task.Form == null) throw new LineAbortException("Task.Form is null");
            var tableDic = FormHelper.GetTableDic(form);
            ExportTaskValues taskValues = null;
            taskValues = new ExportTaskValues { Header = "", Values = FormHelper.GetFormValues(tableDic, task) };
            if (!skipTaskValuesIfTableExists)
            {
                yield return taskValues;
                taskValues = null;
            }

            foreach (var table in form.Where(f => f.IsTable))
            {
                var value = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (value?.Rows != null)
                {
                    var tableIndex = 0;
                    foreach (var row in value.Rows)
                    {
                        taskValues = null;
                        yield return new ExportTaskValues() { Header = table.Name, Values = FormHelper.GetFormValue(tableDic, task, table.LocalId, row.Id, ++tableIndex)};
                    }
                }

                // A footer is emitted for a table that has rows, or for any table when
                // skipEmptyTablesFooter is null or false.
                if ((value?.Rows?.Length ?? 0) != 0 || skipEmptyTablesFooter != true)
                {
                    // таблица записана. нужна пометка, что таблица записана и записано ее количество строк
                    var maxRowId = value?.Rows?.Max(f => (int?) f.Id) ?? -1;
                    // The footer uses the highest row id plus one. Row ids 1, 2 and 5 give 6, and
                    // a table with no rows gives -1 + 1 = 0.
                    yield return new ExportTaskValues()
                    {
                        IsTableFooter = true,
                        Header = table.Name,
                        Values = FormHelper.GetFormValue(tableDic, task, table.LocalId, maxRowId + 1)
                    };
                }

            }
            // This is reached with values only in skip mode, when no table had any rows.
            if (taskValues != null) yield return taskValues;
        }

    }
}
