using System;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Business document for outbound BOD entries.
	/// </summary>
	[Serializable]
	internal class VQOutboundBod : BusinessDocument
	{
		/// <summary>
		/// The parameterless constructor is kept alongside the instance-name one so the
		/// [Serializable] document can also be built without an instance name.
		/// </summary>
		public VQOutboundBod() {}
		public VQOutboundBod(string databaseInstanceName) : base(databaseInstanceName) {}

		/// <summary>
		/// These two types tie the business document to its data document and the serviced
		/// component that runs its queries; both must name the outbox data document.
		/// </summary>
		public override Type DataObjectType { get { return typeof(VQOutboundBodsDataDocument); } }
		public override Type ServicedComponentType { get { return typeof(VQOutboundBodsServicedComponent); } }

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
			// Passing 0 and 0 leaves paging unset, so the whole result of the search is returned.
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
		/// <param name="id">The id of the record to load.</param>
		public virtual void Load(string id)
		{ 
			// The id is the single key value, matching the C_ID key declared on COR_OUTBOX_ENTRY.
			InvokeLoad(id);
		}

		/// <summary>
		/// Loads a stream containing a serialized DataSet.
		/// </summary>
		/// <param name="stream">The stream used to load the information.</param>
		/// <param name="id">The id of the record to load.</param>
		public virtual void Load(System.IO.Stream stream, string id)
		{
			InvokeLoad(stream, id);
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
		///  Fills the DataSet with information for all related records of the specified entry.
		/// </summary>
		///  <param name="id">The id of the record to load.</param>
		public virtual void Find(string id)
		{ 
			// Find loads the entry together with its related COR_OUTBOX_HEADERS rows.
			InvokeFind(id);
		}

		/// <summary>
		/// Checks for the existence of an outbound entry id.
		/// </summary>
		/// <param name="id">The id of the entry to check for.</param>
		public virtual bool Exists(string id)
		{ 
			// Returns true only when an entry with this id is present.
			return InvokeExists(id);
		}

		/// <summary>
		/// Save the DataSet.
		/// </summary>
		public virtual void Save()
		{ 
			InvokeSave();
		}
		
		#endregion
	}
}
