/*
 * Checks QuickBooks paid status for open bills. It filters the incoming task stream, builds a bill
 * for each remaining task, and sends one paid-status request per company file through the service
 * callback from the exporter factory. Credit memos are not sent; they are finished locally with a
 * skip message. Each task id put into a request is marked in the container's PendingTasks set
 * before sending and unmarked if sending fails, so a later run does not queue the same task twice
 * while a check is outstanding.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    public class QBBillCheckingPaidProvider : QBBillExportProvider
    {
        public QBBillCheckingPaidProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
            ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime,
            IQBExporterFactory exporterFactory)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory, false)
        {
        }

        /// <summary>
        /// Per-task data gathered before sending: the target company file, which is the grouping
        /// key, the company name when a data source supplies one, and the bill built from the task.
        /// </summary>
        private class QBFileRequest
        {
            public int TaskId { get; set; }

            public string FileName { get; set; }

            public string CompanyName { get; set; }

            public QBBillAdd Bill { get; set; }
        }

        protected override bool ReadTaskOnExport => false;

        public override async Task DoExportAsync(IEnumerator<TaskWithNotes> tasks)
        {
            // Without a callback nothing is done and no counters change; the callback is cleared
            // after an aborted connection below, so a later call can get a fresh one.
            var callback = _exporterFactory.GetServiceClientCallback();
            if (callback != null)
            {
                SuccessExportMessage = null;
                List<TaskWithNotes> processingTasks = new List<TaskWithNotes>();
                int pendingCount = 0;
                // Current is read before MoveNext, so the enumerator must already be on its first
                // task; continue jumps to the while condition, so skipped tasks still advance it.
                do
                {
                    TaskWithNotes task = tasks.Current;
                    if (!RegisterHelper.CheckRequestedStep(Settings, task, Logger))
                        continue;
                    // A task already awaiting a result only adds to the count in the log message;
                    // in real-time mode the separate paid-status pending set is checked too.
                    if (Container.PendingTasks.IsPending(FormId, task.Id)
                        || (IsRealTime && Container.PendingPaidStatusTasks.IsPending(FormId, task.Id)))
                    {
                        pendingCount++;
                        continue;
                    }
                    if (task.CloseDate == null)
                        processingTasks.Add(task);
                } while (tasks.MoveNext());

                if (!processingTasks.Any())
                {
                    Logger.Log(pendingCount == 0
                        ? SyncText.CheckingPaidStatusNoTask
                        : string.Format(SyncText.CheckingPaidStatusNoTaskWithPending, pendingCount));
                    return;
                }
                var parentDic = FormHelper.GetTableDic(Form);
                List<QBFileRequest> fileRequests = new List<QBFileRequest>();
                foreach (var task in processingTasks)
                {
                    try
                    {
                        QBFileRequest fileRequest = new QBFileRequest
                        {
                            TaskId = task.Id
                        };
                        // With a data source configured, both file name and company name come from
                        // it; otherwise only the file name is derived from form values and
                        // CompanyName stays null.
                        if (Settings.QBDataSourceId != null)
                        {
                            QBHelper.GetCompanyFileNameForFormWithDataSource(Form,
                                task,
                                Settings.QBDataSourceId,
                                Settings.QBDataSourceFieldId,
                                this.Container,
                                out string requestFileName, out string requestCompanyName);
                            fileRequest.FileName = requestFileName;
                            fileRequest.CompanyName = requestCompanyName;
                        }
                        else
                        {
                            fileRequest.FileName = QBHelper.GetCompanyFileNameFromForm(
                                FormHelper.GetFormValueCodes(parentDic, Form, task), Settings);

                            // A log line is written only when the task targets a company file
                            // other than the configured default database.
                            if (fileRequest.FileName != Settings.Database)
                                Logger.Log(SyncText.CheckingQBPaidStatusViaCompanyFile, task.Id, fileRequest.FileName);
                        }

                        fileRequest.Bill = CreateBill(Form, task, parentDic, Settings.QBMapping);

                        // Credit memos are completed here and never queued, and Success counts
                        // both paths; if completion throws, the wrapped exception goes to the
                        // catch below and the task counts as an error instead.
                        if (fileRequest.Bill.IsCreditMemo())
                            await ResultCheckStatusForCreditMemoAsync(task);
                        else
                            fileRequests.Add(fileRequest);
                        Success++;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogErrorAsync(
                            SyncText.CheckingQBPaidStatusPrepareError,
                            task?.Id,
                            ex.Message);

                        Errors++;
                    }
                }

                // One request per distinct file name; the company name of the group's first task
                // is used for the whole group.
                foreach (var fileRequestGroup in fileRequests.GroupBy(m => m.FileName))
                {
                    var firstFileRequest = fileRequestGroup.First();
                    // The BillPaidStatusTasks filter runs once, during ToArray, and
                    // AddIfNotPending marks each id as pending as it goes; ids already pending are
                    // left out, so a group can end up empty and is then skipped.
                    QBExportRequest request = new QBExportRequest
                    {
                        ExportType = QBExportType.BillPaidStatus,
                        FormId = FormId,
                        FormName = Settings.Name,
                        SyncId = Settings.Id,
                        FileName = firstFileRequest.FileName,
                        CompanyName = firstFileRequest.CompanyName,
                        BillPaidStatusTasks = fileRequestGroup.Where(m => Container.PendingTasks.AddIfNotPending(FormId, m.TaskId)).Select(m => new QBBillPaidStatusTask
                        {
                            TaskId = m.TaskId,
                            Bill = m.Bill
                        }).ToArray(),
                        IsRealTime = IsRealTime,
                        CloseAfterExport = this.Settings.CloseAfterExport,
                        ApproveAfterExport = this.Settings.ApproveAfterExport,
                        StepFieldValue = Settings.StepFieldValue,
                        ErrorApprovalPerson = Settings.ErrorApprovalPerson,
                        ReturnStepOnError = Settings.ReturnStepOnError,
                        SkipOtherStepsRerequest = Settings.SkipOtherStepsRerequest,
                        ResultCheckboxFieldId = this.Settings.ResultFieldId,
                        ResultPaymentDateFieldId = this.Settings.ResultPaymentDateFieldId,
                        ResultPaymentInfoFieldId = this.Settings.ResultPaymentInfoFieldId,
                        ResultRemainingAmountFieldId = this.Settings.ResultRemainingAmountFieldId,
                        ResultPaidAmountFieldId = this.Settings.ResultPaidAmountFieldId,
                    };
                    if (request.BillPaidStatusTasks.Any())
                    {
                        try
                        {
                            callback.DoQuickBooksExport(request);
                            foreach (var statusTask in request.BillPaidStatusTasks)
                                Logger.Log(SyncText.CheckingQBPaidStatusQueued, statusTask.TaskId);
                        }
                        catch (Exception ex)
                        {
                            // Sending failed, so the pending marks added above are released;
                            // otherwise these tasks would be skipped as pending on later runs.
                            foreach (var statusTask in request.BillPaidStatusTasks)
                                Container.PendingTasks.Remove(FormId, statusTask.TaskId);
                            // An aborted channel stops the remaining groups without raising an
                            // error; any other failure propagates to the caller after the marks
                            // are released.
                            if (ex is CommunicationObjectAbortedException)
                            {
                                //reconnect on next try
                                _exporterFactory.ClearServiceClientCallback();
                                break;
                            }
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finishes a credit-memo task with the skip message using the configured close and approve
        /// settings, rethrowing any failure as a DetailsException that carries a short and a
        /// detailed message with the task id.
        /// </summary>
        private async Task ResultCheckStatusForCreditMemoAsync(TaskWithNotes task)
        {
            try
            {
                string message = SyncText.QB_SkipCheckPaidForCreditMemo;
                await ProcessTaskAfterSuccessExportAsync(task.Id, Settings.CloseAfterExport, Settings.ApproveAfterExport, message);
            }
            catch (Exception ex)
            {
                throw new DetailsException(string.Format(SyncText.ProcessTaskExceptionShort, task.Id),
                    string.Format(SyncText.ProcessTaskException, task.Id, ex.Message), ex);
            }
        }
    }
}
