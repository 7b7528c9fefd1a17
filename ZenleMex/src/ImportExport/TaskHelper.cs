using System;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;


namespace ZenleMex.ImportExport
{
    public static class TaskHelper
    {
        /// <summary>
        /// Проверить существование заявки
        /// </summary>
        /// <param name="taskId">ID заявки</param>
        /// <param name="api">API-клиент</param>
        /// <param name="logger">логгер</param>
        /// <returns>объект заявки или null, если не найдена</returns>
        public static async Task<TaskWithNotes> ReadTaskAsync(int taskId, ApiCommunicator api, IWorkerLogger logger)
        {
            GetTaskResponse taskResponse = null;

            try
            {
                // Any other failure here, including a missing task, is swallowed so the caller
                // gets null instead of an exception.
                taskResponse = await api.GetTaskOrThrowAsync(taskId);
            }
            catch (Exception ex) when (ex is JobRetryException || ex is OperationCanceledException ||
                                       ex is TokenRequiredException)
            {
                throw;
            }
            catch (Exception)
            {
            }

            return taskResponse?.TaskWithNotes;
        }

        /// <summary>
        /// Проверить, согласовал ли пользователь заявку на указанном шаге
        /// </summary>
        /// <param name="task">заявка</param>
        /// <param name="step">шаг, номер с 1</param>
        /// <param name="userId">ID пользователя</param>
        /// <returns>true - если согласовал</returns>
        public static bool IsApprovedOnStep(this TaskWithNotes task, int? step, int? userId)
        {
            // A step beyond the number of approval rounds falls back to searching every round; a
            // step of 0 or below is not guarded and would index out of range. A null task throws
            // instead of reporting false.
            return task == null
                ? throw new ArgumentNullException(nameof(task))
                : step.HasValue && step <= (task.Approvals?.Length ?? 0)
                    ? task.Approvals[step.Value - 1]?.Any(p => IsPersonMadeApproval(p, userId)) == true
                    : task.Approvals?.Any(a => a?.Any(p => IsPersonMadeApproval(p, userId)) == true) == true;
        }

        /// <summary>
        /// Данные в текстовом представлении
        /// </summary>
        /// <param name="task">заявка</param>
        /// <param name="fieldId">ID поля</param>
        public static string GetTextByFieldId(this TaskWithNotes task, int fieldId)
        {
            return task.GetFormValueByFieldId(fieldId)?.Text;
        }

        /// <summary>
        /// Данные в числовом представлении, если поле содержит числовые значения
        /// </summary>
        /// <param name="task">заявка</param>
        /// <param name="fieldId">ID поля</param>
        public static decimal? GetDecimalByFieldId(this TaskWithNotes task, int fieldId)
        {
            return task.GetFormValueByFieldId(fieldId)?.Decimal;
        }

        /// <summary>
        /// Get <see cref="FormValue"/> object by field id
        /// </summary>
        /// <param name="task">Lorlerex task</param>
        /// <param name="fieldId">Field id</param>
        /// <param name="rowId">Table row id</param>
        /// <returns></returns>
        public static FormValue GetFormValueByFieldId(this TaskWithNotes task, int fieldId, int? rowId = null)
        {
            if (task ==null)
                throw new ArgumentNullException(nameof(task));
            
            // A null rowId matches only values outside table rows, so table cells need their row
            // id. The first match wins if ids repeat.
            return task.Form?.FirstOrDefault(m => m.Field.Id == fieldId && m.RowId == rowId);
        }

        /// <summary>
        /// Проверить, что заявка не Закрыта
        /// </summary>
        /// <param name="task">заявка</param>
        /// <param name="logger">логгер</param>
        public static bool CheckTaskOpened(this TaskWithNotes task, IWorkerLogger logger)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));
            
            if (task.CloseDate == null)
                return true;
            
            // A closed task is reported through the logger, so it shows in the sync events as
            // info, not as an error.
            logger.Log($"Exported task #{task.Id} is already closed");
            return false;
         }

        private static bool IsPersonMadeApproval(PersonApproval approval, int? userId)
        {
            // Only approved or approved-with-correction choices count; a null userId matches a
            // person with no id.
            return approval != null && approval.Person?.Id == userId
                                    && (approval.Choice == ApprovalChoice.Approved
                                        || approval.Choice == ApprovalChoice.ApprovedWithCorrection);
        }
        
        /// <summary>
        /// Поиск дата начала ожидания пользователя, если она была
        /// </summary>
        /// <param name="task">заявка</param>
        /// <param name="userId">ID пользователя</param>
        /// <returns>дата начала ожидания</returns>
        public static DateTime? FindStartWaitingDate(this TaskWithNotes task, int? userId)
        {
            // Waiting starts at the newest note written by someone other than the user; with no
            // such note, or no notes at all, the task creation date is used. A null userId means
            // there is nothing to wait for.
            return !userId.HasValue
                ? null
                : task.Notes?.LastOrDefault(m => m.Author?.Id != userId.Value)?.CreateDate ?? task.CreateDate;
        }
    
        /// <summary>
        /// The task read by GetTaskAsync, or null when it could not be read.
        /// </summary>
        public static TaskWithNotes EnshureRead(GetTaskResponse response) => response?.ApiError == null ? response?.TaskWithNotes : null;

        /// <summary>
        /// Hands a failed task to the error approval person: that person is added as an approver
        /// on the sync's approval step. Nothing is done without a person or a step.
        /// </summary>
        public static async Task DedicateErrorAsync(int taskId, int? approveStep, int? errorApprovalPerson, ApiCommunicator api, IWorkerLogger logger)
        {
            if (!errorApprovalPerson.HasValue || !(approveStep > 0))
                return;
            var added = Enumerable.Range(1, approveStep.Value)
                .Select(step => step == approveStep.Value ? new[] { errorApprovalPerson.Value } : new int[0]).ToArray();
            await api.AddCommentOrThrowAsync(new AddCommentParams { TaskId = taskId, AddedApprovals = added });
            logger.Log($"Task {taskId}: approver {errorApprovalPerson} added on step {approveStep}.");
        }
    }
}
