/*
 * Checks the paid status of invoice tasks in one batch against a payment data source reached
 * through a connector proxy. DoExportAsync collects open tasks on the requested step, leaving out
 * those already pending in real-time mode. ProcessCheckingPaidAsync reads each task's voucher id
 * and current result values, queries all distinct vouchers in one call, and runs DoPaidCheckAsync
 * per task. DoPaidCheckAsync writes only changed result fields and decides whether to close or
 * approve. Every collected task is then marked pending in Container.PendingPaidStatusTasks,
 * whatever the outcome.
 */
using Connector.Interfaces;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api.Requests;
using ZenleMex.Api;
using ZenleMex.Sync;
using TalraVan.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalraVan.DataContract;

namespace ZenleMex.ImportExport
{
    public class InfVInvoiceCheckingPaidProvider : ExportProvider
    {
        /// <summary>
        /// Snapshot of one task: its voucher id plus the result-field values now on the form,
        /// compared later so that only differing fields are written.
        /// </summary>
        private class CheckingPaidTaskInfo
        {
            public int TaskId { get; set; }
            public string VoucherId { get; set; }

            public bool FormPaidChecked { get; internal set; }
            public DateTime? FormPaymentDate { get; internal set; }
            public decimal? FormPaidAmount { get; internal set; }
            public decimal? FormRemainingAmount { get; internal set; }

            public bool IsValidVoucherId() => !string.IsNullOrWhiteSpace(VoucherId);
        }

        protected override bool ReadTaskOnExport => false;

        public InfVInvoiceCheckingPaidProvider(int formId, IReadOnlyCollection<FieldMetaData> form, TalraVan.Models.Import.ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime) : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        public override async Task DoExportAsync(IEnumerator<TaskWithNotes> tasks)
        {
            SuccessExportMessage = null;

            List<TaskWithNotes> paidCheckingTasks = new List<TaskWithNotes>();

            int pendingCount = 0;

            // Current is read before the first MoveNext, so the enumerator must already sit on a
            // task. A continue jumps to the while condition, so skipped tasks still advance it.
            do
            {
                var task = tasks.Current;

                if (!RegisterHelper.CheckRequestedStep(Settings, task, Logger))
                    continue;

                // Pending tasks are only counted for the log message; tasks with a close date are
                // neither counted nor checked.
                if (IsRealTime && Container.PendingPaidStatusTasks.IsPending(FormId, task.Id))
                    pendingCount++;
                else if (!task.CloseDate.HasValue)
                    paidCheckingTasks.Add(task); //на проверку пачками
            }
            while (tasks.MoveNext());

            if (paidCheckingTasks.Any())
            {
                try
                {
                    await ProcessCheckingPaidAsync(paidCheckingTasks);
                }
                finally
                {
                    // Because this is in finally, every collected task is marked pending even when
                    // the batch throws, for example when the data source is not found.
                    paidCheckingTasks.ForEach(m => Container.PendingPaidStatusTasks.AddIfNotPending(FormId, m.Id));
                }
            }
            else
            {
                Logger.Log(pendingCount == 0 ? SyncText.CheckingPaidStatusNoTask : string.Format(SyncText.CheckingPaidStatusNoTaskWithPending, pendingCount));
            }
        }


        /// <summary>
        /// The batch is handled in DoExportAsync, and this per-task override only reports success.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task) => Task.FromResult(true);

        private async Task ProcessCheckingPaidAsync(List<TaskWithNotes> tasks)
        {
            Logger.Log(SyncText.InfV_CheckingPaidProcessTasks);

            var parentDic = FormHelper.GetTableDic(Form);

            var tasksInfo = tasks.Select(m => BuildCheckingPaidTaskInfo(m, parentDic)).ToArray();
            // Tasks with a blank voucher id stay out of the query but still reach
            // DoPaidCheckAsync, where they fail and count as errors. Distinct sends a shared
            // voucher only once.
            var vouchers = tasksInfo.Where(m => m.IsValidVoucherId()).Select(m => m.VoucherId).Distinct().ToArray();

            var vouchersPayment = GetVouchersPaymentInfo(vouchers);

            foreach (var taskInfo in tasksInfo)
            {
                try
                {
                    // A failing task goes to the failure handler and counts in Errors without
                    // stopping the loop; an exception from GetVouchersPaymentInfo is not caught
                    // here.
                    await DoPaidCheckAsync(taskInfo, vouchersPayment.FirstOrDefault(m => m.VoucherID == taskInfo.VoucherId));
                    Success++;
                }
                catch (Exception ex)
                {
                    await ProcessTaskAfterFailureExportasync(taskInfo.TaskId, ex.Message);
                    Errors++;
                }
            }

            Logger.Log(SyncText.InfV_CheckingPaidProcessTasksFinished);
        }

        private CheckingPaidTaskInfo BuildCheckingPaidTaskInfo(TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic)
        {
            var taskValueDic = FormHelper.GetFormValues(parentDic, task);
            return new CheckingPaidTaskInfo
            {
                TaskId = task.Id,
                VoucherId = taskValueDic.GetFormValue(Settings.SourceDocumentFieldId)?.GetText(),
                FormPaidChecked = taskValueDic.GetFormValue(Settings.ResultFieldId).IsBoxChecked(),
                FormPaymentDate = taskValueDic.GetFormValue(Settings.ResultPaymentDateFieldId)?.Date,
                FormPaidAmount = taskValueDic.GetFormValue(Settings.ResultPaidAmountFieldId)?.Decimal,
                FormRemainingAmount = taskValueDic.GetFormValue(Settings.ResultRemainingAmountFieldId)?.Decimal,
            };
        }


        private InfVInvoicePayment[] GetVouchersPaymentInfo(string[] vouchers)
        {
            // An empty voucher list returns no payments without looking up the data source or
            // opening a connection.
            if (vouchers == null || !vouchers.Any())
                return new InfVInvoicePayment[0];

            var db = Container.FindInfVDataSource(Settings.DataSourceId);
            if (db == null)
                throw new Exception(SyncText.DataSourceNotFound);

            var request = new InfVCheckInvoicePaymentRequest
            {
                CheckVouchers = vouchers
            };

            // The proxy is created for a 32-bit platform and disposed after the single call. A
            // non-null error message becomes an exception, and a null payment list becomes empty.
            using (var infVProvider = Connector.Client.ConnectorFactory.CreateProxy<IInfVProviderAsync>(Connector.Client.PlatformBitness.Bitness32))
            {
                var checkInvoicePaymentResult = infVProvider.Connector.CheckInvoicePayment(request, db.BuildConnectionSettings());

                if (checkInvoicePaymentResult.ErrorMessage!= null)
                    throw new Exception(string.Format(SyncText.InfV_FailedToCheckInvoicePayments, checkInvoicePaymentResult.ErrorMessage));

                return checkInvoicePaymentResult.Payments ?? new InfVInvoicePayment[0];
            }
        }



        private async Task DoPaidCheckAsync(CheckingPaidTaskInfo taskInfo, InfVInvoicePayment payment)
        {
            if (!taskInfo.IsValidVoucherId())
                throw new Exception(SyncText.InfV_VoucherIdIsNotSpecified);

            if (payment == null)
                throw new Exception(string.Format(SyncText.InfV_PaymentNotFound, taskInfo.VoucherId));

            var logger = new StringBuilder();
            var formChanges = new List<FormFieldValue>();

            var paymentInfo = payment.PaymentInfo;

            // A not-found voucher only adds a message; processing continues, so result fields
            // holding values move to false or null.
            var voucherNotFound = payment.NotFound || paymentInfo == null;
            if (voucherNotFound)
                logger.AppendLine(string.Format(SyncText.InfV_VoucherNotFound, payment.VoucherID));

            var isVoucherCancelled = paymentInfo != null && paymentInfo.IsCancelled();

            // Example: total 100 and paid 40 give unpaidAmount 60, not paid; total 100 and paid
            // 100 give 0, paid. A cancelled voucher or missing payment info gives null, and a
            // lifted comparison with null is false, so such a voucher is never paid.
            var unpaidAmount = !isVoucherCancelled ? paymentInfo?.TotalAmount - paymentInfo?.PaidAmount : null;
            var isPaid = paymentInfo != null && !paymentInfo.IsCancelled() && unpaidAmount <= 0;

            if (isVoucherCancelled)
                logger.AppendLine(string.Format(SyncText.InfV_VoucherIsCancelled, payment.VoucherID));


            // Each result field is written only when configured and different from the form's
            // current value.
            if (Settings.ResultFieldId.HasValue && taskInfo.FormPaidChecked != isPaid)
                formChanges.Add(new FormFieldValue
                {
                    FieldId = Settings.ResultFieldId.Value,
                    CheckMark = isPaid.ToCheckmark()
                });


            // Only the calendar date is kept and marked UTC, so a difference in time of day alone
            // causes no write.
            var paymentDate = paymentInfo?.LastPaidDate != null ? (DateTime?)DateTime.SpecifyKind(paymentInfo.LastPaidDate.Value.Date, DateTimeKind.Utc) : null;
            if (Settings.ResultPaymentDateFieldId.HasValue && taskInfo.FormPaymentDate != paymentDate)
                formChanges.Add(new FormFieldValue
                {
                    FieldId = Settings.ResultPaymentDateFieldId.Value,
                    Date = paymentDate
                });


            if (Settings.ResultPaidAmountFieldId.HasValue && taskInfo.FormPaidAmount != paymentInfo?.PaidAmount)
                formChanges.Add(new FormFieldValue
                {
                    FieldId = Settings.ResultPaidAmountFieldId.Value,
                    Amount = paymentInfo?.PaidAmount
                });

            if (Settings.ResultRemainingAmountFieldId.HasValue && taskInfo.FormRemainingAmount != unpaidAmount)
                formChanges.Add(new FormFieldValue
                {
                    FieldId = Settings.ResultRemainingAmountFieldId.Value,
                    Amount = unpaidAmount
                });


            // A paid task is passed on even without field changes. It is closed only when paid and
            // CloseAfterExport is set. It is approved when it is paid or has a not-found or
            // cancelled message and ApproveAfterExport is set.
            bool taskUpdateRequired = formChanges.Any() || logger.Length > 0 || isPaid;
            if (taskUpdateRequired)
            {
                var closeTask = isPaid && Settings.CloseAfterExport;
                var approveTask = (isPaid || logger.Length > 0) && Settings.ApproveAfterExport;

                await ProcessTaskAfterSuccessExportAsync(taskInfo.TaskId, closeTask, approveTask, logger.ToString(), formChanges.ToArray());
            }
        }

        /// <summary>
        /// Passes null for the last three arguments of the base failure handler.
        /// </summary>
        private Task<bool> ProcessTaskAfterFailureExportasync(int taskId, string message)
        {
            return ProcessTaskAfterFailureExportAsync(taskId, message, null, null, null);
        }
    }

    static class InfVInvoicePaymentInfoExtensions
    {
        /// <summary>
        /// True only when PayStatus equals X; null payment info yields false.
        /// </summary>
        public static bool IsCancelled(this InfVInvoicePaymentInfo paymentInfo) => paymentInfo?.PayStatus == "X";
    }
}
