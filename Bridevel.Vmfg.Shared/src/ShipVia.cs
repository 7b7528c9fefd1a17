/*
 * Gives callers a business object for the VMFG SHIP_VIA table, keyed by the string CODE, and keeps
 * a matching SOA_CODE_LIST entry under list "Carriers" and agency "Dorveren" in step with it. The
 * business object and serviced component only delegate; the work is in ShipViasDataDocument. Its
 * OnBeforeAll loads ApplGlobal, declares the table, and adds the SOA_REQD column only for newer
 * dataspaces. OnBeforeSave deletes the code list entry of each deleted carrier and flags changed
 * rows, and OnAfterSave creates or updates the entry of each flagged row. Each code list change is
 * written by calling Save on a fresh SoaCodeList.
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
  #region ShipVia (business object)

	[Serializable]
	public class ShipVia : BusinessDocument
	{
		//---------------------------------------------------------------------
		public ShipVia()
		{
		}

		//---------------------------------------------------------------------
		public ShipVia(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				return typeof(ShipViasDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ShipViasServicedComponent);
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
		public DataRow NewShipViaRow(string code)
		{
			// Only the CODE key is set. The caller fills DESCRIPTION and any other columns on the
			// returned row.
			DataRow row = (DataRow)this.Tables["SHIP_VIA"].NewRow();
			row["CODE"] = code;
			this.Tables["SHIP_VIA"].Rows.Add(row);

			return row;
		}
	}
  #endregion

  #region ShipViasServicedComponent
  public class ShipViasServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(ShipViasDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public ShipViasServicedComponent()
    {
    }
  }
  #endregion

  #region ShipViasDataDocument
  public class ShipViasDataDocument : DataDocument
  {
		/// <summary>
		/// Set in OnBeforeAll and read for DataspaceVersion in both save hooks, so those hooks need
		/// OnBeforeAll to have run on this instance first.
		/// </summary>
		private ApplGlobal applGlobal;

    //---------------------------------------------------------------------
    public ShipViasDataDocument()
    {
    }

    //---------------------------------------------------------------------
    protected override void OnBeforeAll()
    {
      base.OnBeforeAll();

      // Added to disposables so it is disposed along with this document.
      applGlobal = new ApplGlobal(this.DatabaseInstanceName);
      this.disposables.Add(applGlobal);
      applGlobal.Load();

      // The table is declared here rather than in the constructor because its column set depends
      // on the DataspaceVersion loaded just above.
      TableDefinition table = DeclareTable("VMFG", "SHIP_VIA", "CODE");
      // SOA_REQD is declared only when the comparison with "6.5.4" returns zero or more. Both save
      // hooks repeat the same test, so on lower dataspaces they never touch the column.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
        table.AddColumn("SOA_REQD", DataType.Boolean);
      }
    }

    //---------------------------------------------------------------------
    protected override void OnBeforeSave(DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);

      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
	      // Deleted rows are still in the Rows collection with a deleted state at this point,
	      // which lets the loop remove their code list entries.
	      foreach (DataRow row in dataSet.Tables["SHIP_VIA"].Rows)
	      {
	        if (row.IsDeleted)
	        {
	          SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
	          // A deleted DataRow in ADO.NET exposes no current values, so the old CODE is read
	          // through ToOrigString to find the entry.
	          codeList.Load("Carriers", "Dorveren", row.ToOrigString("CODE"));
	          // Delete is skipped when no entry matches, but Save still runs on the list.
	          if (codeList.Rows.Count != 0)
	          {
	            codeList.Row.Delete();
	          }
	          codeList.Save();
	        }
	        else if (Helpers.DocumentIsModifed(row))
	        {
	          // The flag travels with the row through the write so OnAfterSave can pick out the
	          // rows that need a code list write.
	          row["SOA_REQD"] = true;
	        } 
	      }
      }
    }

		//---------------------------------------------------------------------
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
      {
				// Runs after the carrier rows are written. Deleted rows are skipped because their
				// entries were already removed in OnBeforeSave.
				foreach (DataRow row in dataSet.Tables["SHIP_VIA"].Rows)
				{
					if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
					{
						SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
						codeList.Load("Carriers", "Dorveren", row.ToString("CODE"));
						// With no entry yet, a new one is built with CODE_NAME set to the carrier
						// code, CODE_DESC to its DESCRIPTION, STATUS "OPEN" and READ_ONLY "Y".
						// Otherwise only CODE_DESC is refreshed, so a changed description is
						// copied over and the other fields are kept.
						if (codeList.Rows.Count == 0)
						{
		          DataRow codeRow = codeList.NewSoaCodeListRow("Carriers", "Dorveren", row.ToString("CODE"));
		          codeRow["CODE_NAME"] = row.ToString("CODE");
		          codeRow["CODE_DESC"] = row.ToString("DESCRIPTION");
		          codeRow["STATUS"] = "OPEN";
		          codeRow["READ_ONLY"] = "Y";
						}
						else
						{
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
