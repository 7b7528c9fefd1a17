/*
 * Holds the ordered actions of one WorkflowStep and keeps each action's parent link in line with
 * its membership in this list. Every change goes through CollectionBase's List wrapper. That
 * wrapper calls OnInsert, OnSet, OnRemove or OnClear before it changes the inner list, and the
 * matching Complete hook after it. The hooks that run first set or clear the parent through
 * SetParent and refuse an action whose WorkflowStep is already set. The hooks that run after tell
 * the owning step through NotifyStyleChange.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.BusinessLogic {

	/// <summary>Collection to contain the workflow step's actions</summary>
	[
	ListBindable(false),
	EditorBrowsable(EditorBrowsableState.Never)
	]
	public class WorkflowActionCollection : CollectionBase {
		/// <summary>
		/// Owning step, passed to each added action as its parent; when null, actions get a null
		/// parent and no change notice is sent.
		/// </summary>
		private WorkflowStep workflowStep;
		public WorkflowActionCollection(WorkflowStep workflowStep) {
			this.workflowStep = workflowStep;
		}
		public WorkflowAction this[int index] { get { return (WorkflowAction)List[index]; } }

		/// <summary>
		/// Goes through List.Add rather than InnerList so that OnInsert runs and makes this step
		/// the new action's parent.
		/// </summary>
		public WorkflowAction Add () {
			WorkflowAction workflowAction = new WorkflowAction();
			List.Add(workflowAction);
			return workflowAction;
		}

		public int Add (WorkflowAction workflowAction) {
			return List.Add(workflowAction);
		}

		/// <summary>
		/// Adds one action at a time. If an action in the array already has a step, the exception
		/// stops the loop and the actions before it stay added. A null array throws at the foreach.
		/// </summary>
		public void AddRange (WorkflowAction[] workflowActions) {
			foreach (WorkflowAction workflowAction in workflowActions) {
				List.Add(workflowAction);
			}
		}

		public void Insert (int index, WorkflowAction workflowAction) {
			List.Insert(index, workflowAction);
		}

		public bool Contains (WorkflowAction workflowAction) {
			return List.Contains(workflowAction);
		}

		public int IndexOf (WorkflowAction workflowAction) {
			return List.IndexOf(workflowAction);
		}

		public void CopyTo (Array array, int index) {
			List.CopyTo(array, index);
		}

		public void Remove (WorkflowAction workflowAction) {
			List.Remove(workflowAction);
		}

		public bool ShouldPersistAll { get { return true; } }
		/// <summary>
		/// Parents are cleared here, before the base clear empties InnerList, because afterwards
		/// there would be nothing left to walk.
		/// </summary>
		protected override void OnClear () {
			foreach (object o in InnerList) {
				WorkflowAction workflowAction = (WorkflowAction)o;
				workflowAction.SetParent(null);
			}
			base.OnClear();
		}
		protected override void OnClearComplete () {
			base.OnClearComplete();
			if (workflowStep != null) {
				workflowStep.NotifyStyleChange();
			}
		}
		/// <summary>
		/// The new action is checked before the old one loses its parent, so a rejected set leaves
		/// both the slot and the old action's parent unchanged.
		/// </summary>
		protected override void OnSet (int index, object oldValue, object newValue) {
			// Check that the WorkflowAction being set is available to be added to this collection
			if (((WorkflowAction)newValue).WorkflowStep != null) {
				throw new Exception("WorkflowAction being set already belongs to another collection");
			}
			((WorkflowAction)oldValue).SetParent(null);
			((WorkflowAction)newValue).SetParent(workflowStep);
			base.OnSet(index, oldValue, newValue);
		}
		protected override void OnSetComplete (int index, object oldValue, object newValue) {
			base.OnSetComplete(index, oldValue, newValue);
			if (workflowStep != null) {
				workflowStep.NotifyStyleChange();
			}
		}
		protected override void OnInsert (int index, object objectValue) {
			// Check that the WorkflowAction being inserted is available to be added to this collection
			if (((WorkflowAction)objectValue).WorkflowStep != null) {
				throw new Exception("WorkflowAction being inserted already belongs to another collection");
			}
			((WorkflowAction)objectValue).SetParent(workflowStep);
			base.OnInsert(index, objectValue);
		}
		protected override void OnInsertComplete (int index, object objectValue) {
			base.OnInsertComplete(index, objectValue);
			if (workflowStep != null) {
				workflowStep.NotifyStyleChange();
			}
		}
		protected override void OnRemove (int index, object objectValue) {
			((WorkflowAction)objectValue).SetParent(null);
			base.OnRemove(index, objectValue);
		}
		protected override void OnRemoveComplete(int index, object objectValue) {
			base.OnRemoveComplete(index, objectValue);
			if (workflowStep != null) {
				workflowStep.NotifyStyleChange();
			}
		}
	}
}
