/*
 * Class-level attribute carrying SeldaDex settings: a SupportsBOD flag, an IsSOR flag, noun, verb,
 * action and a class name. AllowMultiple lets one class carry several, each with its own noun,
 * verb and action. The one-argument constructor sets only SupportsBOD. The rest keep their
 * defaults: false, null and the enums' zero values.
 */
using System;
using System.ComponentModel;

namespace Bridevel
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SeldaDexAttribute: Attribute
	{
		private bool supportsBOD;
		private bool isSOR;
		private string noun;
		private SeldaDexVerbType verb;
		private SeldaDexActionType action;
		private string bodClassName;
		
		public SeldaDexAttribute(bool supportsBOD)
		{
			this.supportsBOD=supportsBOD;
		}

		public SeldaDexAttribute(
			bool supportsBOD, 
			bool isSOR,
			string noun, 
			SeldaDexVerbType verb, 
			SeldaDexActionType action,
			string bodClassName)
		{
			this.supportsBOD=supportsBOD;
			this.isSOR=isSOR;
			this.noun=noun;
			this.verb=verb;
			this.action=action;
			this.bodClassName=bodClassName;
		}

		public bool SupportsBOD
		{
			get{return supportsBOD;}
		}

		public bool IsSOR
		{
			get { return this.isSOR; }
		}

		public string Noun
		{
			get{return noun;}
		}

		public SeldaDexVerbType Verb
		{
			get{return verb;}
		}

		public SeldaDexActionType Action
		{
			get{return action;}
		}

		public string ClassName
		{
			// Returns the bodClassName given to the six-argument constructor; it is null
			// otherwise.
			get { return bodClassName; }
		}
	}
}
