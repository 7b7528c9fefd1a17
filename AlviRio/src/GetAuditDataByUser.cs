/*
 * Declares the by-user audit query: a business service offering Prepare, Execute and NewInputRow,
 * and a serviced component, both naming GetAuditDataByUserDataService as their data object type.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace AlviRio
{
	/// <summary>
	/// Gets the audit data by user for the specified date range and filters.
	/// </summary>
	[Serializable]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataByUser : BusinessService
	{
		public GetAuditDataByUser()
		{
		}

		/// <summary>
		/// Passes the database instance name to the base class.
		/// </summary>
		public GetAuditDataByUser(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get { return typeof(GetAuditDataByUserDataService); }
		}
		
		public override System.Type ServicedComponentType
		{
			get { return typeof(GetAuditDataByUserServicedComponent); }
		}
		
		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Execute()
		{
			InvokeExecute();
		}
		
		/// <summary>
		/// Creates a GET_AUDIT_DATA row with ENTRY_NO set and adds it before returning it, so
		/// values set afterwards are already part of the input.
		/// </summary>
		public virtual DataRow NewInputRow(int entryNo)
		{
			DataRow inputRow = (DataRow)Tables["GET_AUDIT_DATA"].NewRow();
			inputRow["ENTRY_NO"] = entryNo;
			Tables["GET_AUDIT_DATA"].Rows.Add(inputRow);
			return inputRow;
		}
	}

	/// <summary>
	/// Summary description for GetAuditDataByUserServicedComponent.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class GetAuditDataByUserServicedComponent : ServicedService
	{
		/// <summary>
		/// Matches the business service's DataObjectType, so both sides use the same data service.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(GetAuditDataByUserDataService); }
		}
		
		public GetAuditDataByUserServicedComponent()
		{
		}
	}
}
