using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	/// <summary>
	/// Serviced Component for Demand Supply Link table
	/// </summary>
	public class DemandSupplyLinkServicedComponent : ServicedDocument
	{
		public override Type DataObjectType {
			get { return typeof(Bridevel.Vmfg.Purchasing.DemandSupplyLinkDataDocument); }
		}

		public DemandSupplyLinkServicedComponent() : base () {}
	}
}
