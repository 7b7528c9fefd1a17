/*
 * Serviced counterpart of Service, naming the same ServiceDataDocument that the business class
 * uses.
 */
#region Using Directives

using System;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

#endregion

namespace Bridevel.Vmfg.Purchasing
{
	public class ServiceServicedComponent : ServicedDocument
	{
		#region Component Properties

		public override Type DataObjectType
		{
			get 
			{
				return typeof(ServiceDataDocument);
			}
		}
		#endregion
	}
}
