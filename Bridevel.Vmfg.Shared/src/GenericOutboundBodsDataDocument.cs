/*
 * Declares BOD.COR_OUTBOX_ENTRY, keyed on C_ID, with a COR_OUTBOX_HEADERS child table over
 * C_OUTBOX_ID and C_ID; neither table uses a primary key. Its save hooks add no logic of their own
 * beyond the base calls.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg;


namespace Bridevel.Vmfg.Shared
{					
	/// <summary>Data Document GenericBOD</summary>
	internal class GenericOutboundBodsDataDocument : DataDocument
	{
		public enum Action {
			Nothing,
			Insert,
			Update,
			Delete
		};

		public GenericOutboundBodsDataDocument()
		{
			#region table COR_OUTBOX_ENTRY
			TableDefinition table;
			table = DeclareTable("BOD", "COR_OUTBOX_ENTRY", new string[] {
				"C_ID"
			});
			table.UsePrimaryKey = false;
			// C_OUTBOX_ID
			table.AddChildTable("COR_OUTBOX_HEADERS", new string[] {
				"C_OUTBOX_ID","C_ID"
			}).UsePrimaryKey = false;
			#endregion
		}
		
		protected override void OnBeforeAll() {
	}
		
	
		protected override void OnBeforeSave(DataSet dataSet) {
			base.OnBeforeSave(dataSet);
		}
		
		
		protected override void OnSaveRow(string tableName, DataRow dataRow) {
			base.OnSaveRow(tableName, dataRow);
		}
	}
}
