/*
 * Writes typed form field values, keyed by field code, into the dictionary handed over by
 * TaskBuilder.WithForm. Each addition goes straight into the task being built. Each method skips a
 * null value and otherwise replaces any field already stored under the same code.
 */
using System.Collections.Generic;
using System.Linq;
using LorlerexApiClient;


namespace ZenleMex.Api.Builders
{
    public class TaskFormBuilder
    {
        private readonly Dictionary<string, FormField> _fields;

        internal TaskFormBuilder(Dictionary<string, FormField> fields)
        {
            _fields = fields;
        }

        public TaskFormBuilder AddTextField(string code, string value)
        {
            if (value != null)
                _fields[code] = new FormFieldText
                {
                    Code = code,
                    Value = value
                };

            return this;
        }

        /// <summary>
        /// The int and decimal overloads store the same FormFieldNumber type, and a second call
        /// with the same code overwrites the first.
        /// </summary>
        public TaskFormBuilder AddNumberField(string code, int? value)
        {
            if (value != null)
                _fields[code] = new FormFieldNumber
                {
                    Code = code,
                    Value = value
                };

            return this;
        }

        public TaskFormBuilder AddNumberField(string code, decimal? value)
        {
            if (value != null)
                _fields[code] = new FormFieldNumber
                {
                    Code = code,
                    Value = value
                };

            return this;
        }

        /// <summary>
        /// A non-null empty list still stores a file field with no files, and each guid becomes one
        /// NewFile.
        /// </summary>
        public TaskFormBuilder AddFileField(string code, List<string> uploadedFileGuids)
        {
            if (uploadedFileGuids != null)
            {
                _fields[code] = new FormFieldNewFile
                {
                    Code = code,
                    Value = uploadedFileGuids.Select(x => new NewFile(x)).ToList()
                };
            }

            return this;
        }
    }
}
