using System;
using System.Data.Common;
using Bridevel.Data;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// The class acts as a COM+ wrapper around
	/// the <see cref="Department">Department</see> object.
	/// </summary>
	public class DepartmentServicedComponent : ServicedDocument
	{
		#region Infrastructure
		/// <summary>
		/// Returns the programmatic name for the DataObject.
		/// </summary>
		public override Type DataObjectType
		{
			// This must name the same data object as Department.DataObjectType.
			get { return typeof(DepartmentDataDocument); }
		}
		#endregion
	}
}
