/*
 * Holds the ordered steps of one Workflow and keeps each step's parent link and the workflow's
 * CurrentStepNo in line with the list. The List wrapper of CollectionBase first runs a hook that
 * sets or clears a step's parent and rejects a step whose Workflow is already set. It then changes
 * the inner list and runs a Complete hook that calls NotifyStyleChange on the workflow. Clearing
 * resets CurrentStepNo to -1. Removal shifts or resets CurrentStepNo so that it still points at
 * the same step, or at none.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.BusinessLogic {

	/// <summary>Collection to contain the workflow's steps</summary>
	[
	ListBindable(false),
	EditorBrowsable(EditorBrowsableState.Never)
	]
	public class WorkflowStepCollection : CollectionBase {
		/// <summary>
		/// Owning workflow; when null, steps get a null parent and CurrentStepNo is never touched.
		/// </summary>
		private Workflow workflow;
		public WorkflowStepCollection(Workflow workflow) {
			this.workflow = workflow;
		}
		public WorkflowStep this[int index] { get { return (WorkflowStep)List[index]; } }

		public WorkflowStep Add () {
			WorkflowStep workflowStep = new WorkflowStep();
			List.Add(workflowStep);
			return workflowStep;
		}

		public int Add (WorkflowStep workflowStep) {
			return List.Add(workflowStep);
		}

		/// <summary>
		/// Each step goes through List.Add in turn, so a rejected step stops the loop and leaves
		/// the steps before it in place.
		/// </summary>
		public void AddRange (WorkflowStep[] workflowSteps) {
			foreach (WorkflowStep workflowStep in workflowSteps) {
				List.Add(workflowStep);
			}
		}

		public void Insert (int index, WorkflowStep workflowStep) {
			List.Insert(index, workflowStep);
		}

		public bool Contains (WorkflowStep workflowStep) {
			return List.Contains(workflowStep);
		}

		public int IndexOf (WorkflowStep workflowStep) {
			return List.IndexOf(workflowStep);
		}

		public void CopyTo (Array array, int index) {
			List.CopyTo(array, index);
		}

		public void Remove (WorkflowStep workflowStep) {
			List.Remove(workflowStep);
		}

		public bool ShouldPersistAll { get { return true; } }
		protected override void OnClear () {
			foreach (object o in InnerList) {
				WorkflowStep workflowStep = (WorkflowStep)o;
				workflowStep.SetParent(null);
			}
			// Once the list is cleared no index can be current, so this uses -1, the same value
			// OnRemoveComplete sets when the current step is removed.
			if (workflow != null) {
				workflow.CurrentStepNo = -1;
			}
			base.OnClear();
		}
		protected override void OnClearComplete () {
			base.OnClearComplete();
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
		protected override void OnSet (int index, object oldValue, object newValue) {
			// Check that the WorkflowStep being set is available to be added to this collection
			if (((WorkflowStep)newValue).Workflow != null) {
				throw new Exception("WorkflowStep being set already belongs to another collection");
			}
			((WorkflowStep)oldValue).SetParent(null);
			((WorkflowStep)newValue).SetParent(workflow);
			base.OnSet(index, oldValue, newValue);
		}
		protected override void OnSetComplete (int index, object oldValue, object newValue) {
			base.OnSetComplete(index, oldValue, newValue);
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
		protected override void OnInsert (int index, object objectValue) {
			// Check that the WorkflowStep being inserted is available to be added to this collection
			if (((WorkflowStep)objectValue).Workflow != null) {
				throw new Exception("WorkflowStep being inserted already belongs to another collection");
			}
			((WorkflowStep)objectValue).SetParent(workflow);
			base.OnInsert(index, objectValue);
		}
		protected override void OnInsertComplete (int index, object objectValue) {
			base.OnInsertComplete(index, objectValue);
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
		/// <summary>
		/// Only the parent link is undone here. CurrentStepNo is adjusted in OnRemoveComplete,
		/// after the step has left the list and later indices have shifted.
		/// </summary>
		protected override void OnRemove (int index, object objectValue) {
			((WorkflowStep)objectValue).SetParent(null);
			base.OnRemove(index, objectValue);
		}
		/// <summary>
		/// Only a removal at exactly the current index resets it to -1; removing an earlier step
		/// lowers the number as later steps shift down, e.g. current 3, remove 1, and
		/// the current step number becomes 2.
		/// </summary>
		protected override void OnRemoveComplete(int index, object objectValue) {
			base.OnRemoveComplete(index, objectValue);
			if (workflow != null) {
				workflow.NotifyStyleChange();
				if (workflow.CurrentStepNo == index) {
					workflow.CurrentStepNo = -1;
				} else if (workflow.CurrentStepNo > index) {
					workflow.CurrentStepNo--;
				}
			}
		}
	}
}
