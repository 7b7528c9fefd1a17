/*
 * Holds the inputs for adding a comment to a task as plain settable properties with no logic;
 * nullable members stay null when not set, and ClearDueDate is a separate flag from DueDate.
 */
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using System;

namespace ZenleMex.Api
{
	public class AddCommentParams
	{
		public int TaskId { get; set; }
		public ActivityAction ActivityAction { get; set; }
		public ApprovalChoice ApprovalChoice { get; set; }
		public int[] RemovedProjectIds { get; set; }
		public bool ClearDueDate { get; set; }
		/// <summary>
		/// Approval changes are jagged arrays; each inner int array is kept exactly as given, and
		/// nothing here checks lengths or contents.
		/// </summary>
		public int[][] RemovedApprovals { get; set; }
		public int[][] RerequestedApprovals { get; set; }
		public FormFieldValue[] FormChanges { get; set; }
		public string Text { get; set; }
		public int? ResponsibleId { get; set; }
		public int[] AddedProjectIds { get; set; }
		public DateTime? DueDate { get; set; }
		public int[][] AddedApprovals { get; set; }
		public string[] AttachmentIds { get; set; }
		public string Subject { get; set; }
		public int? ParentTaskId { get; set; }
		public int? ApprovalStage { get; set; }
		public bool? ForceWorkflow { get; set; }
	}
}
