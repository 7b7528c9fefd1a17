/*
 * Class-level attribute that carries a CanCustomize flag and an optional description. Derived
 * classes inherit it, and a class can carry only one.
 */
using System;
using System.ComponentModel;

namespace Bridevel
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class CustomizableAttribute: Attribute
	{
		private bool canCustomize;
		/// <summary>
		/// Starts as String.Empty, so Description is empty rather than null when only the flag
		/// constructor is used.
		/// </summary>
		private string description=String.Empty;

		public CustomizableAttribute(bool canCustomize)
		{
			this.canCustomize=canCustomize;
		}

		public CustomizableAttribute(bool canCustomize, string description)
		{
			this.canCustomize=canCustomize;
			this.description=description;
		}

		public bool CanCustomize
		{
			get{return canCustomize;}
		}

		public string Description
		{
			get{return description;}
		}
	}
}
