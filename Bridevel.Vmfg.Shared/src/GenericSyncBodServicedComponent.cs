/*
 * Serviced component that hands GenericSyncBodDataDocument to its ServicedDocument base as the
 * data document.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Data;


namespace Bridevel.Vmfg.Shared
{
	 internal class GenericSyncBodServicedComponent : ServicedDocument {
		public override Type DataObjectType {
			get {
				return typeof(GenericSyncBodDataDocument);
			}
		}
		public GenericSyncBodServicedComponent() {
		}
		
	}
}
