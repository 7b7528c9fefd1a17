/*
 * Serviced component for currency entities; unlike the other components here it derives from
 * ServicedTransaction, naming CurrencyEntityDataDocument as its data document.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class CurrencyEntityServicedComponent : ServicedTransaction {
		public override Type DataObjectType {
			get {
				return typeof(CurrencyEntityDataDocument);
			}
		}
		public CurrencyEntityServicedComponent() {
		}
	}
}
