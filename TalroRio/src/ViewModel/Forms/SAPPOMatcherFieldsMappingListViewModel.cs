/*
 * Builds the rows for mapping form fields to SAP fields. It lists top-level and non-table-child
 * fields first, then each table row followed by its child fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{

    internal class SAPPOMatcherFieldsMappingListViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// A leading null entry acts as the "no SAP field" choice. Union also drops duplicate
        /// fields.
        /// </summary>
        private readonly SAPField[] _sapFields;

        public SAPPOMatcherFieldsMappingListViewModel(List<FieldMetaData> formFields, IEnumerable<SAPField> sapFields, ExternalSourceMapping[] mapping)
        {
            Fields = new ObservableCollection<SAPFieldMapViewModel>();
            // Lets WPF bindings read the collection across threads under one static lock shared by
            // all instances.
            BindingOperations.EnableCollectionSynchronization(Fields, _syncLock);
            _sapFields = new SAPField[] { null }.Union(sapFields).ToArray();
            // A child is kept only if its parent is found and is not a table. An unknown parent
            // yields null, which does not equal false.
            foreach (var item in formFields
                    .Where(_ => !_.IsTable && (!_.ParentId.HasValue || formFields?.FirstOrDefault(x => x.LocalId == _.ParentId)?.IsTable == false))
                    .Where(a => a.FieldType != FieldTypeId.ItemsList && a.FieldType != FieldTypeId.Table)
                    .OrderBy(a => a.Index).ThenBy(a => a.LocalId))
                Fields.Add(new SAPFieldMapViewModel(item.LocalId, item.Name, item.IsTable, _sapFields, FindMapping(mapping, item.LocalId)));
            // Tables and their children go last, each in Index then LocalId order.
            foreach (var table in formFields.Where(a => a.IsTable).OrderBy(a => a.Index).ThenBy(a => a.LocalId))
            {
                Fields.Add(new SAPFieldMapViewModel(table.LocalId, table.Name, table.IsTable, _sapFields, FindMapping(mapping, table.LocalId)));
                foreach (var item in formFields.Where(a => a.ParentId == table.LocalId).OrderBy(a => a.Index).ThenBy(a => a.LocalId))
                    Fields.Add(new SAPFieldMapViewModel(item.LocalId, item.Name, item.IsTable, _sapFields, FindMapping(mapping, item.LocalId)));
            }
        }

        /// <summary>
        /// Returns the first mapping for the field, or null when none matches or the array is null.
        /// </summary>
        private ExternalSourceMapping FindMapping(ExternalSourceMapping[] mapping, int fieldId)
        {
            return mapping?.FirstOrDefault(m => m.FieldId == fieldId);
        }

        public ObservableCollection<SAPFieldMapViewModel> Fields { get; }

        private static readonly object _syncLock = new object();
    }


}
