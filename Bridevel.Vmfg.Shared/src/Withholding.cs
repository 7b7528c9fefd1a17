using System;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Class for program WH.P
	/// </summary>
	public class Withholding : BusinessDocument 
	{
		/// <summary>
		/// Withholding codes are keyed by CODE alone.
		/// </summary>
		public Withholding(string databaseInstanceName) : base(databaseInstanceName) {}

		public override Type DataObjectType { get { return typeof(WithholdingDataDocument); } }
		public override Type ServicedComponentType { get { return typeof(WithholdingServicedComponent); } }

		#region Database functions

		/// <summary>
		/// Returns a dataset containing the information specified by the search criteria.
		/// </summary>
		/// <param name="columnNames">List of column names for the DataTable.</param>
		/// <param name="searchCondition">The search criteria used to identify the data to load.</param>
		/// <param name="sortColumns">List of column names to order by.</param>
		/// <returns>Reference to a DataSet that contains the information specified by the search criteria.</returns>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{ 
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		/// <summary>
		/// Returns a dataset containing the information specified by the search criteria.
		/// </summary>
		/// <param name="columnNames">List of column names for the DataTable.</param>
		/// <param name="searchCondition">The search criteria used to identify the data to load.</param>
		/// <param name="sortColumns">List of column names to order by.</param>
		/// <param name="startRecord">A value identifying the first record to load. This value is always 1-based,
		/// even if the database's rows don't start at 1.</param>
		/// <param name="maxRecords">The maximum number of rows to return.</param>
		/// <returns>Reference to a DataSet that contains the information specified by the search criteria.</returns>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{ 
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		/// <summary>
		/// Fills the DataSet with information for a new Withholding Code.
		/// </summary>
		public virtual void Load()
		{ 
			InvokeLoad();
		}

		/// <summary>
		/// Fills the DataSet with information for the specified Withholding Code.
		/// </summary>
		/// <param name="code">The Code of the record to load.</param>
		public virtual void Load(string code)
		{ 
			// The code is the only key value.
			InvokeLoad(code);
		}

	
		/// <summary>
		/// Fills the DataSet with information for the specified record.
		/// </summary>
		/// <param name="recordIdentity">The record identity of the record to load.</param>
		public virtual void LoadByIdentity(string recordIdentity)
		{ 
			InvokeLoadByIdentity(recordIdentity);
		}

		/// <summary>
		///  Fills the DataSet with information for all related records having the same Withholding Code as
		///  the current record.
		/// </summary>
		/// <param name="code">The withholding code to load.</param>
		public virtual void Find(string code)
		{ 
			InvokeFind(code);
		}

		/// <summary>
		/// Checks for the existence of a Withholding Code.
		/// </summary>
		/// <param name="code">The withholding code to check for.</param>
		public virtual bool Exists(string code)
		{ 
			// Returns true only when a record with this code is present.
			return InvokeExists(code);
		}

		/// <summary>
		/// Save the DataSet.
		/// </summary>
		public virtual void Save()
		{ 
			InvokeSave();
		}
		
		#endregion

		/// <summary>
		/// Creates the DataRows that should be added to the child table named WITHHOLDING.
		/// </summary>
		/// <param name="withholdingCode">Withholding code.</param>
		/// <restrictions>
		/// The caller is responsible for assigning values to the child table's remaining columns.
		/// </restrictions>
		/// <returns>Reference to the newly created row.</returns>
		public virtual DataRow NewWithholdingRow(string withholdingCode)
		{
			DataRow returnDataRow = (DataRow) Tables["WITHHOLDING"].NewRow();
			returnDataRow["CODE"] = withholdingCode;
			Tables["WITHHOLDING"].Rows.Add(returnDataRow);
			return returnDataRow;
		}
	}
}
