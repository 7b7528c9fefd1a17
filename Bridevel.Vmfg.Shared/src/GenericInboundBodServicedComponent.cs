/*
 * Serviced component that hands GenericInboundBodDataDocument to its ServicedDocument base as the
 * data document.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Data;


namespace Bridevel.Vmfg.Shared
{
	 internal class GenericInboundBodServicedComponent : ServicedDocument {
		public override Type DataObjectType {
			get {
				return typeof(GenericInboundBodDataDocument);
			}
		}
		public GenericInboundBodServicedComponent() {
		}
		
	}
}
