/*
 * Builds an AddCommentParams for one task through chained calls. Most setters write straight into
 * the result, while AddApprove buffers approvers per step until Build packs them into a jagged
 * array.
 */
using System.Collections.Generic;
using System.Linq;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;

namespace ZenleMex.Api.Builders
{
	public class TaskCommentBuilder
	{
		private readonly TaskWithNotes _task;
		private readonly AddCommentParams _result;
		private readonly Dictionary<int, HashSet<int>> _approvals;


		public TaskCommentBuilder(TaskWithNotes task)
		{
			_task = task;
			_result = new AddCommentParams { TaskId = task.Id };
			_approvals = new Dictionary<int, HashSet<int>>();
		}

		public TaskCommentBuilder Close()
		{
			_result.ActivityAction = ActivityAction.Complete;
			return this;
		}

		public TaskCommentBuilder Approve()
		{
			_result.ApprovalChoice = ApprovalChoice.Approved;
			return this;
		}

		/// <summary>
		/// Approve and Reject set the same property, so the last call wins.
		/// </summary>
		public TaskCommentBuilder Reject()
		{
			_result.ApprovalChoice = ApprovalChoice.Rejected;
			return this;
		}

		public TaskCommentBuilder ClearApprovals()
		{
			var length = _task.Approvals.Length;
			var removedApprovals = new int[length][];
			for (var i = 0; i < length; i++)
			{
				removedApprovals[i] = _task.Approvals[i] != null ? _task.Approvals[i].Select(x => x.Person.Id).ToArray() : new int[] { };
			}

			_result.RemovedApprovals = removedApprovals;

			return this;
		}

		public TaskCommentBuilder AddApprove(int step, int person)
		{
			// Steps are 1-based: step 1 is stored under key 0, and the set ignores a repeated
			// person.
			if (_approvals.ContainsKey(step - 1))
			{
				_approvals[step - 1].Add(person);
			}
			else
			{
				_approvals[step - 1] = new HashSet<int> { person };
			}
			return this;
		}

		public TaskCommentBuilder EditForm(FormBuilder form)
		{
			// Captures the form's values at this moment; later Add calls on that form are not
			// included.
			_result.FormChanges = form.Build();
			return this;
		}

		public AddCommentParams Build()
		{
			if (_approvals.Keys.Any())
			{
				var max = _approvals.Keys.Max();
				// For example, steps 1 and 3 give keys 0 and 2, so the result is [[a], [], [b]]
				// with an empty array filling the gap.
				var addedApprovals = new int[max + 1][];
				for (var i = 0; i <= max; i++)
				{
					if (_approvals.ContainsKey(i))
					{
						addedApprovals[i] = _approvals[i].ToArray();
					}
					else
					{
						addedApprovals[i] = new int[] { };
					}
				}
				_result.AddedApprovals = addedApprovals;
			}
			return _result;
		}
	}
}
