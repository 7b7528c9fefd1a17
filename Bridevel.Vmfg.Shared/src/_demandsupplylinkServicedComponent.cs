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
	/// the <see cref="_DemandSupplyLink">_DemandSupplyLink</see> object.
	/// </summary>
	internal class _DemandSupplyLinkServicedComponent : ServicedTransaction
	{
		#region Infrastructure

		/// <summary>
		/// Returns the programmatic name for the DataObject.
		/// </summary>
		public override Type DataObjectType
		{
			// This must name the same data object as _DemandSupplyLink.DataObjectType, so that
			// in-process and COM+ saves behave the same.
			get { return typeof(_DemandSupplyLinkDataTransaction); }
		}
		#endregion
	}
}
