using System;
using Bridevel.Data;


using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{					
  //----------------------------------------------------------------------
	/// <summary> Data Service GetCostingSource</summary>
	///
	class GetCostingSourceDataService : DataService
	{
		private ApplGlobal applGlobal;
		
		public GetCostingSourceDataService()
		{
			#region service GET_COSTING_SOURCE
			TableDefinition serviceSource = DeclareService("SHARED", "GET_COSTING_SOURCE", new string[] {
				"ENTITY_ID"});
			serviceSource.AddColumn("ENTITY_ID", typeof(String));
			
			#region service GET_COSTING_SOURCE_RESULT
			TableDefinition getCostingSourceResult = serviceSource.AddChildTable("GET_COSTING_SOURCE_RESULT", new string[] {
				"ENTITY_ID",
				"COSTING_SOURCE"
			});
			getCostingSourceResult.AddColumn("ENTITY_ID", typeof(String));
			getCostingSourceResult.AddColumn("COSTING_SOURCE", typeof(String));

			
			#endregion
			#endregion
		}
		
		protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet) {
			base.OnBeforeExecute(dataSet);
			// The ApplGlobal is created here and not in the constructor, because
			// DatabaseInstanceName is used to build it; it is added to disposables so it is
			// released with the service.
			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();
		}
		
		protected override void OnExecuteRow(string tableName, DataRow dataRow) {
			base.OnExecuteRow(tableName, dataRow);
			// Only input rows trigger the lookup; result rows added along the way are ignored.
			if (tableName == "GET_COSTING_SOURCE") {
				GetCostingSource(dataRow);
			}
		}

		protected override void OnAfterExecute(DataSet dataSet) {
			base.OnAfterExecute(dataSet);
		}

		private void GetCostingSource(DataRow dataRow) {
			
			 String entityID = dataRow.ToString("ENTITY_ID");
			 // EntityID is set before APCostingSource is read, so the flag is read after
			 // ApplGlobal has been pointed at this row's entity.
			 applGlobal.EntityID = entityID;
			 
			 String aPCostingSourceString = "P";
    		 if (applGlobal.APCostingSource) 
			 {
				aPCostingSourceString = "I";
			 }

             DataTable dataTable = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["GET_COSTING_SOURCE_RESULT"];
             DataRow resultRow = (DataRow)dataTable.NewRow();
			 
			 resultRow["ENTITY_ID"] = entityID;
			 resultRow["COSTING_SOURCE"] = aPCostingSourceString;
             dataTable.Rows.Add(resultRow);
		}
		}
}
