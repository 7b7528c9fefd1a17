/*
 * Works out which QuickBooks company file a form or task points to. It reads either a form value
 * dictionary, falling back to the settings database, or a task's catalog field tied to a
 * QuickBooks data source, falling back to that source's only file. The two static methods share no
 * state and do not call each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;

namespace ZenleMex.ImportExport
{
	public static class QBHelper
	{
		/// <summary>
		/// Determines company file name from form.
		/// </summary>
		/// <param name="values">Form values</param>
		/// <param name="settings">Settings</param>
		/// <returns>Company file name</returns>
		public static string GetCompanyFileNameFromForm(
			Dictionary<string, FormValue> values,
			BaseSettings settings)
		{
			// A null dictionary, or a missing or empty "QB Company File" value, falls through to
			// the settings fallback.
			if (values != null)
			{
				var companyFile = values.CatalogFormValueByCode("QB Company File");
				if (!string.IsNullOrEmpty(companyFile)) return companyFile.Trim();
			}

			// Returns an empty string rather than null when no database is set; settings itself is
			// dereferenced unchecked.
			return settings.Database ?? string.Empty;
		}

		public static void GetCompanyFileNameForFormWithDataSource(
			IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
			string dataSourceId, int? dataSourceFieldId, SyncItemsContainerV2 container,
			out string fileName, out string companyName)
		{
			// Both outputs start null, so the later branches decide whether anything is found and
			// the final check can test fileName.
			fileName = companyName = null;

			if (form == null) throw new ArgumentNullException(nameof(form));
			if (task == null) throw new ArgumentNullException(nameof(task));
			if (container == null) throw new ArgumentNullException(nameof(container));

			var dataSource = container.FindQBDataSource(dataSourceId);
			if (dataSource == null) throw new Exception("QuickBooks Data Source not found");

			var compFileCatalogsForDataSource = container.GetQBCompanyFileCatalogs(dataSourceId);
			// Candidate fields are catalog fields whose catalog is one of the data source's
			// company-file catalogs; null entries are skipped.
			var compFileFields = form.Where(f => f != null && f.FieldType == FieldTypeId.Catalog
				&& f.CatalogId.HasValue && compFileCatalogsForDataSource.Contains(f.CatalogId.Value)).ToArray();

			// With no field id, the first candidate is taken, or none. With an id, a missing match
			// throws instead of falling back.
			var compFileCatalogField = !dataSourceFieldId.HasValue
				? compFileFields.FirstOrDefault()
				: compFileFields.FirstOrDefault(m => m.LocalId == dataSourceFieldId) ?? throw new Exception($"QuickBooks company file field #{dataSourceFieldId} not found");

			// Only a value with no RowId counts, so values inside table rows are ignored.
			var compFileFormValue = compFileCatalogField == null ? null : task.Form?.FirstOrDefault(f =>
				f?.Field?.Id == compFileCatalogField.LocalId && !f.RowId.HasValue);

			// Catalog index 0 carries the company name and index 1 the file name. The value is
			// used only when the file name is non-empty.
			if (compFileFormValue != null && compFileFormValue.ContainsCatalogValuesIndex(1)
				&& !string.IsNullOrEmpty(compFileFormValue.CatalogItemValues[1]))
			{
				companyName = compFileFormValue.CatalogItemValues[0];
				fileName = compFileFormValue.CatalogItemValues[1];
			}
			else if (dataSource.Files?.Length == 1)
			{
				// With no usable form value, a data source holding exactly one file supplies both
				// names.
				var companyFile = dataSource.Files.First();
				companyName = companyFile.Name;
				fileName = companyFile.FileName;
			}
			else if (dataSource.Files == null || !dataSource.Files.Any())
			{
				// An empty or null file list throws. With two or more files and no form value,
				// nothing is set and the check below throws.
				throw new Exception(string.Format(SyncText.QB_DataSourceIsEmpty, dataSource.Name));
			}

			if (string.IsNullOrEmpty(fileName))
				throw new Exception("QuickBooks company file has not been detected from the data source");
		}
	}
}
