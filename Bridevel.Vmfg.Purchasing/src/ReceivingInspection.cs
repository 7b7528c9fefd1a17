/*
 * Ties the receiving inspection business transaction to its data-transaction and
 * serviced-component types, passes prepare and save to the inherited invoke calls, and adds
 * receiver-keyed rows to its RECEIVING_INSPECTION and TRACE tables.
 */
using System;
using System.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Purchasing
{
    [Serializable]
    public class ReceivingInspection : BusinessTransaction
    {
        public ReceivingInspection() : base() {}
        public ReceivingInspection(string databaseInstanceName)
            : base(databaseInstanceName) {}

        public override Type DataObjectType
        {
            get { return typeof(ReceivingInspectionDataTransaction); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(ReceivingInspectionServicedComponent); }
        }

        public virtual void Prepare()
        {
            InvokePrepare();
        }

        public virtual void Save()
        {
            InvokeSave();
        }

        public virtual Bridevel.Data.DataRow NewInspectionRow(string receiverID, int receiverLineNo)
        {
            // The new row is added to the table before it is returned, so callers fill the
            // remaining columns on a row already in the table.
            Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)Tables["RECEIVING_INSPECTION"].NewRow();
            row["RECEIVER_ID"] = receiverID;
            row["RECEIVER_LINE_NO"] = receiverLineNo;
            Tables["RECEIVING_INSPECTION"].Rows.Add(row);
            return row;
        }

        public virtual Bridevel.Data.DataRow NewInspectionTraceRow(string receiverID, int receiverLineNo, string traceID)
        {
            // Trace rows share the receiver ID and line number columns with inspection rows, and
            // add a trace ID for each receiver line.
            Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)Tables["TRACE"].NewRow();
            row["RECEIVER_ID"] = receiverID;
            row["RECEIVER_LINE_NO"] = receiverLineNo;
            row["TRACE_ID"] = traceID;
            Tables["TRACE"].Rows.Add(row);
            return row;
        }
    }
}
