using System;

using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Represents a DataDocument for VQOutboundBods
	/// </summary>
	internal class VQOutboundBodsDataDocument : DataDocument
	{

		#region Public constants and enumerations
		/// <summary> Represents an action for the save row event.<br /><br />
		/// Nothing = no action is needed for this row.<br />
		/// Insert = current row was inserted and needs to handled appropriately.<br />
		/// Update = current row was modified and needs to handled appropriately.<br />
		/// Delete = current row was deleted and needs to handled appropriately.
		/// </summary>
		public enum Action { Nothing, Insert, Update, Delete };
		#endregion 

		#region Constructor / Destructor
		/// <summary>
		/// Default constructor for a VQOutboundBodsDataDocument.
		/// </summary>
		public VQOutboundBodsDataDocument()
		{
			TableDefinition parentTable;

			// Outbox entries live in the VQ dataspace and are keyed by C_ID.
			parentTable = DeclareTable("VQ", "COR_OUTBOX_ENTRY", "C_ID");
			// Primary key handling is turned off for the entry table and for its headers child
			// table.
			parentTable.UsePrimaryKey = false;

			// Header rows are joined to their entry through C_OUTBOX_ID = C_ID.
			parentTable.AddChildTable("COR_OUTBOX_HEADERS", "C_OUTBOX_ID", "C_ID").UsePrimaryKey = false;
		}
		#endregion

		#region Load
		/// <summary>
		/// Deliberately left empty, so nothing is prepared before loading.
		/// </summary>
		protected override void OnBeforeAll()
		{
		}
		#endregion

		#region Save
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

		#endregion
	}
}
