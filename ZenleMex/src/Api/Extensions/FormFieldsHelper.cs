/*
 * Lookups over a flat field collection, shared by the FormResponse, Task and FormField extensions:
 * the Find method gives null when nothing matches, while the Get methods throw
 * FieldNotFoundException.
 */
using LorlerexApiClient;
using ZenleMex.Api.Exceptions;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.Api.Extensions
{
	internal class FormFieldsHelper
	{
		internal static FormField GetFieldByCode(IEnumerable<FormField> fields, string code)
		{
			var field = FindFieldByCode(fields, code);
			// A matching field whose Id is null is treated as not found.
			if (field?.Id == null) FieldNotFoundException.ThrowForCode(code);

			return field;
		}

		internal static FormField GetFieldById(IEnumerable<FormField> fields, int id)
		{
			if (fields == null) throw new ArgumentNullException(nameof(fields));

			FormField field = fields.FirstOrDefault(f => f?.Id == id);
			if (field == null) FieldNotFoundException.ThrowForId(id);

			return field;
		}

		internal static FormField FindFieldByCode(IEnumerable<FormField> fields, string code)
		{
			if (fields == null) throw new ArgumentNullException(nameof(fields));
			// A blank code is rejected before searching; matching is exact and case-sensitive, and
			// the first match wins.
			if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("'code' cannot be null or whitespace", nameof(code));

			return fields.FirstOrDefault(f => f?.Info?.Code == code);
		}
	}
}
