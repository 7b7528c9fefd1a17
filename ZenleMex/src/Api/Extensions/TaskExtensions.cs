/*
 * Reads a task's fields either by id straight from task.FlatFields or by code. A code is first
 * resolved to a field in the FormResponse, and that field's Id is then looked up among the task's
 * fields. The form is needed because codes are only searched in the form here.
 */
using LorlerexApiClient;

using System;

namespace ZenleMex.Api.Extensions
{
	public static class TaskExtensions
	{
		public static FormField GetFieldByCode(this Task task, FormResponse form, string code)
		{
			if (task == null) throw new ArgumentNullException(nameof(task));
			if (form == null) throw new ArgumentNullException(nameof(form));

			var formField = form.GetFieldByCode(code);

			return task.GetField(formField);
		}

		/// <param name="field">FormField instance from FormResponse object.</param>
		public static FormField GetField(this Task task, FormField field)
		{
			if (field == null) throw new ArgumentNullException(nameof(field));
			// The task field is matched by id alone, so a form field without an Id cannot be
			// resolved.
			if (field.Id == null) throw new ArgumentException("FormField Id is null.", nameof(field));

			return task.GetFieldById(field.Id.Value);
		}

		public static FormField GetFieldById(this Task task, int id)
		{
			if (task == null) throw new ArgumentNullException(nameof(task));

			return FormFieldsHelper.GetFieldById(task.FlatFields, id);
		}

		public static FormField FindFieldByCode(this Task task, FormResponse form, string code)
		{
			if (task == null) throw new ArgumentNullException(nameof(task));
			if (form == null) throw new ArgumentNullException(nameof(form));

			var field = form.FindFieldByCode(code);

			// An unknown code gives null, but a code found in the form whose Id is absent from the
			// task still throws FieldNotFoundException.
			return field == null ? null : task.GetField(field);
		}
	}
}
