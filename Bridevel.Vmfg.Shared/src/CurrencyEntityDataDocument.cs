/*
 * Data document for CURRENCY_ENTITY, keyed on ENTITY_ID and CURRENCY_ID. The table is declared in
 * OnBeforeAll, after an ApplGlobal is loaded and registered for disposal with the document.
 */
using Bridevel.Data;
using System.ComponentModel;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{					
	/// <summary>Data Document CurrencyEntity</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class CurrencyEntityDataDocument : DataDocument
	{
		private ApplGlobal applGlobal;
		public CurrencyEntityDataDocument() {
		}
		protected override void OnBeforeAll() {
			base.OnBeforeAll();
			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();
			#region table CURRENCY_ENTITY
			DeclareTable("VMFG", "CURRENCY_ENTITY", new string[] {
				"ENTITY_ID",
				"CURRENCY_ID"
			});
			#endregion
		}
		
		protected override void OnAfterSave(DataSet dataSet) {
			base.OnAfterSave(dataSet);
			// Marks every saved row unchanged, so a later save of the same dataset finds no
			// pending changes to resend.
			dataSet.AcceptChanges();	
		}
		
		protected override void OnSaveRow(string tableName, DataRow dataRow) {
			base.OnSaveRow(tableName, dataRow);
		}
	}
}
