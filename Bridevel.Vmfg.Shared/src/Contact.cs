/*
 * Maintains VMFG.CONTACT rows, keyed on ID, through the Contact business document, whose load,
 * find, exists and save calls go to the base Invoke methods. ContactDataDocument declares the
 * table in OnBeforeAll and, after each load, sets default values and allowed value lists on
 * several flag and code columns. From dataspace version 6.5.4 on, it adds a BOD_REQD column and
 * calls Helpers.CreateBod for ContactMaster. Deletions are sent before the save using the original
 * ID, changed rows are flagged before the save, and flagged rows are sent after it as Add or
 * Replace.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	[System.Serializable]
	public class Contact : BusinessDocument
	{


		/// <summary>
		/// Class constructor.
		/// </summary>
		public Contact() : base()
		{
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="databaseInstanceName">Database instance name.</param>
		public Contact(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(ContactDataDocument);
			}
		}

		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(ContactServicedComponent);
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



		public virtual void Load(string contactID)
		{
			InvokeLoad(new object[] {contactID} );
		}

		public virtual void Load(System.IO.Stream stream, string contactID)
		{
			InvokeLoad(stream, new object[] {contactID} );
		}



		public virtual void Find(string contactID)
		{
			InvokeFind(new object[] {contactID} );
		}


		public virtual bool Exists(string contactID)
		{
			return InvokeExists(new object[] {contactID} );
		}


		public virtual void Save()
		{
			InvokeSave();
		}


		/// <summary>
		/// Passes the stream through to InvokeSave, as the stream overload of Load does for
		/// loading.
		/// </summary>
		public virtual void Save(System.IO.Stream stream)
		{
			InvokeSave(stream);
		}


		/// <summary>
		/// Sets ID before adding the row to CONTACT and returns it. Because it is virtual, a
		/// subclass can change how new rows start.
		/// </summary>
		public virtual DataRow NewContactRow(string contactID)
		{
			DataRow row = (DataRow) Tables["CONTACT"].NewRow();

			row["ID"] = contactID;

			Tables["CONTACT"].Rows.Add(row);

			return row;
		}

		#endregion
	}

	public class ContactServicedComponent : ServicedDocument
	{
		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(ContactDataDocument);
			}
		}

		#endregion
	}

	public class ContactDataDocument : DataDocument
	{
        public enum Action
        {
            Nothing,
            Insert,
            Update,
            Delete
        }

        /// <summary>
        /// Assigned in OnBeforeAll, and both save hooks read its DataspaceVersion.
        /// </summary>
        private ApplGlobal applGlobal;

		/// <summary>
		/// Class constructor.
		/// </summary>
		public ContactDataDocument() : base()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

            applGlobal = new ApplGlobal(this.DatabaseInstanceName);
            disposables.Add(applGlobal);
            applGlobal.Load();

			TableDefinition contactTable = DeclareTable("VMFG", "CONTACT", "ID" );
            // A comparison result of zero or more means 6.5.4 or later. Only then is BOD_REQD
            // declared and are the save hooks active.
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                contactTable.AddColumn("BOD_REQD", Bridevel.Data.DataType.Bool);
            }
		}

		protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
		{	
			base.OnAfterLoad(dataSet, keyValues);


			// The column settings are applied on every load, to the loaded DataSet's columns. Each
			// column is cast and used without a null check, so the loaded CONTACT table must
			// contain all seven columns.
			Bridevel.Data.DataColumn activeFlagColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["ACTIVE_FLAG"];
			activeFlagColumn.DefaultValue = "Y";
			activeFlagColumn.RangeList = "Y,N";

			// For example, a new row gets GENDER_CODE "N" by default, and its RangeList lists the
			// codes N, M, F and O.
			Bridevel.Data.DataColumn genderCodeColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["GENDER_CODE"];
			genderCodeColumn.DefaultValue = "N";
			genderCodeColumn.RangeList = "N,M,F,O";

			Bridevel.Data.DataColumn maritalStatusColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["MARITAL_STATUS"];
			maritalStatusColumn.DefaultValue = "N";
			maritalStatusColumn.RangeList = "N,S,M,D,W,P,C";

			Bridevel.Data.DataColumn preferredContactMethodColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["PREFERRED_CONTACT_METHOD"];
			preferredContactMethodColumn.DefaultValue = "P";
			preferredContactMethodColumn.RangeList = "P,A,E,F,M";

			Bridevel.Data.DataColumn noCallPhoneColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["NO_CALL_PHONE"];
			noCallPhoneColumn.DefaultValue = "N";
			noCallPhoneColumn.RangeList = "N,Y";

			Bridevel.Data.DataColumn noCallMobileColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["NO_CALL_MOBILE"];
			noCallMobileColumn.DefaultValue = "N";
			noCallMobileColumn.RangeList = "N,Y";

			Bridevel.Data.DataColumn noEmailColumn = (Bridevel.Data.DataColumn)dataSet.Tables["CONTACT"].Columns["NO_EMAIL"];
			noEmailColumn.DefaultValue = "N";
			noEmailColumn.RangeList = "N,Y";

		}

		protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["CONTACT"].Rows)
                {
                    if (row.IsDeleted)
                    {
                        // The delete BOD is sent before the save, using the original ID because
                        // the deleted row has no current values.
                        Helpers.CreateBod(this.databaseInstanceName, "ContactMaster", "Contact", "Delete", row.ToOrigString("ID"));
                    }
                    else if (Helpers.DocumentIsModifed(row))
                    {
                        // OnAfterSave reads this flag; unchanged rows are left as they are.
                        row["BOD_REQD"] = true;
                    }
                }
            }
		}

		protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
				base.OnSaveRow (tableName, dataRow);

			// Base handling runs first, and rows that are neither new nor modified leave without
			// further work.
			if(!dataRow.IsNewOrModified)
				return;

			if(tableName == "CONTACT")
				FinalizeContact(dataRow);

		}

		private void FinalizeContact(Bridevel.Data.DataRow dataRow)
		{
		}

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["CONTACT"].Rows)
                {
                    // Deleted rows are skipped because their BOD went out in OnBeforeSave.
                    if (!row.IsDeleted && row.ToBoolean("BOD_REQD"))
                    {
                        // The verb depends on IsNew at this point: a row that still reads as new
                        // sends Add, and any other flagged row sends Replace.
                        Helpers.CreateBod(this.databaseInstanceName, "ContactMaster", "Contact", row.IsNew ? "Add" : "Replace", row.ToString("ID"));
                    }
                }
            }
        }
	}
}
