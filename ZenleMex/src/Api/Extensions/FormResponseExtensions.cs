/*
 * Null-checks the form, then delegates to FormFieldsHelper over form.FlatFields, so each method
 * keeps the helper's null-or-throw behaviour.
 */
using LorlerexApiClient;

using System;

namespace ZenleMex.Api.Extensions
{
	public static class FormResponseExtensions
	{
		/// <summary>
		/// Throws FieldNotFoundException for an unknown code; use FindFieldByCode to get null
		/// instead.
		/// </summary>
		public static FormField GetFieldByCode(this FormResponse form, string code)
		{
			if (form == null) throw new ArgumentNullException(nameof(form));

			return FormFieldsHelper.GetFieldByCode(form.FlatFields, code);
		}

		public static FormField GetFieldById(this FormResponse form, int id)
		{
			if (form == null) throw new ArgumentNullException(nameof(form));

			return FormFieldsHelper.GetFieldById(form.FlatFields, id);
		}

		public static FormField FindFieldByCode(this FormResponse form, string code)
		{
			if (form == null) throw new ArgumentNullException(nameof(form));

			return FormFieldsHelper.FindFieldByCode(form.FlatFields, code);
		}
	}
}
