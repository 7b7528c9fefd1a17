/*
 * Serviced component named by CostInventoryTrans, which reports the same
 * CostInventoryTransDataTransaction type as its data object.
 */
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
    internal class CostInventoryTransServicedComponent : ServicedTransaction
    {
        public override System.Type DataObjectType
        {
            get { return typeof(CostInventoryTransDataTransaction); }
        }

        public CostInventoryTransServicedComponent() : base() { }
    }
}
