/*
 * Turns name/value pairs into FormFieldValue records. Each Add finds the field by name in the
 * supplied metadata, converts the value to the slot its field type uses, and appends it. Build
 * copies the collected list into an array. The DateTime, int and double overloads turn their
 * argument into a string and pass it to the string overload.
 */
using System;
using System.Linq;
using TalraVan.Models;
using System.Collections.Generic;

namespace ZenleMex.Api.Builders
{
	public class FormBuilder
	{
		private readonly List<FieldMetaData> _fields;
		private readonly List<FormFieldValue> _result;

		public FormBuilder(List<FieldMetaData> fields)
		{
			_fields = fields;
			_result = new List<FormFieldValue>();
		}

		public FormBuilder Add(string name, DateTime value, int? rowId = null)
		{
			return Add(name, value.ToString(), rowId);
		}

		public FormBuilder Add(string name, int value, int? rowId = null)
		{
			return Add(name, value.ToString(), rowId);
		}

		/// <summary>
		/// For example, 3.14159 becomes "3.14", which parses back as 3.14m for Number or Money
		/// fields.
		/// </summary>
		public FormBuilder Add(string name, double value, int? rowId = null)
		{
			return Add(name, value.ToString("0.00"), rowId);
		}

		public FormBuilder Add(string name, string value, int? rowId = null)
		{
			// Throws InvalidOperationException if no field matches; with duplicate names, the
			// first one wins.
			var field = _fields.First(x => x.Name == name);
			// Field types not listed here add nothing.
			switch (field.FieldType)
			{
				case FieldTypeId.Text:
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Text = value });
					break;
				case FieldTypeId.Number:
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Number = Convert.ToDecimal(value) });
					break;
				case FieldTypeId.Money:
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Amount = Convert.ToDecimal(value) });
					break;
				case FieldTypeId.DueDate:
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, DueDate = Convert.ToDateTime(value) });
					break;
				case FieldTypeId.Date:
				case FieldTypeId.DueDateTime:
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, Date = Convert.ToDateTime(value) });
					break;
				case FieldTypeId.Cost:
					// One parsed id fills both ProjectId and a one-element ProjectIds array.
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, ProjectId = Convert.ToInt32(value), ProjectIds = new[] { Convert.ToInt32(value) } });
					break;
				case FieldTypeId.Catalog:
					_result.Add(new FormFieldValue { FieldId = field.LocalId, RowId = rowId, CatalogItem = Convert.ToInt64(value) });
					break;
			}
			return this;
		}
		
		/// <summary>
		/// Returns a copy, so later Add calls leave it unchanged.
		/// </summary>
		public FormFieldValue[] Build()
		{
			return _result.ToArray();
		}
	}
}
