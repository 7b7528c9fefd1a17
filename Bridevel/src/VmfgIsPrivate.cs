/*
 * Class-level attribute with a single IsPrivate flag. Derived classes inherit it, and a class can
 * carry only one.
 */
using System;
using System.ComponentModel;

namespace Bridevel
{
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class VmfgIsPrivate : Attribute
	{
		private bool isPrivate;
		
		public VmfgIsPrivate(bool isPrivate)
		{
			this.isPrivate = isPrivate;
		}

		public bool IsPrivate
		{
			get { return isPrivate; }
		}
	}
}
