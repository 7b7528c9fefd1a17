/*
 * Return is a serializable business transaction whose data and serviced types point the base class
 * at ReturnDataTransaction and ReturnServicedComponent. Prepare and Save forward to the base
 * Invoke calls. The New*Row helpers create a row in the RETURN, RETURN_LINE, DEL_SCHED_LINE or
 * TRACE table, fill its purchase order keys, add it and hand it back for the caller to complete.
 */
using System;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class Return : BusinessTransaction
	{
		public Return()
		{
		}

		public Return(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(ReturnDataTransaction);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ReturnServicedComponent);
			}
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
		/// Only PURC_ORDER_ID is set here, and the caller fills the remaining return columns on the
		/// returned row.
		/// </summary>
		public virtual DataRow NewReturnRow(string purcOrderID)
		{
			DataRow dataRow = (DataRow) this.Tables["RETURN"].NewRow();
			dataRow["PURC_ORDER_ID"] = purcOrderID;
			this.Tables["RETURN"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Identifies a line by purchase order ID and line number, so a matching RETURN row should
		/// use the same order ID.
		/// </summary>
		public virtual DataRow NewreturnLineRow(string purcOrderID, int purcOrderLineNo)
		{
			DataRow dataRow = (DataRow) this.Tables["RETURN_LINE"].NewRow();
			dataRow["PURC_ORDER_ID"] = purcOrderID;
			dataRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
			this.Tables["RETURN_LINE"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Delivery schedule rows carry the order, its line and a schedule line number, which
		/// together tie the row to one scheduled delivery of that line.
		/// </summary>
		public virtual DataRow NewReturnDelSchedLineRow(string purcOrderID,int purcOrderLineNo, int delSchedLineNo)
		{
			DataRow dataRow = (DataRow) this.Tables["DEL_SCHED_LINE"].NewRow();
			dataRow["PURC_ORDER_ID"] = purcOrderID;
			dataRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
			dataRow["DEL_SCHED_LINE_NO"] = delSchedLineNo;
			this.Tables["DEL_SCHED_LINE"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// A trace row links a purchase order line to a trace ID, and adding another row with the
		/// same key values is not checked here.
		/// </summary>
		public virtual DataRow NewReturnTraceRow(string purcOrderID,int purcOrderLineNo, string traceID)
		{
			DataRow dataRow = (DataRow) this.Tables["TRACE"].NewRow();
			dataRow["PURC_ORDER_ID"] = purcOrderID;
			dataRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
			dataRow["TRACE_ID"] = traceID;
			this.Tables["TRACE"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	/// <summary>
	/// Serviced counterpart of Return; it runs as a ServicedTransaction over the same
	/// ReturnDataTransaction type.
	/// </summary>
	public class ReturnServicedComponent : ServicedTransaction
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(ReturnDataTransaction);
			}
		}
	}
}
