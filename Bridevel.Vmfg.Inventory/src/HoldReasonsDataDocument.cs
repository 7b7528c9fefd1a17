/*
 * Maintains HOLD_REASON rows and, on dataspaces at version 6.5.4 or later, mirrors each reason
 * into an SOA code list keyed by "Hold Reason Codes", "Dorveren" and the reason ID. OnBeforeAll
 * loads applGlobal and declares the table before any save hook reads the dataspace version.
 * OnBeforeSave removes code-list entries for deleted rows and flags modified rows through
 * SOA_REQD. OnSaveRow requires a DESCRIPTION. OnAfterSave creates or updates the code-list entry
 * for each flagged row.
 */
using System;

using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Inventory
{
	public class HoldReasonsDataDocument : DataDocument
	{
		private ApplGlobal applGlobal;

		public HoldReasonsDataDocument()
		: base()
		{
		}

		#region Events
				protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();

			TableDefinition tableDef = DeclareTable("VMFG", "HOLD_REASON", "ID");

			// SOA_REQD exists only from 6.5.4 on, so every hook that touches it repeats this same
			// version check.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				tableDef.AddColumn("SOA_REQD", DataType.Boolean);
			}
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				foreach (DataRow dataRow in dataSet.Tables["HOLD_REASON"].Rows)
				{
					if (dataRow.IsDeleted)
					{
						SoaCodeList list = new SoaCodeList(DatabaseInstanceName);
						// A deleted row's current values are unavailable, so the original ID
						// locates its code-list entry.
						list.Load("Hold Reason Codes", "Dorveren", dataRow.ToOrigString("ID"));

						if (list.Rows.Count > 0)
						{
							list.Row.Delete();
						}

						list.Save();
						continue;
					}

					
					// Setting SOA_REQD marks the row so that OnAfterSave syncs it to the code list
					// once the row itself is saved.
					if (Helpers.DocumentIsModifed(dataRow))
					{
						dataRow["SOA_REQD"] = true;
					}
					
					
				}
			}
		}

		
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow( tableName, dataRow);

			if(tableName == "HOLD_REASON")
			{
				foreach(DataColumn dataColumn in dataRow.Table.Columns)
				{
					string columnName = dataColumn.ColumnName;

					switch (columnName)
					{
						case "DESCRIPTION":
							// Only new or modified rows are checked, so unchanged rows loaded with
							// a null description still save.
							if (dataRow.IsNewOrModified && dataRow.IsNull(dataColumn.ColumnName))
							{
								throw new UserException(this, "DescReqd");
							}
							break;
					}

				}
			}
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
			{
				foreach (DataRow row in dataSet.Tables["HOLD_REASON"].Rows)
				{
					if (!row.IsDeleted && row.ToBoolean("SOA_REQD"))
					{
						SoaCodeList list = new SoaCodeList(DatabaseInstanceName);
						list.Load("Hold Reason Codes", "Dorveren", row.ToString("ID"));

						// A new entry starts OPEN and read-only, while an existing entry only has
						// its description refreshed.
						if (list.Rows.Count == 0)
						{
							DataRow crow = list.NewSoaCodeListRow("Hold Reason Codes", "Dorveren", row.ToString("ID"));
							crow["CODE_NAME"] = row.ToString("ID");
							crow["CODE_DESC"] = row.ToString("DESCRIPTION");
							crow["STATUS"] = "OPEN";
							crow["READ_ONLY"] = "Y";														
						}
						else
						{
							list.Row["CODE_DESC"] = row.ToString("DESCRIPTION");
						}

						list.Save();
					}			
				}
			}
		}

		#endregion
	}
}
