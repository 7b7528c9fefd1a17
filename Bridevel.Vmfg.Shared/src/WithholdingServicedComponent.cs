using System;
using Bridevel.DataLogic;
using System.Runtime.Remoting;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Provides the ServicedComponent behavior for queries/commands against the WithholdingDataDocument data document.
	/// </summary>
	public class WithholdingServicedComponent: ServicedDocument
	{
		/// <summary>
		/// Must name the same data document type as Withholding.DataObjectType.
		/// </summary>
		public override Type DataObjectType{ get { return typeof(WithholdingDataDocument); } }
		
		public WithholdingServicedComponent() {}

	}
}
