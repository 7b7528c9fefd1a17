/*
 * Builds an IBT receipt in memory by adding header, line and trace rows keyed by IBT_ID, then
 * hands preparing and saving to the inherited InvokePrepare and InvokeSave. IbtReceipt and
 * IbtReceiptServicedComponent both name IbtReceiptDataTransaction as their data object type, and
 * IbtReceipt names the serviced component as its own.
 */
using System;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Inventory
{
	[Serializable]
	public class IbtReceipt : BusinessTransaction
	{
		//-----
		// Constructor
		//-----
		public IbtReceipt() : base() {}

		public IbtReceipt(string databaseInstanceName):
			base(databaseInstanceName) {}

		//-----
		// Business Object
		//-----
		public override Type DataObjectType { 
			get { return typeof(IbtReceiptDataTransaction); } }
		public override Type ServicedComponentType {
			get { return typeof(IbtReceiptServicedComponent); } }

		//-----
		// Methods
		//-----
		public virtual void Prepare()
		{ InvokePrepare(); }
		
		public virtual void Save() 
		{ InvokeSave(); }

		/// <summary>
		/// The new row is added to IBT_RECEIPT at once, so the caller gets a row that is already in
		/// the table and fills its other columns afterward.
		/// </summary>
		public virtual DataRow NewReceiptRow(string ibtID)
		{
			DataRow row = (DataRow) Tables["IBT_RECEIPT"].NewRow();

			row["IBT_ID"] = ibtID;
			Tables["IBT_RECEIPT"].Rows.Add(row);

			return row;
		}

		/// <summary>
		/// Line rows carry the parent IBT_ID plus IBT_LINE_NO, and nothing here checks that a
		/// matching receipt row exists.
		/// </summary>
		public virtual DataRow NewReceiptLineRow(string ibtID, int ibtLineNo)
		{
			DataRow row = (DataRow) Tables["IBT_RECEIPT_LINE"].NewRow();

			row["IBT_ID"] = ibtID;
			row["IBT_LINE_NO"] = ibtLineNo;

			Tables["IBT_RECEIPT_LINE"].Rows.Add(row);

			return row;
		}

		/// <summary>
		/// Trace rows repeat their line's full key, IBT_ID and IBT_LINE_NO, and add TRACE_ID, which
		/// ties each trace to one receipt line.
		/// </summary>
		public virtual DataRow NewReceiptTraceRow(string ibtID, int ibtLineNo, string traceID)
		{
			DataRow row = (DataRow) Tables["TRACE"].NewRow();

			row["IBT_ID"] = ibtID;
			row["IBT_LINE_NO"] = ibtLineNo;
			row["TRACE_ID"] = traceID;

			Tables["TRACE"].Rows.Add(row);

			return row;
		}
	}

	public class IbtReceiptServicedComponent : ServicedTransaction
	{
		public override Type DataObjectType {
			get { return typeof(IbtReceiptDataTransaction); } }
	}	
}
