using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Summary description for TerritoriesDataDocument.
	/// </summary>
	/// <remarks>
	/// The Territories is the complete set of data stored for a unit and the object that users
	/// work with directly.
	/// The TerritoryDataDocument declares all tables for the Territories DataSet.
	/// The business object (DataDocument) has all methods that return the standard dataset, based on the single-table
	/// parent (in which the PrimaryKey is defined); however, if you want, you can implement additional methods with
	/// strong-typed parameters, such as an enhanced Load method to get Territories with the
	/// specific primary key values as specified by your argument list.
	/// The method should call the Load method and pass it the key values (using the InvokeLoad method allows the
	/// changes you make to be made within the business object context).
	/// </remarks>
	public class TerritoriesDataDocument : DataDocument
	{
		/// <remarks/>
		public TerritoriesDataDocument()
		{
		}

		private ApplGlobal applGlobal;

		/// <summary>
		/// Called after the schema is loaded but before any data is read.
		/// </summary>
		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			applGlobal = new ApplGlobal( DatabaseInstanceName );
			disposables.Add( applGlobal );
			applGlobal.Load();

			TableDefinition territoryTable = DeclareTable( "VMFG", TableNames.TERRITORY, new string[] { "CODE" } );
			// SOA_REQD is declared only for dataspace version 6.5.4 and later, and both save hooks
			// check the same version.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				territoryTable.AddColumn(ColumnNames.SOA_REQD, DataType.CheckBox);
			}
		}

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (DataRow row in dataSet.Tables[TableNames.TERRITORY].Rows)
                {
                    if (row.IsDeleted)
                    {

                        SoaCodeList soaCodeList = new SoaCodeList(DatabaseInstanceName);
                        // The original CODE is used here because a deleted row has no current
                        // values. Save is called even when nothing was found.
                        soaCodeList.Load("Territories", "Dorveren", row.ToOrigString(ColumnNames.CODE));
                        if (soaCodeList.Rows.Count != 0)
                        {
                            soaCodeList.Row.Delete();
                        }
                        soaCodeList.Save();
                    }
                    else if (Helpers.DocumentIsModifed(row))
                    {
                        // The flag set here marks the row for the code list update done after the
                        // save.
                        row[ColumnNames.SOA_REQD] = true;
                    }
                }
            }
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            // we need to add or update code list rows in the SFW_SOACODELIST table
            // with the check box column SOA_REQD is true
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (DataRow row in dataSet.Tables[TableNames.TERRITORY].Rows)
                {
                    if (!row.IsDeleted && row.ToBoolean(ColumnNames.SOA_REQD))
                    {
                        SoaCodeList soaCodeList = new SoaCodeList(DatabaseInstanceName);
                        // A new entry is created as OPEN and read-only, while an existing entry
                        // only has its description refreshed.
                        soaCodeList.Load("Territories", "Dorveren", row.ToString(ColumnNames.CODE));
                        if (soaCodeList.Rows.Count == 0)
                        {
                            // add the new row
                            DataRow newRow = soaCodeList.NewSoaCodeListRow("Territories", "Dorveren", row.ToString(ColumnNames.CODE));
                            newRow[ColumnNames.CODE_NAME] = row.ToString(ColumnNames.CODE);
                            newRow[ColumnNames.CODE_DESC] = row.ToString(ColumnNames.DESCRIPTION);
                            newRow[ColumnNames.STATUS] = "OPEN";
                            newRow[ColumnNames.READ_ONLY] = "Y";
                        }
                        else
                        {
                            // update the row
                            soaCodeList.Row[ColumnNames.CODE_DESC] = row.ToString(ColumnNames.DESCRIPTION);
                        }
                        soaCodeList.Save();
                    }
                }
            }
        }
	}
}
