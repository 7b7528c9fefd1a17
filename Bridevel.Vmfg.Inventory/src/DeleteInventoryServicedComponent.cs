/*
 * Serviced wrapper that names DeleteInventoryDataTransaction as the data object the framework runs
 * for delete inventory saves.
 */
using System;
using System.Transactions;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Inventory
{
    internal class DeleteInventoryServicedComponent : ServicedTransaction
    {
        public override Type DataObjectType
        {
            get { return typeof(DeleteInventoryDataTransaction); }
        }

        public DeleteInventoryServicedComponent()
        {
        }
    }
}
