using System;
using System.EnterpriseServices;

using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Provides database services for the VMFG GetDemandLinks business service class.
	/// </summary>
	public class GetDemandLinksServicedComponent : ServicedService
	{
		public override Type DataObjectType {
			get { return typeof(GetDemandLinksDataService); }
		}
	}
}
