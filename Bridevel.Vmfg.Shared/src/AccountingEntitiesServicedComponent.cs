/*
 * Serviced component for accounting entities; it tells its ServicedDocument base to build
 * AccountingEntitiesDataDocument as the data document.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Data;


namespace Bridevel.Vmfg.Shared
{
	 public class AccountingEntitiesServicedComponent : ServicedDocument {
		public override Type DataObjectType {
			get {
				return typeof(AccountingEntitiesDataDocument);
			}
		}
		public AccountingEntitiesServicedComponent() {
		}
		
	}
}
