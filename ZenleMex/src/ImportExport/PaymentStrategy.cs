/*
 * Provides an import strategy that turns each CSV row into a newly created task on the form given
 * at construction, plus a message-only exception type. FindTaskAsync builds a value for each
 * mapped field through the base class and sends the values to the API. It then wraps the returned
 * task in a StrategyTask.
 */
using TalraVan.Models;
using TalraVan.Models.Import;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    class GPValidationException : Exception
    {
        public GPValidationException(string message) : base(message) { }
    }

    internal class JustImportStrategy : SearchStrategy
    {
        readonly int _formId;
        readonly ExceptionProcessor _logger;

        public JustImportStrategy(Api.IApiCommunicator api, ExceptionProcessor logger, int formId, ImportSettings settings, List<FieldMetaData> form, Dictionary<FormFieldIdentity, CatalogItem[]> catalogs)
            : base(api, logger, settings, form, catalogs)
        {
            _formId = formId;
            _logger = logger;
        }

        /// <summary>
        /// Walks up the ParentId chain and returns true as soon as any ancestor is a Table-type
        /// field flagged as a table. Fields nested at any depth under a table are therefore
        /// excluded, and a field with no parent is not in a table.
        /// </summary>
        bool IsInTable(FieldMetaData field)
        {
            if (field == null)
                return false;

            var parentId = field.ParentId;
            while (parentId != null)
            {
                var parent = _form.FirstOrDefault(x => x.LocalId == parentId);
                if (parent.FieldType == FieldTypeId.Table && parent.IsTable)
                    return true;
                parentId = parent.ParentId;
            }
            return false;
        }

        /// <summary>
        /// Never searches: every row becomes a new task with the values of its mapped fields that
        /// are not inside a table.
        /// </summary>
        public override async Task<StrategyTask> FindTaskAsync(ImportRule rule, CsvRowValues values)
        {
            var valueList = new List<FormFieldValue>();
            // Only fields that the rule maps and that sit outside tables contribute, awaited one
            // at a time in form order.
            foreach (var field in _form.Where(f => !IsInTable(f) && rule.FindMap(f) != null))
                valueList.Add(await CreateFormFieldValueAsync(field, values, rule, false));
            // Fields for which no value was produced are dropped before the task is created.
            valueList.RemoveAll(v => v == null);

            // A null response or a missing task aborts just this row with a LineAbortException
            // that carries the serialized values that were sent.
            var task = (await Api.CreateFormTaskAsync(_formId, valueList.ToArray()))?.TaskWithNotes;
            if (task == null)
                throw new TalraVan.Exceptions.LineAbortException($"Unable to create task: {Newtonsoft.Json.JsonConvert.SerializeObject(valueList)}");
            return new StrategyTask(task, true);
        }
    }
}
