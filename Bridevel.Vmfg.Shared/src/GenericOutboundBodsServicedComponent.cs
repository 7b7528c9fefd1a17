/*
 * Serviced component that hands GenericOutboundBodsDataDocument to its ServicedDocument base as
 * the data document.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Data;


namespace Bridevel.Vmfg.Shared
{
	 internal class GenericOutboundBodsServicedComponent : ServicedDocument {
		public override Type DataObjectType {
			get {
				return typeof(GenericOutboundBodsDataDocument);
			}
		}
		public GenericOutboundBodsServicedComponent() {
		}
		
	}
}
