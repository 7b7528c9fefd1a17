using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Purchasing
{
    [Serializable]
    public class Receipt : BusinessTransaction
    {
        public Receipt() { }
        public Receipt(string databaseInstanceName) : base(databaseInstanceName) { }
        /// <summary>
        /// ReceiptServicedComponent returns the same ReceiptDataTransaction type, so both the
        /// business and serviced sides work against one data transaction.
        /// </summary>
        public override Type DataObjectType { get { return typeof(ReceiptDataTransaction); } }
        public override Type ServicedComponentType { get { return typeof(ReceiptServicedComponent); } }


        public virtual void Prepare()
        {
            InvokePrepare();
        }
        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Adds the row to the RECEIPT table before returning it, with only PURC_ORDER_ID set, so
        /// the caller fills the other columns on a row that is already in the table.
        /// </summary>
        public virtual DataRow NewReceiptRow(string purcOrderID)
        {
            DataRow newRow = (DataRow)this.Tables["RECEIPT"].NewRow();
            newRow["PURC_ORDER_ID"] = purcOrderID;
            this.Tables["RECEIPT"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Receipt lines carry the PURC_ORDER_ID and PURC_ORDER_LINE_NO pair, which ties each one
        /// to the order ID given to NewReceiptRow.
        /// </summary>
        public virtual DataRow NewReceiptLineRow(string purcOrderID, int purcOrderLineNo)
        {
            DataRow newRow = (DataRow)this.Tables["RECEIPT_LINE"].NewRow();
            newRow["PURC_ORDER_ID"] = purcOrderID;
            newRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
            this.Tables["RECEIPT_LINE"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Adds a DEL_SCHED_LINE row under an order line, extending the same key with
        /// DEL_SCHED_LINE_NO.
        /// </summary>
        public virtual DataRow NewReceiptDelSchedLineRow(string purcOrderID, int purcOrderLineNo, int delSchedLineNo)
        {
            DataRow newRow = (DataRow)this.Tables["DEL_SCHED_LINE"].NewRow();
            newRow["PURC_ORDER_ID"] = purcOrderID;
            newRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
            newRow["DEL_SCHED_LINE_NO"] = delSchedLineNo;
            this.Tables["DEL_SCHED_LINE"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Adds a TRACE row, keyed by order ID and line number plus traceID.
        /// </summary>
        public virtual DataRow NewReceiptTraceRow(string purcOrderID, int purcOrderLineNo, string traceID)
        {
            DataRow newRow = (DataRow)this.Tables["TRACE"].NewRow();
            newRow["PURC_ORDER_ID"] = purcOrderID;
            newRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
            newRow["TRACE_ID"] = traceID;
            this.Tables["TRACE"].Rows.Add(newRow);
            return newRow;
        }
    }

    /// <summary>
    /// Only overrides DataObjectType, pointing it at ReceiptDataTransaction.
    /// </summary>
    public class ReceiptServicedComponent : Bridevel.DataLogic.ServicedTransaction
    {
        public override Type DataObjectType { get { return typeof(ReceiptDataTransaction); } }
    }
}
