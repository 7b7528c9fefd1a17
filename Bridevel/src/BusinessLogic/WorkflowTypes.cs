using System;
using System.ComponentModel;
using System.Drawing;
using Bridevel.Data;
using Bridevel.Expression;
using DataRow = Bridevel.Data.DataRow;

namespace Bridevel.BusinessLogic
{
	/// <summary>Kind of a workflow step.</summary>
	public enum WorkflowStepType
	{
		Normal,
		Start,
		End,
	}

	/// <summary>How a rule decides whether the workflow moves on to its child step.</summary>
	public enum WorkflowRuleType
	{
		/// <summary>Moves on when the rule's expression is true (non-zero).</summary>
		Condition,
		/// <summary>Always moves on.</summary>
		Always,
	}

	/// <summary>What an action does when its step is reached.</summary>
	public enum WorkflowActionType
	{
		/// <summary>Expression "COLUMN = expression": sets a column of the document row.</summary>
		SetValue,
		/// <summary>Expression is a team name: the team's members are added to WORKFLOW_MAIL.</summary>
		Mail,
		/// <summary>Expression is text: appended to WORKFLOW_LOG.</summary>
		Log,
	}

	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

	public delegate void WorkflowExpandTeamEventHandler(object sender, WorkflowExpandTeamEventArgs e);

	/// <summary>
	/// Raised when a mail action names a team, so the document can turn the team's members
	/// (e.g. role names) into mail addresses.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class WorkflowExpandTeamEventArgs : EventArgs
	{
		private WorkflowTeam team;
		private string members;

		public WorkflowExpandTeamEventArgs(WorkflowTeam team)
		{
			this.team = team;
			this.members = team.Members;
		}

		public WorkflowTeam Team
		{
			get { return team; }
		}

		/// <summary>The expanded member list; starts as the team's own list.</summary>
		public string Members
		{
			get { return members; }
			set { members = value; }
		}
	}

	/// <summary>A named list of members (separated by ';' or ',') of a workflow.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class WorkflowTeam
	{
		private string name = String.Empty;
		private string members = String.Empty;
		private Workflow workflow;

		public string Name
		{
			get { return name; }
			set
			{
				if (name != value)
				{
					name = value;
					NotifyStyleChange();
				}
			}
		}

		public string Members
		{
			get { return members; }
			set
			{
				if (members != value)
				{
					members = value;
					NotifyStyleChange();
				}
			}
		}

		public string[] MemberList
		{
			get { return members.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries); }
		}

		public Workflow Workflow
		{
			get { return workflow; }
		}

		protected internal void SetParent(Workflow workflow)
		{
			this.workflow = workflow;
		}

		private void NotifyStyleChange()
		{
			if (workflow != null && !workflow.IsLoading)
			{
				workflow.NotifyStyleChange();
			}
		}
	}

	/// <summary>One step of a workflow: its actions run when it is reached, its rules choose the next step.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class WorkflowStep
	{
		private string text = String.Empty;
		private WorkflowStepType stepType = WorkflowStepType.Normal;
		private Rectangle bounds = Rectangle.Empty;
		private bool stepExecuted;
		private Workflow workflow;
		private WorkflowRuleCollection rules;
		private WorkflowActionCollection actions;

		public WorkflowStep()
		{
			rules = new WorkflowRuleCollection(this);
			actions = new WorkflowActionCollection(this);
		}

		public string Text
		{
			get { return text; }
			set { if (text != value) { text = value; NotifyStyleChange(); } }
		}

		public WorkflowStepType StepType
		{
			get { return stepType; }
			set { if (stepType != value) { stepType = value; NotifyStyleChange(); } }
		}

		public Rectangle Bounds
		{
			get { return bounds; }
			set { if (bounds != value) { bounds = value; NotifyStyleChange(); } }
		}

		/// <summary>True once the step's actions have run.</summary>
		public bool StepExecuted
		{
			get { return stepExecuted; }
			set { stepExecuted = value; }
		}

		public WorkflowRuleCollection Rules
		{
			get { return rules; }
		}

		public WorkflowActionCollection Actions
		{
			get { return actions; }
		}

		public Workflow Workflow
		{
			get { return workflow; }
		}

		/// <summary>
		/// Runs the step's actions the first time the step is reached, then tries the rules in order:
		/// the first rule that holds gives the next step, which is executed in turn. With no rule holding,
		/// the workflow stays at this step. An End step never moves on.
		/// </summary>
		public WorkflowStep Execute(DataRow dataRow)
		{
			WorkflowStep step = this;
			// Each step is entered at most once per run, so a cycle of rules cannot loop forever.
			System.Collections.ArrayList visited = new System.Collections.ArrayList();
			while (step != null && !visited.Contains(step))
			{
				visited.Add(step);
				if (!step.stepExecuted)
				{
					foreach (WorkflowAction action in step.actions)
					{
						action.Execute(dataRow);
					}
					step.stepExecuted = true;
				}
				if (step.stepType == WorkflowStepType.End)
				{
					break;
				}
				WorkflowStep next = null;
				foreach (WorkflowRule rule in step.rules)
				{
					if (rule.ChildWorkflowStep != null && rule.Evaluate(dataRow))
					{
						next = rule.ChildWorkflowStep;
						break;
					}
				}
				if (next == null)
				{
					break;
				}
				step = next;
			}
			return step;
		}

		protected internal void SetParent(Workflow workflow)
		{
			this.workflow = workflow;
		}

		/// <summary>Removes the step and every rule of other steps that leads to it.</summary>
		protected internal void DeleteStepInternal()
		{
			if (workflow == null)
			{
				return;
			}
			foreach (WorkflowStep other in workflow.Steps)
			{
				for (int i = other.Rules.Count - 1; i >= 0; i--)
				{
					if (other.Rules[i].ChildWorkflowStep == this)
					{
						other.Rules.RemoveAt(i);
					}
				}
			}
			workflow.Steps.Remove(this);
		}

		protected internal void NotifyStyleChange()
		{
			if (workflow != null && !workflow.IsLoading)
			{
				workflow.NotifyStyleChange();
			}
		}

		/// <summary>Evaluates an expression against the row: column names and the workflow's constants resolve as symbols.</summary>
		internal object Evaluate(string expression, DataRow dataRow, int ruleNo, int actionNo)
		{
			ExpressionProcessor processor = new ExpressionProcessor(expression);
			processor.UnknownSymbol += delegate(object sender, Bridevel.Expression.UnknownSymbolEventArgs e)
			{
				e.SymbolValue = ResolveSymbol(e.SymbolName, dataRow, ruleNo, actionNo);
			};
			return processor.Execute();
		}

		private object ResolveSymbol(string name, DataRow dataRow, int ruleNo, int actionNo)
		{
			switch (name)
			{
				case "NOW": return DateTime.Now;
				case "TODAY": return DateTime.Today;
				case "NULL": return DBNull.Value;
				case "WORKFLOW_NAME": return workflow != null ? workflow.Name : String.Empty;
				case "STEP_NUMBER": return workflow != null ? workflow.Steps.IndexOf(this) + 1 : 0;
				case "ACTION_NUMBER": return actionNo;
				case "RULE_NUMBER": return ruleNo;
				case "DOCUMENT_NAME":
					return (workflow != null && workflow.Document != null) ? workflow.Document.GetType().Name : String.Empty;
			}
			if (dataRow.Table.Columns.Contains(name))
			{
				object value = dataRow[name];
				if (value is string || value is DateTime || value == DBNull.Value)
				{
					return value;
				}
				return Convert.ToDecimal(value);
			}
			return null;
		}
	}

	/// <summary>A rule of a step: when it holds, the workflow moves on to its child step.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class WorkflowRule
	{
		private string text = String.Empty;
		private WorkflowRuleType ruleType = WorkflowRuleType.Condition;
		private string expression = String.Empty;
		private WorkflowStep childWorkflowStep;
		private WorkflowStep parentWorkflowStep;

		public string Text
		{
			get { return text; }
			set { if (text != value) { text = value; NotifyStyleChange(); } }
		}

		public WorkflowRuleType RuleType
		{
			get { return ruleType; }
			set { if (ruleType != value) { ruleType = value; NotifyStyleChange(); } }
		}

		public string Expression
		{
			get { return expression; }
			set { if (expression != value) { expression = value; NotifyStyleChange(); } }
		}

		public WorkflowStep ChildWorkflowStep
		{
			get { return childWorkflowStep; }
			set { if (childWorkflowStep != value) { childWorkflowStep = value; NotifyStyleChange(); } }
		}

		public WorkflowStep ParentWorkflowStep
		{
			get { return parentWorkflowStep; }
		}

		/// <summary>Always holds for an Always rule; a Condition holds when its expression gives true or a non-zero number.</summary>
		public bool Evaluate(DataRow dataRow)
		{
			if (ruleType == WorkflowRuleType.Always)
			{
				return true;
			}
			if (expression == null || expression.Trim().Length == 0 || parentWorkflowStep == null)
			{
				return false;
			}
			object result = parentWorkflowStep.Evaluate(expression, dataRow, parentWorkflowStep.Rules.IndexOf(this) + 1, 0);
			if (result == null || result == DBNull.Value)
			{
				return false;
			}
			if (result is bool)
			{
				return (bool)result;
			}
			return Convert.ToDecimal(result) != 0m;
		}

		protected internal void SetParent(WorkflowStep workflowStep)
		{
			this.parentWorkflowStep = workflowStep;
		}

		protected internal void DeleteRuleInternal()
		{
			if (parentWorkflowStep != null)
			{
				parentWorkflowStep.Rules.Remove(this);
			}
		}

		private void NotifyStyleChange()
		{
			if (parentWorkflowStep != null)
			{
				parentWorkflowStep.NotifyStyleChange();
			}
		}
	}

	/// <summary>An action of a step, run when the step is reached.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class WorkflowAction
	{
		private string text = String.Empty;
		private WorkflowActionType actionType = WorkflowActionType.Log;
		private string expression = String.Empty;
		private WorkflowStep workflowStep;

		public string Text
		{
			get { return text; }
			set { if (text != value) { text = value; NotifyStyleChange(); } }
		}

		public WorkflowActionType ActionType
		{
			get { return actionType; }
			set { if (actionType != value) { actionType = value; NotifyStyleChange(); } }
		}

		public string Expression
		{
			get { return expression; }
			set { if (expression != value) { expression = value; NotifyStyleChange(); } }
		}

		public WorkflowStep WorkflowStep
		{
			get { return workflowStep; }
		}

		public void Execute(DataRow dataRow)
		{
			switch (actionType)
			{
				case WorkflowActionType.SetValue:
					int equals = expression.IndexOf('=');
					if (equals <= 0 || workflowStep == null)
					{
						throw new DataManagerException("WorkflowInvalidAction", new object[] { expression });
					}
					string columnName = expression.Substring(0, equals).Trim().ToUpperInvariant();
					object value = workflowStep.Evaluate(expression.Substring(equals + 1), dataRow, 0, workflowStep.Actions.IndexOf(this) + 1);
					dataRow[columnName] = value ?? DBNull.Value;
					break;
				case WorkflowActionType.Mail:
					Workflow workflow = workflowStep != null ? workflowStep.Workflow : null;
					WorkflowTeam team = workflow != null ? workflow.Teams[expression.Trim()] : null;
					string members = expression.Trim();
					if (team != null)
					{
						WorkflowExpandTeamEventArgs e = new WorkflowExpandTeamEventArgs(team);
						workflow.NotifyExpandTeam(e);
						members = e.Members;
					}
					Append(dataRow, "WORKFLOW_MAIL", members);
					break;
				case WorkflowActionType.Log:
					Append(dataRow, "WORKFLOW_LOG", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (text.Length > 0 ? text : expression));
					break;
			}
		}

		private static void Append(DataRow dataRow, string columnName, string line)
		{
			if (!dataRow.Table.Columns.Contains(columnName))
			{
				return;
			}
			string current = dataRow.IsNull(columnName) ? String.Empty : dataRow[columnName].ToString();
			dataRow[columnName] = current.Length == 0 ? line : current + Environment.NewLine + line;
		}

		protected internal void SetParent(WorkflowStep workflowStep)
		{
			this.workflowStep = workflowStep;
		}

		private void NotifyStyleChange()
		{
			if (workflowStep != null)
			{
				workflowStep.NotifyStyleChange();
			}
		}
	}
}
