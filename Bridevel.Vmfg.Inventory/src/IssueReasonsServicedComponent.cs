/*
 * Pairs a serviced wrapper for issue reasons with the data document it names. That document maps
 * the VMFG ISSUE_REASON table keyed by ID.
 */
using System;
using System.Transactions;
using System.ComponentModel;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Inventory
{
    public class IssueReasonsServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get {return typeof(IssueReasonsDataDocument); }
        }

        public IssueReasonsServicedComponent()
        {
        }
    }

    public class IssueReasonsDataDocument : DataDocument
    {
        public IssueReasonsDataDocument()
        {
            DeclareTable("VMFG", "ISSUE_REASON", "ID");
        }

        // This event method is called after successful execution of
        // the data transaction's InvokeLoad() method.
        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);

            // Applied after every load, so rows added afterwards default TYPE to I, and TYPE is
            // held to the seven listed codes.
            DataColumn column = (DataColumn)dataSet.Tables["ISSUE_REASON"].Columns["TYPE"];
            column.DefaultValue = "I";
            column.RangeList = "I,R,T,N,E,B,A";
        }
    }
}
