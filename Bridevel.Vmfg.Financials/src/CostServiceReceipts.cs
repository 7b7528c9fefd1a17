/*
 * Business-side entry point for recalculating service receipt costs. Callers add one
 * COST_SERVICE_RECEIPT input row per receiver line with NewInputRow and then call Save.
 * DataObjectType and ServicedComponentType name the types the base class uses to do the data work,
 * CostServiceReceiptsDataTransaction and CostServiceReceiptsServicedComponent.
 */
using System;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

using Bridevel.Math;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// CostServiceReceipts business component.
    /// </summary>
    internal class CostServiceReceipts : BusinessTransaction
    { 
        public CostServiceReceipts()
        {
        }

        public CostServiceReceipts(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get { return typeof(CostServiceReceiptsDataTransaction); }
        }
        
        public override Type ServicedComponentType
        {
            get { return typeof(CostServiceReceiptsServicedComponent); }
        }

        public virtual void Prepare()
        {
            InvokePrepare();
        }

        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// The row is added to the table before ENTRY_NO is set. The transaction processes rows in
        /// ascending ENTRY_NO order, so the numbers passed here fix the processing order.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow dataRow = (DataRow) Tables["COST_SERVICE_RECEIPT"].NewRow();
            Tables["COST_SERVICE_RECEIPT"].Rows.Add(dataRow);
            dataRow["ENTRY_NO"] = entryNo;

            return dataRow;
        }
    }
}
