/*
 * Maintains VMFG.COMMODITY rows, keyed on CODE, through CommodityCode, a business document whose
 * load, find, exists, browse and save calls go to the base Invoke methods.
 * CommodityCodesDataDocument declares the table in OnBeforeAll after loading an ApplGlobal for the
 * dataspace version. From 6.5.4 on, it adds a SOA_REQD column and mirrors each commodity into
 * SoaCodeList under "Commodity Codes". Before the save, deleted commodities lose their list entry
 * and modified ones are flagged. After the save, flagged commodities are added to the list or have
 * their description updated from DESCRIPTION.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	[System.Serializable]
	public class CommodityCode : BusinessDocument
	{


		/// <summary>
		/// Class constructor.
		/// </summary>
		public CommodityCode() : base()
		{
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="databaseInstanceName">Database instance name.</param>
		public CommodityCode(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(CommodityCodesDataDocument);
			}
		}

		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(CommodityCodesServicedComponent);
			}
		}


		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}


		public virtual void Load()
        {
			InvokeLoad();
		}

		public virtual void Load(string code)
        {
			// The code is passed as a one-element key array matching the single key column CODE.
			InvokeLoad(new object[] {code} );
		}

		public virtual void Load(System.IO.Stream stream, string code)
        {
			InvokeLoad(stream, new object[] {code} );
		}

		public virtual void LoadByIdentity(string recordIdentity)
        {
			InvokeLoadByIdentity(recordIdentity);
		}

		public virtual void Find(string code)
        {
			InvokeFind(new object[] {code} );
		}


		public virtual bool Exists(string code)
        {
			return InvokeExists(new object[] {code} );
		}


		public virtual void Save()
        {
			InvokeSave();
		}


		public DataRow NewCommodityRow(string code)
		{
			DataRow row = (DataRow) Tables["COMMODITY"].NewRow();

			// CODE is filled before the row joins the COMMODITY table.
			row["CODE"] = code;

			Tables["COMMODITY"].Rows.Add(row);

			return row;
		}

		#endregion
	}

	public class CommodityCodesServicedComponent : ServicedDocument
	{
		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(CommodityCodesDataDocument);
			}
		}

		#endregion
	}

	public class CommodityCodesDataDocument : DataDocument
	{
        /// <summary>
        /// Set in OnBeforeAll and read by both save hooks for the version check.
        /// </summary>
        private ApplGlobal applGlobal;

		/// <summary>
		/// Class constructor.
		/// </summary>
		public CommodityCodesDataDocument() : base()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

            applGlobal = new ApplGlobal(this.DatabaseInstanceName);
            // Added to disposables ahead of Load, so it is tracked even if Load fails.
            disposables.Add(applGlobal);
            applGlobal.Load();

			TableDefinition commodityTable = DeclareTable("VMFG", "COMMODITY", "CODE" );
            // A comparison result of zero or more means 6.5.4 or later. An older dataspace gets no
            // SOA_REQD column, and the save hooks skip all code list work.
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                commodityTable.AddColumn("SOA_REQD", Bridevel.Data.DataType.Bool);
            }
		}

        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["COMMODITY"].Rows)
                {
                    if (row.IsDeleted)
                    {
                        SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
                        // A deleted row has only original values, so the code list key comes from
                        // ToOrigString on CODE.
                        codeList.Load("Commodity Codes", "Dorveren", row.ToOrigString("CODE"));
                        if (codeList.Rows.Count != 0)
                            codeList.Row.Delete();

                        // Saved whether or not an entry existed to delete.
                        codeList.Save();
                    }
                    else if (Helpers.DocumentIsModifed(row))
                    {
                        // OnAfterSave acts only on rows with this flag set.
                        row["SOA_REQD"] = true;
                    }
                }
            }
        }

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["COMMODITY"].Rows)
                {
                    // Deleted rows are left out because their entries were removed before the
                    // save.
                    if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
                    {
                        SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
                        codeList.Load("Commodity Codes", "Dorveren", row.ToString("CODE"));
                        // For example, a new commodity with CODE "X1" and DESCRIPTION "Steel" and
                        // no list entry gets one with CODE_NAME "X1", CODE_DESC "Steel", STATUS
                        // OPEN and READ_ONLY Y. If an entry already exists, only CODE_DESC is
                        // rewritten.
                        if (codeList.Rows.Count == 0)
                        {
                            Bridevel.Data.DataRow newRow = codeList.NewSoaCodeListRow("Commodity Codes", "Dorveren", row.ToString("CODE"));
                            newRow["CODE_NAME"] = row.ToString("CODE");
                            newRow["CODE_DESC"] = row.ToString("DESCRIPTION");
                            newRow["STATUS"] = "OPEN";
                            newRow["READ_ONLY"] = "Y";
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
}
