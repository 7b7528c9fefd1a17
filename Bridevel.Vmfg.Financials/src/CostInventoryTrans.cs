/*
 * Wraps the cost inventory transaction as a business transaction. It names
 * CostInventoryTransDataTransaction as its data object and CostInventoryTransServicedComponent as
 * its serviced component. Prepare and Save pass straight to the base InvokePrepare and InvokeSave.
 */
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Financials
{
    internal class CostInventoryTrans : BusinessTransaction
    {
        public CostInventoryTrans() : base() { }
        public CostInventoryTrans(string databaseInstanceName) : base(databaseInstanceName) { }
        public override System.Type DataObjectType
        {
            get { return typeof(CostInventoryTransDataTransaction); }
        }

        public override System.Type ServicedComponentType
        {
            get { return typeof(CostInventoryTransServicedComponent); }
        }

        public virtual void Prepare() { InvokePrepare(); }
        public virtual void Save() { InvokeSave(); }

        /// <summary>
        /// The new row is added to COST_INVENTORY_TRANS before ENTRY_NO is set, so the caller gets
        /// back a row already in the table with ENTRY_NO set to entryNo.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow inputRow = (DataRow)Tables["COST_INVENTORY_TRANS"].NewRow();
            Tables["COST_INVENTORY_TRANS"].Rows.Add(inputRow);
            inputRow["ENTRY_NO"] = entryNo;
            return inputRow;
        }
    }
}
