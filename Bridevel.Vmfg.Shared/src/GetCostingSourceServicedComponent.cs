/*
 * Serviced component that hands GetCostingSourceDataService to its ServicedService base as the
 * data service.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Data;


namespace Bridevel.Vmfg.Shared
{
	internal class GetCostingSourceServicedComponent : ServicedService {
		public override Type DataObjectType {
			get {
				return typeof(GetCostingSourceDataService);
			}
		}

		public GetCostingSourceServicedComponent() {
		}
	}
}
