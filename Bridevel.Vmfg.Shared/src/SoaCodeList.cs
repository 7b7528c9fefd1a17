/*
 * Holds entries of the VMFG SOA_CODE_LIST table, keyed by list ID, agency ID and code; the classes
 * are internal to this assembly. ShipViasDataDocument and StdIndustryCodesDataDocument save
 * through SoaCodeList to mirror their codes. SoaCodeListDataDocument loads ApplGlobal in
 * OnBeforeAll, declares the three-part key and, on newer dataspaces, a BOD_REQD flag column.
 * Before the write it calls Helpers.CreateBod with "CodeDefinition", "Codes" and "Delete" for each
 * deleted row. After the write it sends "Add" or "Replace" for each row flagged in OnBeforeSave,
 * and the same version test guards the column and both hooks.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
  #region SoaCodeList (business object)

	[Serializable]
	internal class SoaCodeList : BusinessDocument
	{
		//---------------------------------------------------------------------
		public SoaCodeList()
		{
		}

		//---------------------------------------------------------------------
		public SoaCodeList(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				return typeof(SoaCodeListDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(SoaCodeListServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		//---------------------------------------------------------------------
		public virtual void Load()
		{
			InvokeLoad();
		}

		//---------------------------------------------------------------------
		public virtual void Load(string listID, string agencyID, string soaCode)
		{
			// Arguments follow the declared key order LIST_ID, AGENCY_ID, CODE.
			// ShipViasDataDocument, for example, passes "Carriers", "Dorveren" and a carrier code.
			InvokeLoad(listID, agencyID, soaCode);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, string listID, string agencyID, string soaCode)
		{
			InvokeLoad(stream, listID, agencyID, soaCode);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(string listID, string agencyID, string soaCode)
		{
			InvokeFind(listID, agencyID, soaCode);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(string listID, string agencyID, string soaCode)
		{
			return InvokeExists(listID, agencyID, soaCode);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewSoaCodeListRow(string listID, string agencyID, string soaCode)
		{
			// Sets the three key columns and adds the row. Callers such as ShipViasDataDocument
			// then set CODE_NAME, CODE_DESC, STATUS and READ_ONLY on the returned row.
			DataRow row = (DataRow)this.Tables["SOA_CODE_LIST"].NewRow();
			row["LIST_ID"] = listID;
			row["AGENCY_ID"] = agencyID;
			row["CODE"] = soaCode;
			this.Tables["SOA_CODE_LIST"].Rows.Add(row);

			return row;
		}
	}
  #endregion

  #region SoaCodeListServicedComponent
  internal class SoaCodeListServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(SoaCodeListDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public SoaCodeListServicedComponent()
    {
    }
  }
  #endregion

  #region SoaCodeListDataDocument
  internal class SoaCodeListDataDocument : DataDocument
  {
		/// <summary>
		/// Set in OnBeforeAll and read for DataspaceVersion in both save hooks, so OnBeforeAll must
		/// have run on this instance before a save.
		/// </summary>
		private ApplGlobal applGlobal;

    //---------------------------------------------------------------------
    public SoaCodeListDataDocument()
    {
    }

    //---------------------------------------------------------------------
    protected override void OnBeforeAll()
    {
      base.OnBeforeAll();

      applGlobal = new ApplGlobal(this.DatabaseInstanceName);
      this.disposables.Add(applGlobal);
      applGlobal.Load();

      // Declared here, not in the constructor, because BOD_REQD is added only when the comparison
      // of the loaded version with "6.5.4" returns zero or more.
      TableDefinition table = DeclareTable("VMFG", "SOA_CODE_LIST", "LIST_ID", "AGENCY_ID", "CODE");
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
        table.AddColumn("BOD_REQD", DataType.Boolean);
      }
    }

    //---------------------------------------------------------------------
    protected override void OnBeforeSave(DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);

      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
	      foreach (DataRow row in dataSet.Tables["SOA_CODE_LIST"].Rows)
	      {
	        if (row.IsDeleted)
	        {
	       		// The delete message is built before the write, while the deleted row's original
	       		// key values can still be read through ToOrigString.
	       		Helpers.CreateBod(databaseInstanceName, "CodeDefinition", "Codes", "Delete",
	              row.ToOrigString("LIST_ID"),
	              row.ToOrigString("AGENCY_ID"),
	              row.ToOrigString("CODE"));
	        }
	        else if (Helpers.DocumentIsModifed(row))
	        {
	          // Marks the row so OnAfterSave sends a message for it once the write has finished.
	          row["BOD_REQD"] = true;
	        } 
	      }
      }
    }

    //---------------------------------------------------------------------
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);
    }

		//---------------------------------------------------------------------
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
				foreach (DataRow row in dataSet.Tables["SOA_CODE_LIST"].Rows)
				{
					// Deleted rows were already handled in OnBeforeSave, so only flagged rows
					// still in the table get a message here.
					if (!row.IsDeleted && row.ToBoolean("BOD_REQD"))
					{
	       		// The action follows row.IsNew: "Add" when it reports true and "Replace"
	       		// otherwise, so an edited existing entry is sent as a replacement.
	       		Helpers.CreateBod(databaseInstanceName, "CodeDefinition", "Codes", row.IsNew?"Add":"Replace",
	              row.ToString("LIST_ID"),
	              row.ToString("AGENCY_ID"),
	              row.ToString("CODE"));
					}
				}
			}
		}
  }
  #endregion
}
