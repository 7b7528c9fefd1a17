/*
 * Carries the inputs for creating a task as plain settable properties without validation; nullable
 * members stay null when unset, and Fields maps string keys to client FormField objects.
 */
using LorlerexApiClient;
using System;
using System.Collections.Generic;

namespace ZenleMex.Api
{
	public class AddTaskParams
	{
		public string Text { get; set; }
		public string FormattedText { get; set; }
		public int? ResponsibleId { get; set; }
		public int? FormId { get; set; }
		public int[] AddedProjectIds { get; set; }
		public DateTime? DueDate { get; set; }
		public int[][] AddedApprovals { get; set; }
		public string[] AttachmentIds { get; set; }
		public string Subject { get; set; }
		public int? ParentTaskId { get; set; }
		public Dictionary<string, FormField> Fields { get; set; }
	}
}
