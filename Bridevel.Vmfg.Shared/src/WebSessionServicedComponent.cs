using System;
using Bridevel.DataLogic;
using System.Runtime.Remoting;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared 
{
	/// <summary>
	/// Provides the ServicedComponent behavior for queries/commands against the WebSessionDataDocument data document.
	/// </summary>
	public class WebSessionServicedComponent: ServicedDocument
	{
		/// <summary>
		/// Must name the same data document type as WebSession.DataObjectType.
		/// </summary>
		public override Type DataObjectType{ get { return typeof(WebSessionDataDocument); } }
		
		public WebSessionServicedComponent() {}

	}
}
