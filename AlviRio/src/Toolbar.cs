/*
 * Backs the per-user toolbar document on ToolbarDataDocument, with Browse, Load and Save passed to
 * the base invoke methods. On column edits it keeps the derived columns consistent: it builds
 * readable names from dotted class names, assigns the next toolbar position, fills the instance
 * type, and clears dependent fields when the item type changes.
 */
using System;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Serializable]
	public class Toolbar : BusinessDocument
	{
		public Toolbar()
		{
		}
		
		public Toolbar(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(ToolbarDataDocument);
			}
		}
		
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ToolbarServicedComponent);
			}
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual void Load(string userID)
		{
			InvokeLoad(userID);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// The TOOLBAR_ID given here does not last. ToolbarDataDocument.OnBeforeSave renumbers
		/// every non-deleted row from 0 before saving.
		/// </summary>
		public virtual DataRow NewToolbarButtonRow(string userID, string toolbarID)
		{
			DataRow dataRow = (DataRow)Tables["TOOLBAR"].NewRow();

			dataRow["USER_ID"] = userID;
			dataRow["TOOLBAR_ID"] = toolbarID;
			
			Tables["TOOLBAR"].Rows.Add(dataRow);

			return dataRow;
		}

		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
			base.OnDataColumnChanged (dataRow, tableName, columnName);

			if (tableName == "TOOLBAR")
			{
				if (columnName == "TOOLBAR_CLASS_NAME" || columnName == "TOOLBAR_LIBRARY_NAME")
				{
					if (columnName == "TOOLBAR_CLASS_NAME")
					{
						// A friendly name is set only for class names with more than three
						// dot-separated parts; shorter names keep the previous value. For example,
						// "A.Vta.Shared.Forms.Form" becomes "VTA - Base Form",
						// "A.Vta.Sales.OrderForm" becomes "VTA - OrderForm", and the four-part
						// Bridevel.Windows.Forms.Form becomes "Master Form".
						string[] splits = dataRow.ToString("TOOLBAR_CLASS_NAME").Split('.');

						if (splits.Length > 3)
						{
							string friendlyName = splits[1].ToUpper() + " - " + splits[splits.Length - 1];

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

						// This finds the row with the highest TOOLBAR_POSITION among rows with the
						// same user, class and library; the edited row also matches this filter.
						// The edited row is placed one after it, so existing positions 1 and 2
						// give 3. With no match the position is 1.
						DataRow lastRow = ((DataTable)dataRow.Table).SelectRow(DataTable.FormatExpression("USER_ID = '{0}' and TOOLBAR_CLASS_NAME = '{1}' and TOOLBAR_LIBRARY_NAME = '{2}'",
							dataRow["USER_ID"], dataRow["TOOLBAR_CLASS_NAME"], dataRow["TOOLBAR_LIBRARY_NAME"]), "TOOLBAR_POSITION desc");
							
						if (lastRow != null)
						{
							int position = lastRow.ToInt32("TOOLBAR_POSITION") + 1;
							dataRow["TOOLBAR_POSITION"] = position;
						}
						else 
						{
							dataRow["TOOLBAR_POSITION"] = 1;
						}
					}
				}
				else if (columnName == "CLASS_NAME")
				{
					// Only PROGRAM items treat CLASS_NAME as a dotted type name. For any other
					// item type the friendly name simply mirrors CLASS_NAME.
					if (dataRow.ToString("ITEM_TYPE") == "PROGRAM")
					{
						string[] splits = dataRow.ToString("CLASS_NAME").Split('.');
	
						if (splits.Length > 3)
						{
							string friendlyName = splits[1].ToUpper() + " - " + splits[splits.Length - 1];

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

						// The second segment decides the instance type, with VXC mapped to
						// BRIDEVEL. For example, "A.Vxc.X" gives BRIDEVEL and "A.Vta.X" gives VTA.
						if (splits.Length > 1)
							dataRow["INSTANCE_TYPE"] = (splits[1].ToUpper() == "VXC" ? "BRIDEVEL" : splits[1].ToUpper());
					}
					else
					{
						dataRow["CLASS_FRIENDLY_NAME"] = dataRow["CLASS_NAME"];
					}
				}
				else if (columnName == "CLASS_FRIENDLY_NAME")
				{
					// For items other than PROGRAM the friendly name is the editable value. It is
					// written back as CLASS_NAME and the library is cleared, mirroring the
					// CLASS_NAME branch above.
					if (dataRow.ToString("ITEM_TYPE") != "PROGRAM")
					{
						dataRow["CLASS_NAME"] = dataRow["CLASS_FRIENDLY_NAME"];
						dataRow["LIBRARY_NAME"] = DBNull.Value;
					}
				}
				else if (columnName == "ITEM_TYPE")
				{
					// Changing the item type clears the class, library, form arguments and
					// tooltip, so values meant for the old type are not kept.
					dataRow["CLASS_FRIENDLY_NAME"] = DBNull.Value;
					dataRow["CLASS_NAME"] = DBNull.Value;
					dataRow["LIBRARY_NAME"] = DBNull.Value;
					dataRow["FORM_ARGS"] = DBNull.Value;
					dataRow["TOOL_TIP_TEXT"] = DBNull.Value;
				}
			}
		}
	} 

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ToolbarServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(ToolbarDataDocument);
			}
		}
		
		public ToolbarServicedComponent()
		{
		}	
	}
}
