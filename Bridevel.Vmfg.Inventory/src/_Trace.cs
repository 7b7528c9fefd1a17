/*
 * Business-side entry point for trace input. Prepare and Save pass through to the base class's
 * InvokePrepare and InvokeSave. The type properties pair it with _TraceDataTransaction and
 * _TraceServicedComponent, and callers add input rows to _TRACE and detail rows to _TRACE_DETAIL.
 */
namespace Bridevel.Vmfg.Inventory
{
    using System;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;

    internal class _Trace : BusinessTransaction
    {
        public _Trace()
        {
        }

        public _Trace(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public virtual void Prepare()
        {
            base.InvokePrepare();
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }

        /// <summary>
        /// Adds a _TRACE row holding only ENTRY_NO and returns it for the caller to fill.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow row = (DataRow)this.Tables["_TRACE"].NewRow();
            this.Tables["_TRACE"].Rows.Add(row);
            row["ENTRY_NO"] = entryNo;
            return row;
        }

        /// <summary>
        /// Each detail row is added to _TRACE_DETAIL with ENTRY_NO and TRACE_ID already set; any
        /// other columns are left for the caller.
        /// </summary>
        public virtual DataRow NewDetailRow(int entryNo, string traceID)
        {
            DataRow row = (DataRow)this.Tables["_TRACE_DETAIL"].NewRow();
            this.Tables["_TRACE_DETAIL"].Rows.Add(row);
            row["ENTRY_NO"] = entryNo;
            row["TRACE_ID"] = traceID;
            return row;
        }

        public override Type DataObjectType
        {
            get
            {
                return typeof(_TraceDataTransaction);
            }
        }

        public override Type ServicedComponentType
        {
            get
            {
                return typeof(_TraceServicedComponent);
            }
        }
    }
}
