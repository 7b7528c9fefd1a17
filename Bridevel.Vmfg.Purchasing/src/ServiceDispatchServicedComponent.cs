/*
 * Serviced counterpart of ServiceDispatch, naming the same ServiceDispatchDataTransaction that the
 * business class uses.
 */
#region Using Directives

using System;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

#endregion

namespace Bridevel.Vmfg.Purchasing
{
	public class ServiceDispatchServicedComponent : ServicedTransaction
	{
		#region Component Properties

		public override Type DataObjectType
		{
			get 
			{
				return typeof(ServiceDispatchDataTransaction);
			}
		}
		#endregion
	}
}
