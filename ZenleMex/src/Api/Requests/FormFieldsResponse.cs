/*
 * Response shapes for form field data: the field list plus per-task values, where each task maps
 * an int key to FormValue arrays.
 */
using System.Collections.Generic;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api.Requests.GetTask;

namespace ZenleMex.Api.Requests
{
	public class FormFieldsResponse : ApiResponseBase
	{
		public List<FormField> Fields { get; set; }

        public List<TaskValues> Tasks { get; set; }
	}

    public class TaskValues
    {
        public int TaskId { get; set; }

        public Dictionary<int, FormValue[]> Fields { get; set; }
    }

    /// <summary>
    /// A task id paired with one string value.
    /// </summary>
    public class FormFieldValues
    {
        public int TaskId { get; set; }

        public string Value { get; set; }
    }
}
