/*
 * Builds the rows of an export field-mapping list, one row per external source field, each
 * offering a list of form fields it can be mapped to. The choices start with an empty entry, then
 * top-level non-table fields, then fields inside tables labelled "Table: Field", and a
 * constant-value entry when allowed. Source fields are grouped by table; each non-empty table name
 * gets a header row, and each field row is given the existing mapping with the same table and
 * table field, if any.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using TalraVan.DataContract;
using TalraVan.Models;
using TalroRio.ViewModel.Forms;

namespace TalroRio.ViewModel.Forms
{
    internal class ExternalFieldsExportMappingListViewModel : NoParentBaseViewModel
    {
        private static readonly object _syncLock = new object();
        public ExternalFieldsExportMappingListViewModel(IEnumerable<FieldMetaData> formFields, IEnumerable<ExtSourceField> sourceFields, ExternalSourceMapping[] mapping, bool isConstantAllowed, bool shouldSort = true)
        {
            if (sourceFields == null) throw new ArgumentNullException(nameof(sourceFields));
            formFields = formFields ?? Enumerable.Empty<FieldMetaData>();
            var availableFormFields = new List<ExternalFieldExportMapViewModel.FormFieldInfo>
                                      {
                                          new ExternalFieldExportMapViewModel.FormFieldInfo(string.Empty, null, false)
                                      };
            // Keeps fields that are not tables and either have no parent or whose parent exists
            // and is not a table; a parent id that matches no field gives null, so that field is
            // left out.
            foreach (var formField in formFields
                                      .Where(f => (!f.IsTable && (!f.ParentId.HasValue || formFields.FirstOrDefault(x => x.LocalId == (f.ParentId ?? 0))?.IsTable == false)))
                                      .Where(a => a.FieldType != FieldTypeId.Table && a.FieldType != FieldTypeId.Title)
                                      .OrderBy(a => a.Index)
                                      .ThenBy(a => a.LocalId))
            {
                availableFormFields.Add(new ExternalFieldExportMapViewModel.FormFieldInfo(formField.Name, formField.LocalId, false));
            }

            // Child fields are listed table by table in table order, each labelled with the table
            // name cut to 25 characters.
            foreach (var table in formFields
                                  .Where(a => a.IsTable)
                                  .OrderBy(a => a.Index)
                                  .ThenBy(a => a.LocalId))
            {
                foreach (var field in formFields
                                      .Where(a => a.ParentId == table.LocalId)
                                      .OrderBy(a => a.Index)
                                      .ThenBy(a => a.LocalId))
                    availableFormFields.Add(new ExternalFieldExportMapViewModel.FormFieldInfo(Truncate(table.Name, 25) + ": " + field.Name, field.LocalId, false));
            }

            if (isConstantAllowed)
            {
                availableFormFields.Add(new ExternalFieldExportMapViewModel.FormFieldInfo("[Constant value]", null, true));
            }

            Fields = new ObservableCollection<ExternalFieldExportMapViewModel>();

            // Lets WPF bindings read Fields while it is changed on another thread, using the lock
            // shared by all instances.
            BindingOperations.EnableCollectionSynchronization(Fields, _syncLock);
            foreach (var group in sourceFields.GroupBy(m => m.Table))
            {
                if (!string.IsNullOrEmpty(group.Key)) Fields.Add(new ExternalFieldExportMapViewModel(group.Key, true, null, null, null));

                // With shouldSort false, rows keep the order of the source fields within the
                // group.
                var sortedFieldDescriptionFields = (!shouldSort) ? group : group.OrderBy(m => m.Description).AsEnumerable();
                foreach (var field in sortedFieldDescriptionFields)
                {
                    Fields.Add(new ExternalFieldExportMapViewModel(field.Description, false, field, availableFormFields, FindMapping(mapping, field), field.IsRequired));
                }
            }
        }

        private ExternalSourceMapping FindMapping(ExternalSourceMapping[] mapping, ExtSourceField field)
        {
            // The first mapping with matching table and table field wins; a null mapping array
            // gives null.
            return mapping?.FirstOrDefault(m => m.Table == field.Table && m.TableField == field.TableField);
        }

        public ObservableCollection<ExternalFieldExportMapViewModel> Fields { get; }

        private string Truncate(string text, int len)
        {
            // A 30-character name keeps its first 25 characters, loses trailing spaces and gets
            // "..."; null or short text is returned as is.
            return text?.Length > len ? text.Substring(0, len).TrimEnd() + "..." : text;
        }
    }
}
