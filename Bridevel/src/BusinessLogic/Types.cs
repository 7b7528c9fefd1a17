/*
 * Shared helper types for the business-logic layer. ParameterCollection builds a positional
 * argument array, several EventArgs-style classes carry progress, option, column and row change
 * data to handlers, and BusinessObjectSerializer rewrites designer code so business objects are
 * made through a factory call. ExtractMessage finds a message template in a type's resources and
 * formats it. Workflow holds steps and teams, tracks a current step, runs one step per Execute
 * call against a data row, and saves and restores the whole graph as XML, raising WorkflowChanged
 * when its name or current step changes.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Collections;
using System.Collections.Specialized;
using System.Resources;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using Bridevel.Data;
using DataRow = Bridevel.Data.DataRow;

namespace Bridevel.BusinessLogic
{
	// Special helper class to assemble parameter values; it wraps an ArrayList
	// so we have a accessor indexer to set the array contents
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ParameterCollection
	{
		/// <summary>
		/// Backing list for the positional values; slots never assigned hold DBNull.Value, so
		/// ToArray always returns a dense array.
		/// </summary>
		private ArrayList parameterValues = new ArrayList();
		public ParameterCollection()
		{
		}
		/// <summary>
		/// Write-only indexer; setting an index past the end grows the list first. Example: on an
		/// empty collection, setting [2] adds DBNull at 0, 1 and 2 and then replaces slot 2, so
		/// ToArray yields {DBNull, DBNull, value}.
		/// </summary>
		public object this[int index]
		{
			set
			{
				// don't use set[] directly, it does some un-necessary index
				// checking. ArrayList can't set beyond its count,
				// so we need to add DBNull until we're at the right index.
				while (this.parameterValues.Count <= index)
				{
					object o = new object();
					o = DBNull.Value;
					this.parameterValues.Add(o);
				}
				this.parameterValues[index] = value;
			}
		}
		/// <summary>
		/// Empties the list so the collection can be reused for the next set of parameters.
		/// </summary>
		public void Clear()
		{
			this.parameterValues.Clear();
		}
		public object[] ToArray()
		{
			return this.parameterValues.ToArray();
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class OptionalActionEventArgs : EventArgs
	{
		/// <summary>
		/// Index into Options of the choice a handler made; starts at 0 until a handler sets it.
		/// </summary>
		private int optionTaken;
		private StringCollection options = new StringCollection();
		private string title = String.Empty;
		public OptionalActionEventArgs()
		{
		}
		#region Public Properties
		public StringCollection Options
		{
			get {return options;}
		}
		public string Title
		{
			get {return title;}
		}
		/// <summary>
		/// Accepts only an index inside Options, so a value of 3 with three options throws; with an
		/// empty Options every set throws.
		/// </summary>
		public int OptionTaken
		{
			get
			{
				return optionTaken;
			}
			set
			{
				if (value < 0 || value >= options.Count)
				{
					throw new DataManagerException("BusinessObjectIllegalOption");
				}
				optionTaken = value;
			}
		}
		#endregion
	}
	
	// This class is used to modify the serialized code generated for BusinessObjects and CollectionObjects
	// because these have GENERIC argument which CodeDom cannot handle natively and they require a special
	// Create() factory method to instantiate (for inheritance) so we need custom serialization to make
	// changes the way the machinery expects to see them.
	internal class BusinessObjectSerializer : CodeDomSerializer
	{
		/// <summary>
		/// Lets the serializer for BusinessObject's base type produce the usual statements, then
		/// changes them. Each assignment whose right side is "new T()" becomes
		/// "(T)BusinessObject.Create("T", this.DatabaseInstanceName)", e.g. "x = new Customer()"
		/// becomes "x = (Customer)BusinessObject.Create("Customer", this.DatabaseInstanceName)".
		/// Statements that are not assignments of a new object pass through unchanged.
		/// </summary>
		public override object Serialize(IDesignerSerializationManager manager, object value)
		{
			// get default serializer; should be the base class normal one
			object codeObject = ((CodeDomSerializer)manager.GetSerializer(typeof(BusinessObject).BaseType,
				typeof(CodeDomSerializer))).Serialize(manager, value);

			if (codeObject is CodeStatementCollection)
			{
				foreach (CodeStatement statement in (CodeStatementCollection) codeObject)
				{
					if (statement is CodeAssignStatement)
					{
						CodeAssignStatement assignStatement = statement as CodeAssignStatement;
						if (assignStatement.Right is CodeObjectCreateExpression)
						{
							// We want to make this: (TypeName)BusinessObject.Create("TypeName", this.DatabaseInstanceName)

							CodeObjectCreateExpression originalCast = assignStatement.Right as CodeObjectCreateExpression;
							
							CodeThisReferenceExpression thisRef = new CodeThisReferenceExpression();
								CodeExpression[] array = {
									new CodePrimitiveExpression(originalCast.CreateType.BaseType),  // type param
									new CodePropertyReferenceExpression(thisRef, "DatabaseInstanceName")  // instanceName param
								};
							CodeMethodInvokeExpression createBO = new CodeMethodInvokeExpression(
							                                                                     new CodeTypeReferenceExpression("BusinessObject"), 
							                                                                     "Create",
							                                                                     array);

							CodeCastExpression newCast = new CodeCastExpression(originalCast.CreateType.BaseType, createBO);
							assignStatement.Right = newCast;
						}
					}
				}
			}
			return codeObject;
		}
		/// <summary>
		/// Must undo what Serialize wrote before the base serializer runs. Otherwise the base
		/// serializer would meet the Create call in place of the constructor call it expects. Any
		/// cast around a method call named "Create" is turned back into a parameterless "new
		/// TargetType()".
		/// </summary>
		public override object Deserialize(IDesignerSerializationManager manager, object codeObject)
		{
			// change the serialize code to something normally supported then
			// call default serializer so that the BO is constructed and properties restored OK

			CodeDomSerializer baseClassSerializer = (CodeDomSerializer)manager.GetSerializer(typeof(BusinessObject).BaseType,
				typeof(CodeDomSerializer));

			if (codeObject is CodeStatementCollection)
			{
				foreach (CodeStatement statement in (CodeStatementCollection) codeObject)
				{
					if (statement is CodeAssignStatement)
					{
						CodeAssignStatement assignStatement = statement as CodeAssignStatement;
						// Reverses Serialize: a cast of a BusinessObject.Create call on the right-hand
						// side becomes a plain "new TargetType()", so the base serializer can build
						// the object and restore its properties.
						if (assignStatement.Right is CodeCastExpression
							&& (assignStatement.Right as CodeCastExpression).Expression is CodeMethodInvokeExpression
							&& ((CodeMethodInvokeExpression)(assignStatement.Right as CodeCastExpression).Expression).Method.MethodName == "Create")
						{
							CodeObjectCreateExpression objCreate = new
								CodeObjectCreateExpression((assignStatement.Right as CodeCastExpression).TargetType);
							assignStatement.Right = objCreate;
						}
					}
				}
			}
			// Hands the rewritten statements to the base class serializer, which builds the object
			// and restores its properties.
			return baseClassSerializer.Deserialize(manager, codeObject);
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ProgressEventArgs : EventArgs
	{
		private string statusText;
		private string statusText2;
		private int currentCount;
		private int maxCount;
		/// <summary>
		/// The only writable member, so a progress handler can ask the operation that raised the
		/// event to stop.
		/// </summary>
		private bool cancel;
		
		/// <summary>
		/// StatusText2 stays null when this overload is used.
		/// </summary>
		public ProgressEventArgs(string statusText, int currentCount, int maxCount)
		{
			this.statusText = statusText;
			this.currentCount = currentCount;
			this.maxCount = maxCount;
		}
		public ProgressEventArgs(string statusText, string statusText2, int currentCount, int maxCount)
		{
			this.statusText = statusText;
			this.statusText2 = statusText2;
			this.currentCount = currentCount;
			this.maxCount = maxCount;
		}
		public string StatusText
		{
			get {return statusText;}
		}
		public string StatusText2
		{
			get {return statusText2;}
		}
		public int CurrentCount
		{
			get {return currentCount;}
		}
		public int MaxCount
		{
			get {return maxCount;}
		}
		public bool Cancel
		{
			get {return cancel;}
			set {cancel = value;}
		}
	}
	

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ColumnChangingEventArgs : ColumnChangedEventArgs
	{
		private object proposedValue;

		/// <summary>
		/// Adds the value about to be stored to the row and column data of the changed-event
		/// arguments.
		/// </summary>
		public ColumnChangingEventArgs(DataRow dataRow, string columnName, object proposedValue) : base(dataRow,columnName)
		{
			this.proposedValue = proposedValue;
		}
		public object ProposedValue
		{
			get {return proposedValue;}
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ColumnChangedEventArgs
	{
		private DataRow dataRow;
		private string columnName;

		public ColumnChangedEventArgs(DataRow dataRow, string columnName)
		{
			this.dataRow = dataRow;
			this.columnName = columnName;
		}
		public DataRow DataRow
		{
			get {return dataRow;}
		}
		public string ColumnName
		{
			get {return columnName;}
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class RowChangedEventArgs
	{
		private DataRow dataRow;
		private DataRowAction action = DataRowAction.Change;

		public RowChangedEventArgs(DataRow dataRow, DataRowAction action)
		{
			this.dataRow = dataRow;
			this.action = action;
		}
		public DataRow DataRow
		{
			get {return dataRow;}
		}
		public System.Data.DataRowAction Action
		{
			get {return action;}
		}
	}
	
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ExtractMessage
	{
		private object sender;
		private string messageName = String.Empty;
		private string localizedMessage = String.Empty;

		public ExtractMessage(object sender)
		{
			this.sender = sender;
		}
		
		/// <summary>
		/// Searches for the message template first in the sender's own type and then in each base
		/// type. The result is formatted with args, stored in Message and MessageName, and
		/// returned. A failed lookup or a failed format does not throw. It returns a fixed
		/// explanatory text that includes the message name.
		/// </summary>
		public string FormatMessage (string messageName, params object[] args)
		{
			// this implementation searches the 'default' resource file for the message

			// get a type object that can be used to search different assemblies
			Type type = sender.GetType();

			// search for the message in this class, this base class and its base class as well
			// until we find a match or run out of base classes

			string foundMessage = GetMessageFromResource(type, messageName);
			// Walks up the base classes only while the base type's namespace starts with
			// "Bridevel", so framework types are never searched.
			while (foundMessage == null && type.BaseType.Namespace.StartsWith("Bridevel"))
			{
				type = type.BaseType;
				foundMessage = GetMessageFromResource(type, messageName);
			}
			
			string sMessage = String.Empty;
			try
			{
				// An empty template is treated the same as a missing one.
				if (foundMessage == null || foundMessage.Length == 0)
				{
					sMessage = "Invalid message name passed to ExtractMessage (" + messageName + ")";
				}
				else
				{
					// String.Format throws when the template needs more arguments than given, e.g.
					// "{0} of {1}" with one arg; the catch below turns that into a message
					// instead.
					sMessage = String.Format(foundMessage, args);
				}
			}
			catch
			{
				sMessage = "Problem trying to format message " + messageName;
			}
			
			// save the original template

			this.messageName = messageName;
			this.localizedMessage = sMessage;
			
			return localizedMessage;
		}
		public virtual string Message
		{
			get {return localizedMessage;}
		}
		public virtual string MessageName
		{
			get {return messageName;}
		}
		
		/// <summary>
		/// Resources are looked for under "&lt;namespace of type&gt;.Messages" in the assembly that
		/// defines the type. Any exception, including a missing resource set, is swallowed and
		/// gives null, so the caller moves on to the next base type.
		/// </summary>
		private string GetMessageFromResource(Type type, string messageName)
		{
			string foundMessage = null;
			try
			{
				ResourceManager rm = new ResourceManager (type.Namespace + ".Messages", type.Module.Assembly);
				foundMessage = rm.GetString(messageName);
			}
			catch
			{
			}
			return foundMessage;
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Workflow
	{
		/// <summary>
		/// Shown in the root element's Name attribute when saved; changing it raises
		/// WorkflowChanged.
		/// </summary>
		string name;

		IBusinessDocument businessDocument;

		WorkflowStepCollection workflowSteps;
		WorkflowTeamCollection workflowTeams;

		/// <summary>
		/// -1 means the workflow has not run yet; otherwise an index into workflowSteps.
		/// </summary>
		int currentStepNo = -1;

        /// <summary>
        /// Fixed list of constant names offered to rule and action expressions; only exposed as a
        /// copy.
        /// </summary>
        string[] manifestConstantNames = new string[]{"NOW", "TODAY", "NULL", "WORKFLOW_NAME", "STEP_NUMBER", 
			"ACTION_NUMBER", "RULE_NUMBER", "DOCUMENT_NAME"};

		/// <summary>
		/// True only while ReadXml is running, reset in a finally block even when loading fails.
		/// </summary>
		bool loading;

		public event EventHandler WorkflowChanged;
		public event WorkflowExpandTeamEventHandler WorkflowExpandTeam;


		
		/// <summary>
		/// Both collections get this workflow as owner when they are created.
		/// </summary>
		public Workflow()
		{
			workflowSteps = new WorkflowStepCollection(this);
			workflowTeams = new WorkflowTeamCollection(this);
		}
		public Workflow(IBusinessDocument businessDocument) : this()
		{
			this.businessDocument = businessDocument;
		}

		protected virtual void OnWorkflowChanged(EventArgs e)
		{
			if (WorkflowChanged != null)
			{
				WorkflowChanged(this, e);
			}
		}
		protected virtual void OnWorkflowExpandTeam(WorkflowExpandTeamEventArgs e)
		{
			if (WorkflowExpandTeam != null)
			{
				WorkflowExpandTeam(this, e);
			}
		}

		#region Public Properties
		public string Name
		{
			get {return name;}
			// Raises WorkflowChanged only when the value actually differs.
			set
			{
				if (name != value)
				{
					name = value;
					NotifyStyleChange();
				}
			}
		}
		public WorkflowStepCollection Steps
		{
			get {return workflowSteps;}
		}
		public WorkflowTeamCollection Teams
		{
			get {return workflowTeams;}
		}
		public IBusinessDocument Document
		{
			get {return businessDocument; }
			set {businessDocument = value;}
		}
		public string[] ManifestConstantNames
		{
			// Returns a clone so callers cannot change the shared array.
			get {return (string[])manifestConstantNames.Clone();}
		}
		public int CurrentStepNo
		{
			get {return currentStepNo;}
			// Out-of-range values are ignored with no exception and no event. With three steps, 2
			// and -1 are accepted but 3 or -2 leave the step unchanged.
			set
			{
				// allow -1 to signify since we need a flag to indicate that the workflow
				// has not been executed yet; also must have at least 1 step

				if (value == -1 || (value >= 0 && value < workflowSteps.Count))
				{
					currentStepNo = value;
					NotifyStyleChange();
				}
			}
		}
		#endregion
		
		/// <summary>
		/// Runs exactly one step per call. An unset or out-of-range current step restarts at 0. The
		/// step executes against the row and returns the next step, whose index becomes current.
		/// Example: three steps, current -1 becomes 0, step 0 returns step 2, so current becomes 2.
		/// With no steps the index is set to 0 and nothing runs.
		/// </summary>
		public void Execute(DataRow dataRow)
		{
			if (dataRow == null)
			{
				throw new ArgumentNullException();
			}

			// if step hasn't been explicitly set, start at the first step

			if (currentStepNo < 0 || currentStepNo >= workflowSteps.Count)
			{
				currentStepNo = 0;
			}

			// note, this won't execute if we're at the end of the step after the last rule/action

			if (currentStepNo < workflowSteps.Count)
			{
				WorkflowStep newStep = workflowSteps[currentStepNo].Execute(dataRow);
				// Assigned directly rather than through CurrentStepNo, so no WorkflowChanged event
				// is raised here.
				currentStepNo = workflowSteps.IndexOf(newStep);
			}
		}
		/// <summary>
		/// Writes with the formatting already set on the supplied writer.
		/// </summary>
		public void WriteXml(XmlTextWriter writer)
		{
			WriteXmlHelper(writer);
		}
		/// <summary>
		/// Wraps the text writer with four-space indented formatting.
		/// </summary>
		public void WriteXml(TextWriter textWriter)
		{
			XmlTextWriter xmlTextWriter = new XmlTextWriter(textWriter);
			xmlTextWriter.Formatting = Formatting.Indented;
			xmlTextWriter.Indentation = 4;
			WriteXml(xmlTextWriter);
		}
		public void WriteXml(string path)
		{
			// The file is closed in finally even when serialization throws.
			StreamWriter sw = new StreamWriter(path);
			try
			{
				WriteXml(sw);
			}
			finally
			{
				sw.Close();
			}
		}
		/// <summary>
		/// Returns the same indented XML that WriteXml produces, as a string.
		/// </summary>
		public string GetXml()
		{
			StringBuilder sb = new StringBuilder();
			XmlTextWriter xtw = new XmlTextWriter(new StringWriter(sb));
			xtw.Formatting = Formatting.Indented;
			xtw.Indentation = 4;
			WriteXmlHelper(xtw);
			// Closing flushes the XmlTextWriter into the StringBuilder; reading sb before this
			// could miss buffered output.
			xtw.Close();
			return sb.ToString();
		}

		public void ReadXml(XmlTextReader reader)
		{
			// With no resolver, external DTDs and entities referenced by the document are not
			// fetched.
			reader.XmlResolver = null;
			try
			{
				// Set before parsing so other workflow members can tell a load is under way
				// through IsLoading.
				loading = true;
				ReadXmlHelper(reader);
			}
			finally
			{
				loading = false;
			}
		}
		public void ReadXml(TextReader textReader)
		{
			XmlTextReader xmlTextReader = new XmlTextReader(textReader);
			ReadXml(xmlTextReader);
		}
		public void ReadXml(string path)
		{
			StreamReader sr = new StreamReader(path);
			try
			{
				ReadXml(sr);
			}
			finally
			{
				sr.Close();
			}
		}
		/// <summary>
		/// Loads a workflow from an XML string, the counterpart of GetXml.
		/// </summary>
		public void PutXml(string xml)
		{
			StringReader sr = new StringReader(xml);
			try
			{
				ReadXml(sr);
			}
			finally
			{
				sr.Close();
			}
		}

		/// <summary>
		/// Removal work is done by the step itself; the same pattern applies to DeleteRule.
		/// </summary>
		public void DeleteStep(WorkflowStep step)
		{
			step.DeleteStepInternal();
		}
		public void DeleteRule(WorkflowRule rule)
		{
			rule.DeleteRuleInternal();
		}
		public void DeleteAction(WorkflowAction action)
		{
			// Actions are removed straight from the Actions collection of the step that owns them.
			action.WorkflowStep.Actions.Remove(action);
		}

		#region Internal Methods
		/// <summary>
		/// Raises WorkflowChanged; the step index and name setters call it when their values
		/// change.
		/// </summary>
		protected internal void NotifyStyleChange()
		{
			OnWorkflowChanged(EventArgs.Empty);
		}
		protected internal bool IsLoading
		{
			get {return loading;}
		}
		/// <summary>
		/// Lets owned objects raise WorkflowExpandTeam through the workflow so handlers subscribe
		/// in one place.
		/// </summary>
		protected internal void NotifyExpandTeam(WorkflowExpandTeamEventArgs e)
		{
			OnWorkflowExpandTeam(e);
		}
		#endregion
		#region Private Methods
		/// <summary>
		/// Writes the root "Workflow" element with Name and current Step attributes. Then come all
		/// teams, then every step with its Executed flag, Text, StepType, Bounds, Rules and
		/// Actions. Steps are written in collection order, and ReadXmlHelper relies on that order
		/// to rebuild index references.
		/// </summary>
		private void WriteXmlHelper(XmlWriter writer)
		{
			RectangleConverter rc = (RectangleConverter)TypeDescriptor.GetConverter(typeof(Rectangle));

			writer.WriteStartDocument(true);
			writer.WriteStartElement("Workflow");
			writer.WriteAttributeString("Name", name);
			writer.WriteAttributeString("Step", currentStepNo.ToString());
			
			foreach (WorkflowTeam team in workflowTeams)
			{
				writer.WriteStartElement("Team");
				writer.WriteElementString("Name", team.Name);
				writer.WriteElementString("Members", team.Members);
				writer.WriteEndElement();
			}
			foreach (WorkflowStep step in workflowSteps)
			{
				writer.WriteStartElement("Step");
				writer.WriteAttributeString("Executed", (step.StepExecuted ? "1" : "0"));
				writer.WriteElementString("Text", step.Text);
				writer.WriteElementString("StepType", step.StepType.ToString());
				// Bounds is stored as the RectangleConverter's string form so ConvertFromString
				// can parse it back on load.
				writer.WriteElementString ("Bounds", rc.ConvertToString(step.Bounds));
				writer.WriteStartElement("Rules");
				foreach (WorkflowRule r in step.Rules)
				{
					writer.WriteStartElement("Rule");
					writer.WriteElementString("Text", r.Text);
					// A rule's target step is saved as its position in the step list, since object
					// references cannot be written; ReadXmlHelper turns it back into a step.
					writer.WriteElementString("ChildStepIndex",
						workflowSteps.IndexOf(r.ChildWorkflowStep).ToString());
					writer.WriteElementString("RuleType", r.RuleType.ToString());
					writer.WriteElementString("Expression", r.Expression);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();				
				writer.WriteStartElement("Actions");
				foreach (WorkflowAction a in step.Actions)
				{
					writer.WriteStartElement("Action");
					writer.WriteElementString("Text", a.Text);
					writer.WriteElementString("ActionType", a.ActionType.ToString());
					writer.WriteElementString("Expression", a.Expression);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteEndDocument();
		}
		/// <summary>
		/// Does nothing unless the root element is named "Workflow"; otherwise the current teams
		/// and steps remain. On a match, existing teams and steps are cleared and rebuilt in two
		/// passes over the root's children.
		/// </summary>
		private void ReadXmlHelper(XmlReader reader)
		{
			RectangleConverter rc = (RectangleConverter)TypeDescriptor.GetConverter(typeof(Rectangle));

			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(reader);

			if (xmlDocument.DocumentElement.Name == "Workflow")
			{
				workflowTeams.Clear();
				workflowSteps.Clear();

				name = xmlDocument.DocumentElement.GetAttribute("Name");
				// Set on the field, bypassing the CurrentStepNo range check and change event.
				currentStepNo = Convert.ToInt32(xmlDocument.DocumentElement.GetAttribute("Step"));

				// First pass initially load steps and teams

				foreach (XmlElement step in xmlDocument.DocumentElement.ChildNodes)
				{
					if (step.Name == "Step")
					{
						WorkflowStep newStep = new WorkflowStep();
						workflowSteps.Add(newStep);
						newStep.StepExecuted = (step.GetAttribute("Executed") == "1");
						foreach (XmlElement el in step.ChildNodes)
						{
							switch (el.Name)
							{
								case "Text":
									newStep.Text = el.InnerText;
									break;
								case "StepType":
									// StepType is parsed ignoring case; RuleType and ActionType
									// below are parsed case-sensitively.
									newStep.StepType = (WorkflowStepType) Enum.Parse (typeof(WorkflowStepType), el.InnerText, true);
									break;
								case "Bounds":
									newStep.Bounds = (Rectangle) rc.ConvertFromString(el.InnerText);
									break;
							}
						}
					}
					else if (step.Name == "Team")
					{
						WorkflowTeam newTeam = new WorkflowTeam();
						workflowTeams.Add(newTeam);
						foreach (XmlElement el in step.ChildNodes)
						{
							switch (el.Name)
							{
								case "Name":
									newTeam.Name = el.InnerText;
									break;
								case "Members":
									newTeam.Members = el.InnerText;
									break;
							}
						}
					}
				}
				
				// Second pass sets up message/rules/actions

				int stepNo = 0;
				foreach (XmlElement step in xmlDocument.DocumentElement.ChildNodes)
				{
					if (step.Name == "Step")
					{
						WorkflowStep currentStep = workflowSteps[stepNo];
						foreach (XmlElement el in step.ChildNodes)
						{
							if (el.Name == "Rules")
							{
								foreach (XmlElement ruleEl in el.ChildNodes)
								{
									WorkflowRule newRule = new WorkflowRule();
									currentStep.Rules.Add(newRule);
									foreach (XmlElement elem in ruleEl.ChildNodes)
									{
										switch (elem.Name)
										{
											case "Text":
												newRule.Text = elem.InnerText;
												break;
											case "RuleType":
												newRule.RuleType = (WorkflowRuleType) Enum.Parse (typeof(WorkflowRuleType),
													elem.InnerText);
												break;
											case "Expression":
												newRule.Expression = elem.InnerText;
												break;
											// Works for forward references too: a rule on step 0
											// with ChildStepIndex 2 finds step 2 because the first
											// pass already created it.
											case "ChildStepIndex":
												int childStepIndex = Convert.ToInt32(elem.InnerText);
												newRule.ChildWorkflowStep = workflowSteps[childStepIndex];
												break;
										}
									}							
								}
							}
							else if (el.Name == "Actions")
							{
								foreach (XmlElement actionEl in el.ChildNodes)
								{
									WorkflowAction newAction = new WorkflowAction();
									currentStep.Actions.Add(newAction);
									foreach (XmlElement elem in actionEl.ChildNodes)
									{
										switch (elem.Name)
										{
											case "Text":
												newAction.Text = elem.InnerText;
												break;
											case "ActionType":
												newAction.ActionType = (WorkflowActionType) Enum.Parse (typeof(WorkflowActionType),
													elem.InnerText);
												break;
											case "Expression":
												newAction.Expression = elem.InnerText;
												break;
										}
									}							
								}
							}
						}
						stepNo++;
					}
				}
			}
		}
		#endregion
	}
}
