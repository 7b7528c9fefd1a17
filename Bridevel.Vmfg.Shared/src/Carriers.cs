/*
 * Maintains rows of VMFG.CARRIER, keyed on ID, through the business document Carrier, whose load,
 * find, exists, browse and save calls go to the base Invoke methods. CarriersDataDocument loads an
 * ApplGlobal in OnBeforeAll to read the dataspace version. From version 6.5.4 on, it adds a
 * SOA_REQD column and keeps a matching "Carriers" entry in SoaCodeList in step with each save.
 * Deleted carriers drop their entry before the save, while changed carriers are flagged before it
 * and written to the code list after it, with NAME as the entry description.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	[System.Serializable]
	public class Carrier : BusinessDocument
	{


		/// <summary>
		/// Class constructor.
		/// </summary>
		public Carrier() : base()
		{
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="databaseInstanceName">Database instance name.</param>
		public Carrier(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(CarriersDataDocument);
			}
		}

		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(CarriersServicedComponent);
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

		public virtual void Load(string id)
        {
			InvokeLoad(new object[] {id} );
		}

		public virtual void Load(System.IO.Stream stream, string id)
        {
			InvokeLoad(stream, new object[] {id} );
		}

		public virtual void LoadByIdentity(string recordIdentity)
        {
			InvokeLoadByIdentity(recordIdentity);
		}

		public virtual void Find(string id)
        {
			InvokeFind(new object[] {id} );
		}


		public virtual bool Exists(string id)
        {
			return InvokeExists(new object[] {id} );
		}


		public virtual void Save()
        {
			InvokeSave();
		}


		/// <summary>
		/// Sets ID before adding the row to CARRIER and returns it for the caller to fill in.
		/// </summary>
		public DataRow NewCarrierRow(string id)
		{
			DataRow row = (DataRow) Tables["CARRIER"].NewRow();

			row["ID"] = id;

			Tables["CARRIER"].Rows.Add(row);

			return row;
		}

		#endregion
	}

	public class CarriersServicedComponent : ServicedDocument
	{
		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(CarriersDataDocument);
			}
		}

		#endregion
	}

	public class CarriersDataDocument : DataDocument
	{
        /// <summary>
        /// Assigned only in OnBeforeAll. The save hooks read its DataspaceVersion, so they depend
        /// on OnBeforeAll having run.
        /// </summary>
        private ApplGlobal applGlobal;

		/// <summary>
		/// Class constructor.
		/// </summary>
		public CarriersDataDocument() : base()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

            applGlobal = new ApplGlobal(this.DatabaseInstanceName);
            // Registered before Load, so it is already in disposables if Load throws.
            disposables.Add(applGlobal);
            applGlobal.Load();

			TableDefinition carrierTable = DeclareTable("VMFG", "CARRIER", "ID" );
            // A result of zero or more means the dataspace is at 6.5.4 or later. The same test
            // gates both save hooks, so below that version SOA_REQD is neither declared nor
            // touched.
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                carrierTable.AddColumn("SOA_REQD", Bridevel.Data.DataType.Bool);
            }
		}

        /// <summary>
        /// Deleted carriers have their Carriers/Dorveren code list entry removed right away, using
        /// the original ID because the deleted row has no current values. Modified carriers are
        /// only flagged, and the code list is synced after the save.
        /// </summary>
        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["CARRIER"].Rows)
                {
                    if (row.IsDeleted)
                    {
                        SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
                        codeList.Load("Carriers", "Dorveren", row.ToOrigString("ID"));
                        if (codeList.Rows.Count != 0)
                            codeList.Row.Delete();

                        // Save runs even when no entry was found and nothing was deleted.
                        codeList.Save();
                    }
                    else if (Helpers.DocumentIsModifed(row))
                    {
                        // OnAfterSave tests this flag. Rows that are neither deleted nor modified
                        // keep whatever SOA_REQD value they already hold.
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
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["CARRIER"].Rows)
                {
                    // Deleted rows are skipped because OnBeforeSave has already removed their
                    // entries.
                    if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
                    {
                        SoaCodeList codeList = new SoaCodeList(this.DatabaseInstanceName);
                        codeList.Load("Carriers", "Dorveren", row.ToString("ID"));
                        // With no entry yet, a new one is created with the carrier ID as key and
                        // CODE_NAME, NAME as CODE_DESC, status OPEN and read-only. An existing
                        // entry only gets CODE_DESC refreshed, so a renamed carrier keeps its
                        // other code list fields.
                        if (codeList.Rows.Count == 0)
                        {
                            Bridevel.Data.DataRow newRow = codeList.NewSoaCodeListRow("Carriers", "Dorveren", row.ToString("ID"));
                            newRow["CODE_NAME"] = row.ToString("ID");
                            newRow["CODE_DESC"] = row.ToString("NAME");
                            newRow["STATUS"] = "OPEN";
                            newRow["READ_ONLY"] = "Y";
                        }
                        else
                        {
                            codeList.Row["CODE_DESC"] = row.ToString("NAME");
                        }

                        codeList.Save();
                    }
                }
            }
        }
	}
}
