using System;
using Bridevel.DataLogic;
using System.Runtime.Remoting;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Provides the ServicedComponent behavior for queries/commands against the VQOutboundBodsDataDocument data document.
	/// </summary>
	internal class VQOutboundBodsServicedComponent: ServicedDocument
	{
		/// <summary>
		/// Must name the same data document type as VQOutboundBod.DataObjectType so the component
		/// runs the matching queries.
		/// </summary>
		public override Type DataObjectType{ get { return typeof(VQOutboundBodsDataDocument); } }
		
		public VQOutboundBodsServicedComponent() {}

	}
}
