/*
 * Reads a form's register and hands each qualifying task to a callback. EnumerateRegisterTasks
 * fetches tasks, archive included, using the filter from CreateFormFilter. It then skips tasks
 * that CheckRequestedStep rejects and awaits the action for the rest, one at a time. Both helpers
 * treat a null StepFieldValue as having no step restriction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TaskExtensions = ZenleMex.Api.Extensions.TaskExtensions;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using static ZenleMex.Api.ApiHelpers;

namespace ZenleMex.ImportExport
{
    public static class RegisterHelper
    {
        public static RegisterFilter[] CreateFormFilter(BaseSettings settings, IEnumerable<FieldMetaData> form)
        {
            // With no step configured there is no filter, so the register query is unrestricted.
            if (settings.StepFieldValue == null)
                return Array.Empty<RegisterFilter>();

            var field = form.FirstOrDefault(x => x.FieldType == FieldTypeId.StepId);
            // A step value is set but the form has no step field, so the whole job aborts rather
            // than importing unfiltered tasks.
            if (field == null)
            {
                throw new JobAbortException(SyncText.ImportStepFieldNotFound);
            }

            return new[] {new RegisterFilter
            {
                FieldId = field.LocalId,
                OperatorId = OperatorId.Equals,
                Values = new[] {
                    new FormValueForRegister
                    {
                        FieldId = field.LocalId,
                        CurrentStep = settings.StepFieldValue
                    }
                }
            }};
        }

        public static bool CheckRequestedStep(BaseSettings settings, TaskWithNotes task, IWorkerLogger logger)
        {
            if (settings.StepFieldValue == null)
                return true;

            var taskStep = task?.Form?.FirstOrDefault(f => f.Field?.Type == FormFieldType.Step)?.ApprovalStep;
            // A task with no step field or no step value passes, so only a known, different step
            // is rejected.
            if (taskStep == null)
                return true;

            if (settings.StepFieldValue == taskStep)
                return true;

            logger?.Log($"Invalid approval step: expected step is {settings.StepFieldValue}, but task #{task?.Id} is on step {taskStep}.");
            return false;
        }

        public static async Task EnumerateRegisterTasks(int formId, List<FieldMetaData> form, ImportSettings settings, ApiCommunicator api,
            IWorkerLogger logger, Func<TaskWithNotes, Task> action, string emptyRegisterError)
        {
            if (api ==  null)
                throw new ArgumentNullException(nameof(api));

            var taskList = await api.GetFilteredRegisterV4Async(formId, CreateFormFilter(settings, form), modifiedDateFrom: null, modifiedDateTo: null, requireArchive: true);
            if (taskList == null)
                throw new JobAbortException(emptyRegisterError);

            foreach (var task in taskList.ToArray())
            {
                // Each task's step is checked again after the server-side filter; on a mismatch
                // the task is logged and skipped.
                if (!CheckRequestedStep(settings, task, logger))
                {
                    continue;
                }

                // The action is awaited before the next task is checked, so tasks are processed
                // strictly in sequence.
                await action(task);
            }
        }
    }
}
