using System;
using System.Data.SqlClient;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Validate project information
	/// </summary>
	[Serializable]
	internal class GetProjectValidationInfo : BusinessService
	{
		public GetProjectValidationInfo()
		{
		}
		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="databaseInstanceName"></param>
		public GetProjectValidationInfo(string databaseInstanceName) : base(databaseInstanceName){}

		/// <summary>
		/// Specifies the type that we use as a data service.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(GetProjectValidationInfoDataService); }
		}
        
		/// <summary>
		/// Specifies the type that we use as a serviced component.
		/// </summary>
		public override Type ServicedComponentType
		{
			get { return typeof(GetProjectValidationInfoServicedComponent); }
		}
		
		/// <summary>
		/// Calls the stored procedure so that users can use the general BusinessObject.BizOp* objects 
		/// to edit the input table. This first transfers data from the outside into the workspace.
		/// This method is used when it is desired that the user be able to edit the inputs. This also
		/// allows the user to edit the output tables, but that is useless.
		/// </summary>
		public virtual void Prepare() { base.InvokePrepare(); } 
		
		/// <summary>
		/// Executes the stored procedure all at once. This method is used when it is desired to load all inputs 
		/// from the outside and no edits are needed via BizOp objects. This is much more efficient.
		/// </summary>
		public virtual void Execute() { base.InvokeExecute(); } 

		public virtual DataRow NewValidateProjAndMapRow(int entryNo, object baseID, object lotID, object splitID, object deptID, object costCatID)
		{
			DataRow dataRow;

			dataRow = (DataRow)Tables["VALIDATION_INFO"].NewRow();
			dataRow["ENTRY_NO"] = entryNo;
			// This helper asks for the project licence flag and the burden-mapping check but not
			// the project status check. PROJECT_ID is left null, so the mapping check can derive
			// it from the work order.
			dataRow["GET_PROJECT_DATABASE_FLAG"] = true;
			dataRow["VALIDATE_BURDEN_MAPPING"] = true;
			dataRow["VALIDATE_STATUS"] = false;
			dataRow["WO_BASE_ID"] = baseID;
			dataRow["WO_LOT_ID"] = lotID;
			dataRow["WO_SPLIT_ID"] = splitID;
			dataRow["DEPT_ID"] = deptID;
			dataRow["COST_CAT_ID"] = costCatID;
			Tables["VALIDATION_INFO"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	/// <summary>
	/// ServicedService components are derived from the DataService class. ICancellable is implemented by a BusinessObject's manage component so that the ICancellable interface on 
	/// the proxy implementation is passed up to the parent which goes up until it finds the first class that implements ICancellable (usually the serviced component).
	/// </summary>
	internal class GetProjectValidationInfoServicedComponent : ServicedService
	{
		/// <summary>
		/// Specifies the type that we use as a data service.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(GetProjectValidationInfoDataService); }
		}

		public GetProjectValidationInfoServicedComponent()
		{
		}
	}

	internal class GetProjectValidationInfoDataService : DataService
	{
		public GetProjectValidationInfoDataService()
		{
			TableDefinition td;
					
			td = DeclareService("SHARED", "VALIDATION_INFO", "ENTRY_NO");
			td.AddColumn("ENTRY_NO", typeof(int));
			td.AddColumn("GET_PROJECT_DATABASE_FLAG", typeof(bool));
			td.AddColumn("VALIDATE_BURDEN_MAPPING", typeof(bool));
			td.AddColumn("VALIDATE_STATUS", typeof(bool));

			td.AddColumn("IS_PROJECT_DATABASE", typeof(bool));
			td.AddColumn("PROJECT_ID", typeof(string));
			td.AddColumn("WO_BASE_ID", typeof(string));
			td.AddColumn("WO_LOT_ID", typeof(string));
			td.AddColumn("WO_SPLIT_ID", typeof(string));
			td.AddColumn("DEPT_ID", typeof(string));
			td.AddColumn("COST_CAT_ID", typeof(string));
			td.AddColumn("WBS_CODE", typeof(string));
			td.AddColumn("WO_SUB_ID", typeof(string));
			td.AddColumn("SEQ_NO", typeof(int));
			
			td.AddColumn("MAPPING_IS_VALID", typeof(bool));
			td.AddColumn("STATUS_VALID", typeof(bool));
		}

		// This method gets called after all the non-processed rows in the given table are processed. 
		// You must call the base class method. You normally put your processing of non-primary 
		// tables here. The data set will NOT be null... only the dataTable and processCount being null.
		protected override void OnExecuteRow(string tableName, DataRow dataRow)
		{
			base.OnExecuteRow(tableName, dataRow);

			if (tableName == "VALIDATION_INFO")
			{
				// The flag starts as true, so with GET_PROJECT_DATABASE_FLAG off, the burden
				// mapping is validated as if this were a project database. The order matters: the
				// licence lookup must run before ValidateGLBurdenMapping reads this flag.
				dataRow["IS_PROJECT_DATABASE"] = true;

				if (dataRow.ToBoolean("GET_PROJECT_DATABASE_FLAG"))
				{
					GetProjectDatabaseFlag(dataRow);
				}
				if (dataRow.ToBoolean("VALIDATE_STATUS"))
				{
					ValidateStatus(dataRow);
				}
				if (dataRow.ToBoolean("VALIDATE_BURDEN_MAPPING"))
				{
					ValidateGLBurdenMapping(dataRow);
				}
			}
		}

		/// <summary>
		/// Get project database flag
		/// </summary>
		/// <param name="dataRow"></param>
		protected void GetProjectDatabaseFlag(DataRow dataRow)
		{
			bool isPrjDB = false;
			Query q = NewQuery();
			try
			{
				q.Prepare("select SETTING_VALUE from VMFG.SETTINGS where NAME = 'VMFG_LICENSE'");
				q.Execute();
				// When no VMFG_LICENSE row exists, the flag is set to false instead of keeping the
				// true default from OnExecuteRow.
				if (q.Read() == true) 
				{
					uint flags = ExtractFlags(q.ToString("SETTING_VALUE"));
					//HARDCODE: from Bridevel.General.global
					int licProject = 0x40, licProject3 = 0x800000;
					// Either licence bit marks a project database. For example, flags 0x00000040
					// or 0x00800000 give true, and 0x00000001 gives false.
					isPrjDB = (((flags & licProject) == licProject) || ((flags & licProject3) == licProject3));
				}
				// Add a column indicating whether this is a project database... the client uses 
				// this to determine whether it needs to display the project_id.
				dataRow["IS_PROJECT_DATABASE"] = isPrjDB;
			}
			finally
			{
				q.Close();
			}
		}
		/// <summary>
		/// Reads two 4-character hex groups, at indexes 5 to 8 and 10 to 13, into one 32-bit value
		/// with the first group in the high half. For example, "0040" and "0000" give 0x00400000.
		/// Any length other than 29, 34 or 39 gives 0. Only digits and uppercase A to F are valid.
		/// </summary>
		internal static uint ExtractFlags(string licenseNumber)
		{
			// Just return zeros if bogus
			uint retVal = 0;
			// Lengths after dashes are taken out...
			if (licenseNumber.Length != 29 && licenseNumber.Length != 34 && licenseNumber.Length != 39)
				return 0;
			for (int i = 5; i < 9; ++i)
			{
				byte hexVal = (byte)(licenseNumber[i] <= '9' ? licenseNumber[i] - '0' : licenseNumber[i] - 'A' + 10);
				retVal = (retVal * 16) + hexVal;
			}
			for (int i = 10; i < 14; ++i)
			{
				byte hexVal = (byte)(licenseNumber[i] <= '9' ? licenseNumber[i] - '0' : licenseNumber[i] - 'A' + 10);
				retVal = (retVal * 16) + hexVal;
			}
			return retVal;
		}

		/// <summary>
		/// Validate status
		/// </summary>
		/// <param name="dataRow"></param>
		protected void ValidateStatus(DataRow dataRow)
		{
			Query q = NewQuery();
			bool isValid = true;
			try
			{
				q.Prepare("select P.PROJECT_STATUS, WO.STATUS " +
					" from VMFG.PROJECT_INFO P, VMFG.WORK_ORDER WO" +
					" where P.ID = WO.BASE_ID and WO.TYPE = \'W\'"+
					" and WO.WBS_PROJECT = \'Y\'"+
					"   and WO.SUB_ID = \'0\'"+
					" and P.ID = ?");
				q.Parameters[0] = dataRow["PROJECT_ID"];
				q.Execute();
				// Valid only when the project's work order exists, the project status is 'R' or
				// 'A', and the work order status is 'R'. A missing row counts as invalid.
				isValid = (q.Read() == true)
					&& (q.ToString("PROJECT_STATUS") == "R" || q.ToString("PROJECT_STATUS") == "A")
					&& (q.ToString("STATUS") == "R");
			}
			finally
			{
				// The result is written before the exception, so the row records STATUS_VALID =
				// false even when the call throws. If the query itself throws, isValid is still
				// true and only the query's exception propagates.
				dataRow["STATUS_VALID"] = isValid;
				q.Close();
				if (!isValid)
				{
					throw new UserException(this, "ProjectStatus_NotReleased", new Object [] { dataRow["PROJECT_ID"] });
				}
			}

		}

		/// <summary>
		/// Validate GLBurden mapping
		/// </summary>
		/// <param name="dataRow"></param>
		protected void ValidateGLBurdenMapping(DataRow dataRow)
		{
			// Outside a project database the mapping is always valid, and DEPT_ID and COST_CAT_ID
			// are not required.
			if (!dataRow.ToBoolean("IS_PROJECT_DATABASE"))
			{
				dataRow["MAPPING_IS_VALID"] = true;
				return;
			}
			if (dataRow.IsNull("DEPT_ID"))
			{
				throw new UserException(this, "GLBurdenMapping_DeptReq", new Object []{});
			}
			if (dataRow.IsNull("COST_CAT_ID"))
			{
				throw new UserException(this, "GLBurdenMapping_CostCatReq", new Object []{});
			}

			bool isMapValid = true;
			Query q = NewQuery();

			try
			{
				//Work around project_id funky
				// ProjectID is *explicitly set by caller (eg. if WO under ProjectsMgr)
				// *Set inside here
				// Have WO-no-BOM -> Not added to Project (only for Non-PJW DBs) so need to get ProjID from 'pseudo' bomhdr
				if (dataRow.IsNull("PROJECT_ID") && !dataRow.IsNull("WO_BASE_ID"))
				{
					q.Prepare("select WBS_PROJECT from VMFG.WORK_ORDER W"
						+ " where W.TYPE = \'W\'"
						+ "   and W.BASE_ID = ?"
						+ "   and W.LOT_ID = ?"
						+ "   and W.SPLIT_ID = ?"
						+ "   and W.SUB_ID = \'0\'");
					q.Parameters[0] = dataRow["WO_BASE_ID"];
					q.Parameters[1] = dataRow["WO_LOT_ID"];
					q.Parameters[2] = dataRow["WO_SPLIT_ID"];
					q.Execute();
					// PROJECT_ID is written back to the row when the work order is a WBS project,
					// so callers can see it afterwards.
					if (q.Read() == true && (q.ToString("WBS_PROJECT") == "Y"))
					{
						dataRow["PROJECT_ID"] = dataRow["WO_BASE_ID"]; //set project to WORK_ORDER.BASE_ID
					}
				}
				if (!dataRow.IsNull("PROJECT_ID"))
				{
					q.Prepare("select CC.ID"
						+ " from VMFG.COST_CATEGORY CC, VMFG.GL_BURDEN_MAP GM, VMFG.PROJECT_INFO PI"
						+ " where CC.ID = ?"
						+ "   and GM.DEPARTMENT_ID = ?"
						+ "   and PI.ID = ?"
						+ "   and PI.PROJECT_TYPE = GM.PROJECT_TYPE"
						+ "   and CC.COST_GROUP_ID = GM.COST_GROUP_ID");
					q.Parameters[0] = dataRow["COST_CAT_ID"];
					q.Parameters[1] = dataRow["DEPT_ID"];
					q.Parameters[2] =  dataRow["PROJECT_ID"];
					q.Execute();
					isMapValid = q.Read();
				}
				else
				{
					// Without a project, the project type comes from the work order's WAREHOUSE_ID
					// matched against PROJECT_INFO.ID. If that yields nothing, the first type
					// flagged USE_FOR_COMMERCIAL is used. If no type is found at all, the mapping
					// stays valid.
					String projType = "";
					if (!dataRow.IsNull("WO_BASE_ID"))
					{
						q.Prepare("select PI.PROJECT_TYPE" 
							+ " from VMFG.PROJECT_INFO PI, VMFG.WORK_ORDER W"
							+ " where W.TYPE = \'W\'"
							+ "   and W.BASE_ID = ?"
							+ "   and W.LOT_ID = ?"
							+ "   and W.SPLIT_ID = ?"
							+ "   and W.SUB_ID = \'0\'"
							+ "   and W.WAREHOUSE_ID = PI.ID");
						q.Parameters[0] = dataRow["WO_BASE_ID"];
						q.Parameters[1] = dataRow["WO_LOT_ID"];
						q.Parameters[2] = dataRow["WO_SPLIT_ID"];
						q.Execute();
						if (q.Read())
						{
							projType = q.ToString("PROJECT_TYPE");
						}
					}
					if (projType == "")
					{
						q.Prepare("select CODE from VMFG.PROJECT_TYPE where USE_FOR_COMMERCIAL = \'Y\'");
						q.Execute();
						if (q.Read())
						{
							projType = q.ToString("CODE");
						}
					}
					if (projType != "")
					{
						q.Prepare("select CC.ID"
							+ " from VMFG.COST_CATEGORY CC, VMFG.GL_BURDEN_MAP GM"
							+ " where CC.ID = ?"
							+ "   and GM.DEPARTMENT_ID = ?"
							+ "   and GM.PROJECT_TYPE = ?"
							+ "   and CC.COST_GROUP_ID = GM.COST_GROUP_ID");
						q.Parameters[0] = dataRow["COST_CAT_ID"];
						q.Parameters[1] = dataRow["DEPT_ID"];
						q.Parameters[2] = projType;
						q.Execute();
						isMapValid = q.Read();
					}	//dr no match
				}
			}
			finally
			{
				// MAPPING_IS_VALID is written before any exception, so the row reflects the
				// outcome even when the call throws GLBurdenMapping_InvalidMap.
				dataRow["MAPPING_IS_VALID"] = isMapValid;
				q.Close();
				if (!isMapValid)
				{
					throw new UserException(this, "GLBurdenMapping_InvalidMap", new Object []{});
				}
			}
		}
	}
}
