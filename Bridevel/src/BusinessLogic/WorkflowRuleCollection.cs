/*
 * Holds the WorkflowRule objects of one WorkflowStep and keeps each rule's parent link matched to
 * its membership. Every change goes through CollectionBase's List, which calls the hooks below:
 * the pre-change hooks reject a rule that already has a parent and then set or clear its parent.
 * The completion hooks call NotifyStyleChange on the owning step once the change is stored.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.BusinessLogic
{
	/// <summary>
	/// Strongly-typed collection for <see cref="WorkflowRule"/> objects.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[ListBindable(false)]
	public class WorkflowRuleCollection : System.Collections.CollectionBase
	{
		#region Private fields

		// the parent WorkflowStep
		private WorkflowStep workflowStep;

		#endregion

		/// <summary>
		/// The step may be null; rules added then get a null parent, and the completion hooks send
		/// no notification.
		/// </summary>
		public WorkflowRuleCollection(WorkflowStep workflowStep) 
		{
			this.workflowStep = workflowStep;
		}

		public WorkflowRule this[int index]
		{
			get { return (WorkflowRule)(List[index]); }
		}

		public WorkflowRule Add()
		{
			WorkflowRule newItem = new WorkflowRule();
			// List.Add runs OnInsert, so the new rule has this step as its parent before it is
			// stored.
			List.Add(newItem);
			return newItem;
		}
		
		public int Add(WorkflowRule workflowRule)
		{
			return List.Add(workflowRule);
		}
		
		public void AddRange(WorkflowRule[] workflowRules)
		{
            // Rules are added one at a time, each with its own notification; if one is rejected,
            // the rules before it stay in the collection.
            foreach (WorkflowRule r in workflowRules)
            {
                List.Add(r);
            }
		}

		public void Insert(int index, WorkflowRule workflowRule)
		{
			List.Insert(index, workflowRule);
		}

		public bool Contains(WorkflowRule workflowRule)
		{
			return List.Contains(workflowRule);
		}

		public int IndexOf(WorkflowRule workflowRule)
		{
			return List.IndexOf(workflowRule);
		}

		public void CopyTo(Array array, int index)
		{
		    List.CopyTo(array, index);
		}

        public void Remove(WorkflowRule workflowRule)
        {
            List.Remove(workflowRule);
        }

        // This collection should *always* be saved even when empty
        public Boolean ShouldPersistAll
        {
            get { return true; }
        }

		protected override void OnClear()
		{
		    // Clear does not call OnRemove for each item, so parent links are cleared here, before
		    // the base class empties InnerList.
		    foreach (Object o in InnerList)
		    {
		        WorkflowRule r = (WorkflowRule) o;
		        r.SetParent(null);
		    }
		    base.OnClear();
		}

		protected override void OnClearComplete()
		{
			base.OnClearComplete();
			if (workflowStep != null)
			{
				workflowStep.NotifyStyleChange();
			}
		}

		protected override void OnSet(int index, Object oldValue, Object newValue)
		{
			// Throwing here, before any SetParent call, leaves both the slot and the old rule
			// unchanged.
			if (((WorkflowRule)newValue).ParentWorkflowStep != null)
			{
				throw new Exception("WorkflowRule being set already belongs to another collection");
			}

		    ((WorkflowRule)oldValue).SetParent(null);
		    ((WorkflowRule)newValue).SetParent(workflowStep);
			
			base.OnSet(index, oldValue, newValue);
		}

		protected override void OnSetComplete(int index, Object oldValue, Object newValue)
		{
			base.OnSetComplete(index, oldValue, newValue);
			if (workflowStep != null)
			{
				workflowStep.NotifyStyleChange();
			}
		}
		
		protected override void OnInsert(int index, Object objectValue)
		{
			// A rule that already has a parent is refused, so one rule cannot sit in two
			// collections at once.
			if (((WorkflowRule)objectValue).ParentWorkflowStep != null)
			{
				throw new Exception("WorkflowRule being inserted already belongs to another collection");
			}
			((WorkflowRule)objectValue).SetParent(workflowStep);
			
			base.OnInsert(index, objectValue);
		}

		protected override void OnInsertComplete(int index, Object objectValue)
		{
			base.OnInsertComplete(index, objectValue);
			if (workflowStep != null)
			{
				workflowStep.NotifyStyleChange();
			}
		}

		protected override void OnRemove(int index, Object objectValue)
		{
		    ((WorkflowRule)objectValue).SetParent(null);
		    // Clearing the parent lets the removed rule be added to another collection later.
		    base.OnRemove(index, objectValue);
		}

		protected override void OnRemoveComplete(int index, Object objectValue)
		{
			base.OnRemoveComplete(index, objectValue);
			if (workflowStep != null)
			{
				workflowStep.NotifyStyleChange();
			}
		}
	} 
}
