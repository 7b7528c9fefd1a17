using System;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Business document for synchronizing outbound BOD entries.
	/// </summary>
	[Serializable]
	internal class VQSyncBod : BusinessDocument
	{
		public VQSyncBod() {}
		public VQSyncBod(string databaseInstanceName) : base(databaseInstanceName) {}

		/// <summary>
		/// Sync loads and saves go through VQSyncBodDataDocument, which writes its own SQL instead
		/// of using declared tables.
		/// </summary>
		public override Type DataObjectType { get { return typeof(VQSyncBodDataDocument); } }
		public override Type ServicedComponentType { get { return typeof(VQSyncBodServicedComponent); } }

		#region Database functions

		/// <summary>
		/// Fills the DataSet with information for a new record.
		/// </summary>
		public virtual void Load()
		{ 
			InvokeLoad();
		}

		/// <summary>
		/// Fills the DataSet with the specified range of records.
		/// </summary>
		public virtual void Load(int startRecord, int maxRecords)
		{ 
			// Both arguments are handed on as the two key values; the data document applies paging
			// only when exactly two values arrive.
			InvokeLoad(startRecord, maxRecords);
		}

		/// <summary>
		/// Save the DataSet.
		/// </summary>
		public virtual void Save()
		{ 
			// Saving acknowledges the entries whose rows were deleted from the BRIDEVEL_SYNC
			// table.
			InvokeSave();
		}
		
		#endregion
	}
}
