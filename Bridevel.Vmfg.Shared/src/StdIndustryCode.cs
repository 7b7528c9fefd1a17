/*
 * Gives callers a business object for the VMFG SIC table, keyed by the string CODE, and mirrors
 * each code into SOA_CODE_LIST under list "NAICS" and agency "Dorveren". It follows the same path
 * as the ship-via classes, with its own version threshold of "7.0.0". StdIndustryCodesDataDocument
 * loads ApplGlobal and declares SIC in OnBeforeAll, adding SOA_REQD only when the version test
 * passes. Before a save it removes the code list entry of each deleted row and flags changed rows.
 * After the save it creates or updates, through SoaCodeList, the entry of each flagged row.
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
  #region StdIndustryCode (business object)

	[Serializable]
	public class StdIndustryCode : BusinessDocument
	{
		//---------------------------------------------------------------------
		public StdIndustryCode()
		{
		}

		//---------------------------------------------------------------------
		public StdIndustryCode(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				return typeof(StdIndustryCodesDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(StdIndustryCodesServicedComponent);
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
		public virtual void Load(string code)
		{
			InvokeLoad(code);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, string code)
		{
			InvokeLoad(stream, code);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(string code)
		{
			InvokeFind(code);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(string code)
		{
			return InvokeExists(code);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewSICRow(string code)
		{
			// The table is named SIC, not after the class. Only CODE is set before the row is
			// added and returned.
			DataRow row = (DataRow)this.Tables["SIC"].NewRow();
			row["CODE"] = code;
			this.Tables["SIC"].Rows.Add(row);

			return row;
		}
	}
  #endregion

  #region StdIndustryCodesServicedComponent
  public class StdIndustryCodesServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(StdIndustryCodesDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public StdIndustryCodesServicedComponent()
    {
    }
  }
  #endregion

  #region StdIndustryCodesDataDocument
  public class StdIndustryCodesDataDocument : DataDocument
  {
		/// <summary>
		/// Loaded in OnBeforeAll and read for DataspaceVersion by both save hooks, which therefore
		/// rely on OnBeforeAll having run first.
		/// </summary>
		private ApplGlobal applGlobal;

    //---------------------------------------------------------------------
    public StdIndustryCodesDataDocument()
    {
    }

    //---------------------------------------------------------------------
    protected override void OnBeforeAll()
    {
      base.OnBeforeAll();

      applGlobal = new ApplGlobal(this.DatabaseInstanceName);
      this.disposables.Add(applGlobal);
      applGlobal.Load();

      // Declared here because SOA_REQD depends on the version loaded just above.
      TableDefinition table = DeclareTable("VMFG", "SIC", "CODE");
      // The threshold here is "7.0.0", not the "6.5.4" used for SHIP_VIA, so a dataspace that
      // passes the ship-via test may still lack SOA_REQD on SIC. Both hooks repeat this string and
      // must stay in step with it.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.0.0") >= 0)
      {
        table.AddColumn("SOA_REQD", DataType.Boolean);
      }
    }

    //---------------------------------------------------------------------
    protected override void OnBeforeSave(DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);

      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.0.0") >= 0)
      {
	      foreach (DataRow row in dataSet.Tables["SIC"].Rows)
	      {
	        if (row.IsDeleted)
	        {
	          SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
	          // A deleted row has no current values, so its old CODE is read through ToOrigString
	          // to find the NAICS entry.
	          codeList.Load("NAICS", "Dorveren", row.ToOrigString("CODE"));
	          if (codeList.Rows.Count != 0)
	          {
	            codeList.Row.Delete();
	          }
	          codeList.Save();
	        }
	        else if (Helpers.DocumentIsModifed(row))
	        {
	          // The flag rides through the write so OnAfterSave knows which codes to mirror.
	          row["SOA_REQD"] = true;
	        } 
	      }
      }
    }

		//---------------------------------------------------------------------
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.0.0") >= 0)
			{
				foreach (DataRow row in dataSet.Tables["SIC"].Rows)
				{
					// Deleted rows are skipped here because OnBeforeSave already removed their
					// entries.
					if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
					{
						SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
						codeList.Load("NAICS", "Dorveren", row.ToString("CODE"));
						// With no entry yet, one is built from the code and its DESCRIPTION, with
						// STATUS "OPEN" and READ_ONLY "Y".
						if (codeList.Rows.Count == 0)
						{
		          DataRow codeRow = codeList.NewSoaCodeListRow("NAICS", "Dorveren", row.ToString("CODE"));
		          codeRow["CODE_NAME"] = row.ToString("CODE");
		          codeRow["CODE_DESC"] = row.ToString("DESCRIPTION");
		          codeRow["STATUS"] = "OPEN";
		          codeRow["READ_ONLY"] = "Y";
						}
						else
						{
						  // Only the description is copied into an existing entry; CODE_NAME,
						  // STATUS and READ_ONLY keep their values.
						  codeList.Row["CODE_DESC"] = row.ToString("DESCRIPTION");
						}
						codeList.Save();
					}
				}
			}
		}
  }
  #endregion
}
