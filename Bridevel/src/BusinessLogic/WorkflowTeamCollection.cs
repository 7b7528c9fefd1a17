/*
 * Holds the teams of one Workflow, keeps each team's parent link in line with its membership, and
 * lets callers find a team by position or by name. Changes pass through CollectionBase's List
 * wrapper. OnInsert and OnSet make this workflow the team's parent and reject a team whose
 * Workflow is already set. OnRemove and OnClear reset parents to null. Each Complete hook calls
 * NotifyStyleChange on the workflow.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.BusinessLogic {

	/// <summary>Collection to contain the workflow's teams</summary>
	[
	ListBindable(false),
	EditorBrowsable(EditorBrowsableState.Never)
	]
	public class WorkflowTeamCollection : CollectionBase {
		private Workflow workflow;
		public WorkflowTeamCollection(Workflow workflow) {
			this.workflow = workflow;
		}
		public WorkflowTeam this[int index] { get { return (WorkflowTeam)List[index]; } }
		/// <summary>
		/// Linear search with string equality, so the match is case-sensitive and the first team in
		/// list order wins when names repeat. Returns null when no team matches, as on an empty
		/// collection.
		/// </summary>
		public WorkflowTeam this[string name] {
			get { 
				foreach (WorkflowTeam team in List) {
					if (team.Name == name) {
						return team;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Uses List.Add so that OnInsert makes this workflow the new team's parent.
		/// </summary>
		public WorkflowTeam Add () {
			WorkflowTeam workflowTeam = new WorkflowTeam();
			List.Add(workflowTeam);
			return workflowTeam;
		}

		public int Add (WorkflowTeam workflowTeam) {
			return List.Add(workflowTeam);
		}

		/// <summary>
		/// Adds teams one at a time; a team already owned elsewhere throws and leaves the earlier
		/// ones added.
		/// </summary>
		public void AddRange (WorkflowTeam[] workflowTeams) {
			foreach (WorkflowTeam workflowTeam in workflowTeams) {
				List.Add(workflowTeam);
			}
		}

		public void Insert (int index, WorkflowTeam workflowTeam) {
			List.Insert(index, workflowTeam);
		}

		public bool Contains (WorkflowTeam workflowTeam) {
			return List.Contains(workflowTeam);
		}

		public int IndexOf (WorkflowTeam workflowTeam) {
			return List.IndexOf(workflowTeam);
		}

		public void CopyTo (Array array, int index) {
			List.CopyTo(array, index);
		}

		public void Remove (WorkflowTeam workflowTeam) {
			List.Remove(workflowTeam);
		}

		public bool ShouldPersistAll { get { return true; } }
		protected override void OnClear () {
			foreach (object o in InnerList) {
				WorkflowTeam workflowTeam = (WorkflowTeam)o;
				workflowTeam.SetParent(null);
			}
			base.OnClear();
		}
		protected override void OnClearComplete () {
			base.OnClearComplete();
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
		/// <summary>
		/// The new team is checked before the old one loses its parent, so a rejected set leaves
		/// both the slot and the old team's parent unchanged.
		/// </summary>
		protected override void OnSet (int index, object oldValue, object newValue) {
			// Check that the WorkflowTeam being set is available to be added to this collection
			if (((WorkflowTeam)newValue).Workflow != null) {
				throw new Exception("WorkflowTeam being set already belongs to another collection");
			}
			((WorkflowTeam)oldValue).SetParent(null);
			((WorkflowTeam)newValue).SetParent(workflow);
			base.OnSet(index, oldValue, newValue);
		}
		protected override void OnSetComplete (int index, object oldValue, object newValue) {
			base.OnSetComplete(index, oldValue, newValue);
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
		protected override void OnInsert (int index, object objectValue) {
			// Check that the WorkflowTeam being inserted is available to be added to this collection
			if (((WorkflowTeam)objectValue).Workflow != null) {
				throw new Exception("WorkflowTeam being inserted already belongs to another collection");
			}
			((WorkflowTeam)objectValue).SetParent(workflow);
			base.OnInsert(index, objectValue);
		}
		protected override void OnInsertComplete (int index, object objectValue) {
			base.OnInsertComplete(index, objectValue);
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
		protected override void OnRemove (int index, object objectValue) {
			((WorkflowTeam)objectValue).SetParent(null);
			base.OnRemove(index, objectValue);
		}
		protected override void OnRemoveComplete(int index, object objectValue) {
			base.OnRemoveComplete(index, objectValue);
			if (workflow != null) {
				workflow.NotifyStyleChange();
			}
		}
	}
}
