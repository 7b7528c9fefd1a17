/*
 * Wraps the task a CSV row resolves to in one of two forms. One is an existing or newly created
 * server task; the other is a line-created task that exists only as a form id and key field values
 * until it is created.
 */
using LorlerexApiClient;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    public class StrategyTask
    {
        public TaskWithNotes Task { get; }
        /// <summary>
        /// Null when no task is wrapped, as for line-created tasks.
        /// </summary>
        public int? CurrentStep => Task?.CurrentStep;
        public int? FormId { get; }

        public FormFieldValue[] KeyFormFields { get; }
        public List<FormFieldValue> NewFormFields { get; }
        public bool IsLineCreateTask { get; set; }
        public bool IsNewlyCreatedTask { get; }

        public StrategyTask(TaskWithNotes taskWithNotes)
        {
            Task = taskWithNotes ?? throw new ArgumentNullException(nameof(taskWithNotes));
        }

        public StrategyTask(TaskWithNotes taskWithNotes, bool isNewlyCreatedTask)
        {
            Task = taskWithNotes ?? throw new ArgumentNullException(nameof(taskWithNotes));
            IsNewlyCreatedTask = isNewlyCreatedTask;
        }

        public StrategyTask(int formId, FormFieldValue [] formFieldValues)
        {
            FormId = formId;
            KeyFormFields = formFieldValues;
            // NewFormFields starts as its own list holding the key values, while KeyFormFields
            // keeps the given array for later matching.
            NewFormFields = new List<FormFieldValue>(formFieldValues);
            IsLineCreateTask = true;
        }

        /// <summary>
        /// Converts an API task model into TaskWithNotes, turning each flat field into a form
        /// value.
        /// </summary>
        public StrategyTask(Task task)
        {
            Task = new TaskWithNotes
            {
                Id = task.Id,
                CreateDate = task.CreateDate,
                CloseDate = task.CloseDate,
                ModifiedDate = task.LastModifiedDate,
                Form = task.FlatFields.Select(x => x.ToFormValue()).ToArray(),
                CurrentStep =  task.CurrentStep
            };
        }
    }
}
