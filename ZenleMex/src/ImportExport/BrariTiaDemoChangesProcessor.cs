/*
 * Subclass of ChangesProcessor that hands form updates to an injected IUpdateTaskStrategy and does
 * nothing at the approval step. The base class does the rest of the change processing.
 */
using System.Collections.Generic;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    internal class BrariTiaDemoChangesProcessor : ChangesProcessor
    {
        private IUpdateTaskStrategy updateTaskStrategy;

        public BrariTiaDemoChangesProcessor(ApiCommunicator api, ImportSettings settings, List<FieldMetaData> form,
            TaskNotificationProcessor notifyer, ExceptionProcessor logger, IUpdateTaskStrategy updateTaskStrategy)
            : base(api, settings, form, notifyer, logger)
        {
            this.updateTaskStrategy = updateTaskStrategy;
        }

        /// <summary>
        /// This override does nothing, so no approval call or retry is made for any task result.
        /// </summary>
        protected override void ApproveWithRetry(TaskWithNotes taskResult, int retryCount = 3)
        {
            
        }

        protected override TaskWithNotes UpdateTaskForm(int taskId, FormFieldValue[] changes, int lineCount)
        {
            // The lineCount argument is not passed on. With no strategy injected, the
            // null-conditional returns null instead of throwing.
            return this.updateTaskStrategy?.UpdateTaskForm(taskId, changes);
        }
    }
}
