/*
 * Serviced component that reports InventoryTransactionDataTransaction as its data-object type, the
 * same type InventoryTransaction reports.
 */
using System;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Inventory
{
	public class InventoryTransactionServicedComponent : ServicedTransaction
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(InventoryTransactionDataTransaction);
			}
		}
	}
}
