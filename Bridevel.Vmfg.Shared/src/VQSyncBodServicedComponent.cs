using System;
using Bridevel.DataLogic;
using System.Runtime.Remoting;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Provides the ServicedComponent behavior for queries/commands against the VQSyncBodDataDocument data document.
	/// </summary>
	internal class VQSyncBodServicedComponent: ServicedDocument
	{
		/// <summary>
		/// Must name the same data document type as VQSyncBod.DataObjectType.
		/// </summary>
		public override Type DataObjectType{ get { return typeof(VQSyncBodDataDocument); } }
		
		public VQSyncBodServicedComponent() {}

	}
}
