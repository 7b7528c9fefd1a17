using System;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Business document for web session records.
	/// </summary>
	[Serializable]
	public class WebSession : BusinessDocument 
	{
		public WebSession() {}

		public WebSession(string databaseInstanceName) : base(databaseInstanceName) {}

		public override Type DataObjectType { get { return typeof(WebSessionDataDocument); } }
		public override Type ServicedComponentType { get { return typeof(WebSessionServicedComponent); } }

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
		/// Fills the DataSet with information for a new record.
		/// </summary>
		public virtual void Load()
		{ 
			InvokeLoad();
		}

		/// <summary>
		/// Fills the DataSet with information for the specified record.
		/// </summary>
		/// <param name="userID">The user id.</param>
		/// <param name="applicationID">The application id.</param>
		public virtual void Load(string userID, string applicationID)
		{ 
			// The key is the pair user ID and application ID, so each user has one session record
			// per application.
			InvokeLoad(userID, applicationID);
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
		///  Fills the DataSet with information for all related records.
		/// </summary>
		public virtual void Find()
		{ 
			// Takes no key values, unlike the other documents' Find.
			InvokeFind();
		}

		/// <summary>
		/// Checks for the existence of the code.
		/// </summary>
		/// <param name="userID">The user id.</param>
		/// <param name="applicationID">The application id.</param>
		public virtual bool Exists(string userID, string applicationID)
		{ 
			return InvokeExists(userID, applicationID);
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
		/// Creates the DataRows that should be added to the child table named WEB_SESSION.
		/// </summary>
		/// <param name="userID">The user id.</param>
		/// <param name="applicationID">The application id.</param>
		/// <restrictions>
		/// The caller is responsible for assigning values to the child table's remaining columns.
		/// </restrictions>
		/// <returns>Reference to the newly created row.</returns>
		public DataRow NewPreferencesRow(string userID, string applicationID)
		{
			DataRow returnDataRow = (DataRow) Tables["WEB_SESSION"].NewRow();
			returnDataRow["USER_ID"] = userID;
			returnDataRow["APPLICATION_ID"] = applicationID;
			Tables["WEB_SESSION"].Rows.Add(returnDataRow);
			return returnDataRow;
		}
	}
}
