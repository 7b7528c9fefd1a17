/*
 * Serviced counterpart of RFQVendor, pointing the serviced layer at the same RFQVendorDataDocument
 * layout.
 */
#region Using Directives

using System;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

#endregion

namespace Bridevel.Vmfg.Purchasing
{
	public class RFQVendorServicedComponent : ServicedDocument
	{
		#region Component Properties

		public override Type DataObjectType
		{
			get 
			{
				return typeof(RFQVendorDataDocument);
			}
		}
		#endregion
	}
}
