/*
 * Builds up a shipment inside a business transaction through three row factories: a header row in
 * IBT_SHIPMENT, line rows in IBT_SHIPMENT_LINE and trace rows in TRACE. The rows are linked by
 * IBT_ID, IBT_LINE_NO and TRACE_ID. Prepare and Save hand the work to the base class's invoke
 * methods. The type properties tell the base which data transaction and serviced component to use.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Inventory
{
	[Serializable()] public class IbtShipment : BusinessTransaction
	{
		public IbtShipment() : base() {}

		public IbtShipment(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}


		#region Class Property Setters and Getters



		/// <summary>
		/// Matches IbtShipmentServicedComponent.DataObjectType, so both sides name the same data
		/// transaction type.
		/// </summary>
		public override Type DataObjectType
		{
			get
			{
				return typeof(IbtShipmentDataTransaction);
			}
		}



		
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(IbtShipmentServicedComponent);
			}
		}
		#endregion //END Class Property Setters and Getters


		#region Public Methods

		public virtual void	Prepare() { base.InvokePrepare(); }
		public virtual void	Save()    { base.InvokeSave(); }


		#region ADD_ROW

		/// <summary>
		/// Fills only the key column and adds the row before returning it, so callers set other
		/// columns on a row already in the table.
		/// </summary>
		public virtual DataRow  NewShipmentRow(
			string ibtID)
		{
			DataRow		ibtShipmentRow		= (DataRow)this.Tables["IBT_SHIPMENT"].NewRow();

			ibtShipmentRow["IBT_ID"]			= ibtID;

			this.Tables["IBT_SHIPMENT"].Rows.Add((System.Data.DataRow)ibtShipmentRow);

			return ibtShipmentRow;
		}

		public virtual DataRow  NewShipmentLineRow(
			string ibtID, int ibtLineNo)
		{
			DataRow		ibtShipmentLineRow		= (DataRow)this.Tables["IBT_SHIPMENT_LINE"].NewRow();

			ibtShipmentLineRow["IBT_ID"]			= ibtID;
			ibtShipmentLineRow["IBT_LINE_NO"]		= ibtLineNo;

			this.Tables["IBT_SHIPMENT_LINE"].Rows.Add((System.Data.DataRow)ibtShipmentLineRow);

			return ibtShipmentLineRow;
		}

		/// <summary>
		/// Carries its line's full key plus TRACE_ID, tying each trace row to one shipment line.
		/// </summary>
		public virtual DataRow  NewShipmentTraceRow(
			string ibtID, int ibtLineNo, string traceID)
		{
			DataRow		traceRow		= (DataRow)this.Tables["TRACE"].NewRow();

			traceRow["IBT_ID"]			= ibtID;
			traceRow["IBT_LINE_NO"]		= ibtLineNo;
			traceRow["TRACE_ID"]		= traceID;

			this.Tables["TRACE"].Rows.Add((System.Data.DataRow)traceRow);

			return traceRow;
		}
		#endregion //END ADD_ROW


		#endregion //END Public Methods
	}


	public class IbtShipmentServicedComponent : ServicedTransaction 
	{
		public IbtShipmentServicedComponent()  : base() {}


		public override Type DataObjectType
		{
			get
			{
				return typeof(IbtShipmentDataTransaction);
			}
		}
	}



}
