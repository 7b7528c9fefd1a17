/*
 * Business transaction over DISPATCH rows keyed by purchase order ID and DISPATCH_LINE rows keyed
 * by order ID and line number. Prepare and Save pass straight to the base InvokePrepare and
 * InvokeSave. Those work with ServiceDispatchDataTransaction through
 * ServiceDispatchServicedComponent.
 */
#region Using Directives
using System;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

#endregion

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class ServiceDispatch : BusinessTransaction
	{
		#region Constructors
		public ServiceDispatch() : base()
		{
		}

		public ServiceDispatch(string databaseInstanceName) : base( databaseInstanceName )
		{
		}
		#endregion

		#region Component Properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(ServiceDispatchDataTransaction);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ServiceDispatchServicedComponent);
			}
		}
		#endregion

		#region Methods
		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual DataRow NewServiceDispatchRow(string purcOrderID
			)
		{
			DataRow dataRow = (DataRow)Tables["DISPATCH"].NewRow();

			dataRow["PURC_ORDER_ID"] = purcOrderID;
			Tables["DISPATCH"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Sets only the order ID and line number and leaves every other column for the caller to
		/// fill.
		/// </summary>
		public virtual DataRow NewServiceDispatchLineRow(string purcOrderID
			, int purcOrderLineNo
			)
		{
			DataRow dataRow = (DataRow)Tables["DISPATCH_LINE"].NewRow();

			dataRow["PURC_ORDER_ID"] = purcOrderID;
			dataRow["PURC_ORDER_LINE_NO"] = purcOrderLineNo;
			Tables["DISPATCH_LINE"].Rows.Add(dataRow);
			return dataRow;
		}

		#endregion
	}
}
