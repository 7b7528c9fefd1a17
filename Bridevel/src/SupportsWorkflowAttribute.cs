/*
 * Class-level attribute marking whether a class supports workflow, with an optional document name
 * and form class name. The shorter constructors leave the strings they do not take as null.
 * Derived classes inherit it, and a class can carry only one.
 */
using System;
using System.ComponentModel;

namespace Bridevel
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SupportsWorkflowAttribute: Attribute
	{
		private bool supportsWorkflow;
		private string documentName;
		private string formClassName;
		
		public SupportsWorkflowAttribute(bool supportsWorkflow)
		{
			this.supportsWorkflow=supportsWorkflow;
		}

		public SupportsWorkflowAttribute(bool supportsWorkflow, string documentName)
		{
			this.supportsWorkflow=supportsWorkflow;
			this.documentName=documentName;
		}

		public SupportsWorkflowAttribute(bool supportsWorkflow, string documentName, string formClassName)
		{
			this.supportsWorkflow=supportsWorkflow;
			this.documentName=documentName;
			this.formClassName=formClassName;
		}

		public bool SupportsWorkflow
		{
			get{return supportsWorkflow;}
		}

		public string DocumentName
		{
			get{return documentName;}
		}

		public string FormClassName
		{
			get{return formClassName;}
		}
	}
}
