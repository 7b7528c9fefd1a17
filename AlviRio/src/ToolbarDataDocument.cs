/*
 * Defines the TOOLBAR table, keyed by user and toolbar ID, plus two display-only friendly-name
 * columns. After loading it fills those columns with the same naming rules Toolbar applies on
 * edits. Before saving it checks required fields on every non-deleted row and then renumbers
 * toolbar IDs in row order.
 */
using System;
using System.ComponentModel;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ToolbarDataDocument : DataDocument
	{
		public ToolbarDataDocument()
		{
			TableDefinition tableDefinition = DeclareTable("BRIDEVEL", "TOOLBAR", new string[] {"USER_ID", "TOOLBAR_ID"});

			tableDefinition.AddColumn("CLASS_FRIENDLY_NAME", typeof(String));
			tableDefinition.AddColumn("TOOLBAR_CLASS_FRIENDLY_NAME", typeof(String));
		}

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);
			
			foreach (DataRow dataRow in dataSet.Tables["TOOLBAR"].Rows)
			{
				string[] splits;

				// The rule matches Toolbar's CLASS_NAME handling: class names with three or fewer
				// parts get no friendly name. Non-PROGRAM items show CLASS_NAME itself.
				if (dataRow.ToString("ITEM_TYPE") == "PROGRAM")
				{
					splits = dataRow.ToString("CLASS_NAME").Split('.');
	
					if (splits.Length > 3)
					{
						string friendlyName = "";

						if (dataRow.ToString("CLASS_NAME").ToUpper() == "BRIDEVEL.WINDOWS.FORMS.FORM")
						{
							friendlyName = "Master Form";
						}
						else if (splits[splits.Length - 3].ToUpper() == "SHARED" && splits[splits.Length - 2].ToUpper() == "FORMS" && splits[splits.Length - 1].ToUpper() == "FORM")
						{
							friendlyName = splits[1].ToUpper() + " - Base Form";
						}
						else 
						{
							friendlyName = splits[1].ToUpper() + " - " + splits[splits.Length - 1];
						}

						dataRow["CLASS_FRIENDLY_NAME"] = friendlyName;
					}
				}
				else
				{
					dataRow["CLASS_FRIENDLY_NAME"] = dataRow["CLASS_NAME"];
				}

				// The toolbar's own class name is always parsed, whatever the item type.
				splits = dataRow.ToString("TOOLBAR_CLASS_NAME").Split('.');

				if (splits.Length > 3)
				{
					string friendlyName = "";

					if (dataRow.ToString("TOOLBAR_CLASS_NAME").ToUpper() == "BRIDEVEL.WINDOWS.FORMS.FORM")
					{
						friendlyName = "Master Form";
					}
					else if (splits[splits.Length - 3].ToUpper() == "SHARED" && splits[splits.Length - 2].ToUpper() == "FORMS" && splits[splits.Length - 1].ToUpper() == "FORM")
					{
						friendlyName = splits[1].ToUpper() + " - Base Form";
					}
					else 
					{
						friendlyName = splits[1].ToUpper() + " - " + splits[splits.Length - 1];
					}

					dataRow["TOOLBAR_CLASS_FRIENDLY_NAME"] = friendlyName;
				}
			}
			
			// Rows are marked unchanged after the friendly names are written, so a freshly loaded
			// document does not show them as edits.
			dataSet.AcceptChanges();
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);

			// The first non-deleted row that fails a check stops the save with that message.
			// Bitmaps are only checked for null, while class names and item type must also be
			// non-empty.
			foreach (DataRow dataRow in dataSet.Tables["TOOLBAR"].Rows)
			{
				if (!dataRow.IsDeleted)
				{
					if (dataRow.IsNull("CLASS_NAME") || dataRow.ToString("CLASS_NAME").Length <= 0)
					{
						throw new UserException(this, "Toolbar_ClassNameRequired");
					}
					if (dataRow.IsNull("ITEM_TYPE") || dataRow.ToString("ITEM_TYPE").Length <= 0)
					{
						throw new UserException(this, "Toolbar_ItemTypeRequired");
					}
					if (dataRow.IsNull("BITMAP_ENABLED"))
					{
						throw new UserException(this, "Toolbar_BitmapEnabledRequired");
					}
					if (dataRow.IsNull("BITMAP_HOVER"))
					{
						throw new UserException(this, "Toolbar_BitmapHoverRequired");
					}
					if (dataRow.IsNull("BITMAP_DISABLED"))
					{
						throw new UserException(this, "Toolbar_BitmapDisabledRequired");
					}
					if (dataRow.IsNull("TOOLBAR_CLASS_NAME") || dataRow.ToString("TOOLBAR_CLASS_NAME").Length <= 0)
					{
						throw new UserException(this, "Toolbar_ToolbarClassNameRequired");
					}
				}
			}


			// This runs only after every row passed validation. Non-deleted rows get TOOLBAR_ID 0,
			// 1, 2 and so on in table order, so rows with IDs 5, 9 and 2 become 0, 1 and 2.
			// Deleted rows keep their IDs.
			int position = 0;
			
			foreach (DataRow dataRow in dataSet.Tables["TOOLBAR"].Rows)
			{
				if (!dataRow.IsDeleted)
				{
					dataRow["TOOLBAR_ID"] = position++;
				}
			}
		}
	}
}
