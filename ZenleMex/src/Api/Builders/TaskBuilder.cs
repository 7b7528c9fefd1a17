/*
 * Collects the parameters of a new task through chained calls and turns them into AddTaskParams.
 * Text is set when the builder is created. Assignee, parent task, attachment ids and form id are
 * set by the fluent methods. Form fields are written into a dictionary shared with
 * TaskFormBuilder. Build writes the form id, the non-blank attachment ids and that dictionary into
 * one params object and returns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorlerexApiClient;


namespace ZenleMex.Api.Builders
{
    public class TaskBuilder
    {
        private int? _formId;
        private readonly AddTaskParams _result;
        private readonly List<string> _files;
        private readonly Dictionary<string, FormField> _fields;


        public TaskBuilder() : this(null)
        {
        }

        public TaskBuilder(string text)
        {
            _files = new List<string>();
            _fields = new Dictionary<string, FormField>();

            _result = new AddTaskParams
            {
                Text = text
            };
        }

        public TaskBuilder AssignTo(int? userId)
        {
            _result.ResponsibleId = userId;
            return this;
        }

        public TaskBuilder SubTaskOf(int? taskId)
        {
            _result.ParentTaskId = taskId;
            return this;
        }

        public TaskBuilder AttachFile(string guid)
        {
            _files.Add(guid);
            return this;
        }

        public TaskBuilder AttachFiles(IEnumerable<string> guids)
        {
            _files.AddRange(guids);
            return this;
        }

        /// <summary>
        /// Each call replaces the form id but reuses the same field dictionary, so fields added by
        /// an earlier call stay.
        /// </summary>
        public TaskBuilder WithForm(int formId, Action<TaskFormBuilder> configureForm = null)
        {
            _formId = formId;

            if (configureForm != null)
            {
                var formBuilder = new TaskFormBuilder(_fields);
                configureForm(formBuilder);
            }

            return this;
        }

        /// <summary>
        /// Every call fills and returns the same AddTaskParams instance, and Fields is the live
        /// dictionary.
        /// </summary>
        public AddTaskParams Build()
        {
            _result.FormId = _formId;
            // Null, empty and whitespace ids are dropped, so {"a", " ", null} gives ["a"].
            _result.AttachmentIds = _files.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            _result.Fields = _fields;
            return _result;
        }
    }
}
