using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.EnterpriseServices;
using System.Runtime.CompilerServices;
using System.Data.Common;
using System.Data.SqlTypes;
using Bridevel.Data;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// This class contains methods that read and write information
	/// in the VMFG.DEPARTMENT table, which has the following fields:
	/// <list type="bullet">
	///		<item>
	///		<description><c>ID</c>:
	///			Department</description></item>
	///		<item>
	///		<description><c>DESCRIPTION</c>:
	///			Description</description></item>
	///		<item>
	///		<description><c>STATUS</c>:
	///			Status</description></item>
	///		<item>
	///		<description><c>DEFAULT_DEPARTMENT</c>:
	///			Default department</description></item>
	/// </list>
	/// </summary>
	[Serializable]
	public class Department : BusinessDocument
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Department" /> class.
		/// </summary>
		public Department()
		{ }


		/// <summary>
		/// Initializes a new instance of the <see cref="Department" /> class.
		/// </summary>
		/// <param name="databaseInstanceName">Database instance name</param>
		public Department(string databaseInstanceName) : base(databaseInstanceName)
		{ }
		#endregion

		#region Infrastructure

		/// <summary>
		/// Returns the programmatic name for the DataObject.
		/// </summary>
		public override Type DataObjectType
		{
			// Loading, browsing and saving go through DepartmentDataDocument, either directly or
			// through DepartmentServicedComponent.
			get { return typeof(DepartmentDataDocument); }
		}


		/// <summary>
		/// Returns the programmatic name for the ServicedComponent.
		/// </summary>
		public override Type ServicedComponentType
		{
			get { return typeof(DepartmentServicedComponent); }
		}


		/// <summary>
		/// Invokes the Browse method in the DataObject.
		/// </summary>
		/// <param name="columnNames">Column Names</param>
		/// <param name="searchCondition">Search Condition</param>
		/// <param name="sortColumns">Sort Columns</param>
		/// <returns>DataSet</returns>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Passing 0 for both start and maximum means no paging is applied.
			return base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}


		/// <summary>
		/// Invokes the Browse method in the DataObject.
		/// </summary>
		/// <param name="columnNames">Column Names</param>
		/// <param name="searchCondition">Search Condition</param>
		/// <param name="sortColumns">Sort Columns</param>
		/// <param name="startRecord">Start record number (1-based)</param>
		/// <param name="maxRecords">Maximum number of records to return</param>
		/// <returns>DataSet</returns>
		public virtual DataSet Browse(string columnNames, string searchCondition,
			string sortColumns, int startRecord, int maxRecords)
		{
			return base.InvokeBrowse(columnNames, searchCondition, sortColumns,
				startRecord, maxRecords);
		}


		/// <summary>
		/// Invokes the Load method in the DataObject.
		/// </summary>
		public virtual void Load()
		{
			base.InvokeLoad();
		}


		/// <summary>
		/// Invokes the Load method in the DataObject.
		/// </summary>
		/// <param name="id">ID</param>
		public virtual void Load(string id)
		{
			base.InvokeLoad(id);
		}


		/// <summary>
		/// Load the Department from a Stream into memory. The Stream can
		/// be a file, network stream or memory stream.
		/// </summary>
		/// <param name="stream">Stream where Department is loaded from</param>
		/// <param name="id">Department</param>
		public virtual void Load(Stream stream, string id)
		{
			base.InvokeLoad(stream, id);
		}


		/// <summary>
		/// Placeholder method in support of the ServicedComponent interface.
		/// </summary>
		/// <param name="recordIdentity">Encoded recordIdentity</param>
		public virtual void LoadByIdentity(string recordIdentity)
		{
			base.InvokeLoadByIdentity(recordIdentity);
		}


		/// <summary>
		/// Invokes the Find method in the DataObject.
		/// </summary>
		/// <param name="id">Department ID</param>
		public virtual void Find(string id)
		{
			base.InvokeFind(id);
		}


		/// <summary>
		/// Invokes the Exists method in the DataObject.
		/// </summary>
		/// <param name="departmentID">Department ID</param>
		/// <returns>True if the Department exists</returns>
		public virtual bool Exists(string departmentID)
		{
			return base.InvokeExists(departmentID);
		}


		/// <summary>
		/// Saves the Department to the database.
		/// </summary>
		public virtual void Save()
		{
			base.InvokeSave();
		}


		/// <summary>
		/// Create a new row with default values and place it in the proper DataTable.
		/// </summary>
		/// <param name="id">ID</param>
		/// <returns>New DataRow</returns>
		public DataRow NewDepartmentRow(string id)
		{
			DataRow inputRow = (DataRow) base.Tables["DEPARTMENT"].NewRow();
			// ID is set before the row is added, the reverse of the order used in
			// _DemandSupplyLink.NewInputRow.
			inputRow["ID"] = id;
			base.Tables["DEPARTMENT"].Rows.Add(inputRow);
			return inputRow;
		}


		/// <summary>
		/// Override this method to do something when a column is changed 
		/// in the business object.
		/// </summary>
		protected override void OnDataColumnChanged(DataRow dataRow, string tableName,
			string columnName)
		{
			base.OnDataColumnChanged(dataRow, tableName, columnName);

			// Only clearing DEFAULT_DEPARTMENT is blocked; any non-null value is accepted as it
			// is.
			if(tableName == "DEPARTMENT" && columnName == "DEFAULT_DEPARTMENT")
			{
				// The default department may not be cleared. Restore its original value.

				if(dataRow.IsNull("DEFAULT_DEPARTMENT"))
				{
					// Putting back the original value raises this handler again, which ends here
					// as the original is not null. A null original, as on a new row, is left alone.
					object originalValue = dataRow.ToOrigObject("DEFAULT_DEPARTMENT");
					if(originalValue != null && originalValue != DBNull.Value)
						dataRow["DEFAULT_DEPARTMENT"] = originalValue;
				}
			}
		}
		#endregion // Infrastructure
	}
}
