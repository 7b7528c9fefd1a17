/*
 * Manages notes and their links as a business document. Notation creates NOTATION rows and
 * numbered NOTATION_LINK child rows, and its column and row hooks keep dependent fields in step as
 * values change. NotationDataDocument declares the two tables plus two user-name columns, and
 * fills those names from BRIDEVEL.USER after each load. APPEND_ONLY is set from the
 * COLLECTION_EDITABLE setting on a NotationCtl record, which is loaded either in the instance-name
 * constructor or on the first COLLECTIONS change. The hooks feed each other: setting STATUS can
 * stamp COMPLETED_DATE, and setting COMPLETED_DATE can close STATUS.
 */
using System;
using System.ComponentModel;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace AlviRio
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Notation : BusinessDocument
	{
		#region Constructors

		public Notation()
		{
		}

		/// <summary>
		/// Settings are read once here; the parameterless constructor leaves notationCtl to be read
		/// on the first COLLECTIONS change.
		/// </summary>
		public Notation(string databaseInstanceName) : base(databaseInstanceName)
		{
			// The control record always comes from the BRIDEVEL instance, whatever
			// databaseInstanceName is.
			notationCtl = new NotationCtl("BRIDEVEL");
			notationCtl.Load();
		}

		#endregion

		#region Data Object Type & Servicing Component Type

		/// <value>
		/// Returns the data object type for the object.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(NotationDataDocument);
			}
		}
		
		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(NotationServicedComponent);
			}
		}
		
		#endregion
	
		#region Methods

		public virtual void Browse(string columnNames, string searchCondition, string sortColumns)
		{
			InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		/// <summary>
		/// Takes one key value, the note ID; the parameterless Load below passes an empty key array
		/// instead.
		/// </summary>
		public virtual void Load(string notationID)
		{
			InvokeLoad(new object[] { notationID });
		}

		public virtual void Load()
		{
			InvokeLoad(new object[0]);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		#endregion

		#region Data Generation

		/// <summary>
		/// Shared by the constructor and OnDataColumnChanged; once loaded, it is reused for the
		/// life of this object, so later changes to the stored setting are not seen.
		/// </summary>
		private NotationCtl notationCtl;

		public virtual DataRow NewNotationRow()
		{
			DataRow dataRow;
			Guid guid;
			string id;

			dataRow = (DataRow)Tables["NOTATION"].NewRow();

			guid = Guid.NewGuid();
			// The note key is the uppercase, 36-character hyphenated form of a new GUID.
			id = guid.ToString().ToUpper();
			dataRow["ID"] = id;
			// Creator fields come from the framework's current login, and the note is dated today
			// at midnight.
			dataRow["CREATED_BY"] = Bridevel.BusinessLogic.BusinessObject.LoginUserID;
			dataRow["CREATED_BY_USER_NAME"] = Bridevel.BusinessLogic.BusinessObject.LoginUserName;
			dataRow["NOTATION_DATE"] = DateTime.Today;

			Tables["NOTATION"].Rows.Add(dataRow);

			return dataRow;
		}

		/// <summary>
		/// Sets the same defaults as the overload above, but the caller supplies the ID and must
		/// keep it unique.
		/// </summary>
		public virtual DataRow NewNotationRow(string notationID)
		{
			DataRow dataRow;

			dataRow = (DataRow)Tables["NOTATION"].NewRow();

			dataRow["ID"] = notationID;
			dataRow["CREATED_BY"] = Bridevel.BusinessLogic.BusinessObject.LoginUserID;
			dataRow["CREATED_BY_USER_NAME"] = Bridevel.BusinessLogic.BusinessObject.LoginUserName;
			dataRow["NOTATION_DATE"] = DateTime.Today;
			dataRow["NOTATION_DATE"] = DateTime.Today;
			
			Tables["NOTATION"].Rows.Add(dataRow);

			return dataRow;
		}

		public virtual DataRow NewNotationLinkRow(string notationID)
		{
			DataRow notationRow;
			int linkNo;
			
			// Find searches by the NOTATION key, so the note must already be in this document's
			// tables.
			notationRow = (DataRow)Tables["NOTATION"].Rows.Find(new object[] {notationID});

			if (notationRow == null) throw new UserException(this, "Notation_CannotAutoNumberLine", new object[] { notationID });

			// The next number is one above the highest existing LINK_NO: links 1, 2 and 5 give 6,
			// and no links give 1. Gaps are not reused.
			linkNo = 0;
			foreach (DataRow workRow in notationRow.GetChildRows("NOTATION_LINK"))
			{
				linkNo = Math.Max(linkNo, workRow.ToInt32("LINK_NO"));
			}

			return NewNotationLinkRow(notationID, linkNo + 1);
		}

		/// <summary>
		/// Writes the given number without checking it against existing links.
		/// </summary>
		public virtual DataRow NewNotationLinkRow(string notationID, int linkNo)
		{
			DataRow linkRow;
			
			linkRow = (DataRow)Tables["NOTATION_LINK"].NewRow();
			linkRow["NOTATION_ID"] = notationID;
			linkRow["LINK_NO"] = linkNo;
			Tables["NOTATION_LINK"].Rows.Add(linkRow);

			return linkRow;
		}

		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

			// Notation Business Object ...

			if (tableName == "NOTATION")
			{
				if (columnName == "ASSIGNED_TO")
				{
					string userID;
					
					// A DBNull proposal turns into an empty string, so clearing the assignment
					// skips the lookup and leaves ASSIGN_TO_USER_NAME as it is.
					userID = proposedValue.ToString();
					if (userID.Length > 0)
					{
						GeneralQuery query = null;

						try
						{
							// Assign User Name ...
						
							query = new GeneralQuery("BRIDEVEL");
							// Parameters[0] fills the single ? placeholder with the proposed user
							// ID.
							query.Prepare("TEMP", "select  " + 
												"USER_ID, " + 
												"USER_NAME " + 
												"from BRIDEVEL.USER as USERS " +
												"where USER_ID = ?");
							query.Parameters[0] = userID;
							query.Execute();

							// An unknown ID throws from the changing hook, before
							// ASSIGN_TO_USER_NAME is written.
							if (query.Tables["TEMP"].Rows.Count == 0) throw new UserException(this, "Notation_InvalidUserID", new object[0]);

							dataRow["ASSIGN_TO_USER_NAME"] = query.Tables["TEMP"].Rows[0]["USER_NAME"];
						}
						finally
						{
							query.Dispose();
						}
					}
				}
			}
		}

		protected override void OnDataRowDeleting(DataRow dataRow, string tableName)
		{
			base.OnDataRowDeleting(dataRow, tableName);
		
			// Notation Business Object ...

			if (tableName == "NOTATION_LINK")
			{
				DataRow notationRow;

				// The parent is reached through the NOTATION_LINK relation. Its child count still
				// includes the row being deleted, so a count of 1 means this is the note's only
				// link.
				notationRow = (DataRow)dataRow.GetParentRow("NOTATION_LINK");
				if (notationRow.GetChildRows("NOTATION_LINK").Length == 1) throw new UserException(this, "Notation_CannotDeleteOnlyLink", new object[0]);
			}
		}

		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
			base.OnDataColumnChanged(dataRow, tableName, columnName);
		
			// Notation Business Object ...

			if (tableName == "NOTATION")
			{
				if (columnName == "COLLECTIONS")
				{
					bool editable;

					// Covers objects built with the parameterless constructor, which skips the
					// settings load.
					if (notationCtl == null)
					{
						notationCtl = new NotationCtl("BRIDEVEL");
						notationCtl.Load();
					}

 					// APPEND_ONLY is the inverse of the setting: an editable collection gives
 					// false, and a non-editable one gives true.
 					editable = notationCtl.Row.ToBoolean("COLLECTION_EDITABLE");
					dataRow["APPEND_ONLY"] = !editable;
				}
				// Closing a note without a completed date stamps today as the completed date; any
				// other status clears it.
				if (columnName == "STATUS")
				{
					if (dataRow.ToString("STATUS") == "CLOSED")
					{
						if (dataRow.IsNull("COMPLETED_DATE"))
							dataRow["COMPLETED_DATE"] = DateTime.Today;
					}
					else 
						dataRow["COMPLETED_DATE"] = DBNull.Value;
				}
				// Because of the STATUS check, a date just stamped by the CLOSED branch above does
				// not rewrite STATUS. Clearing the date leaves STATUS unchanged.
				if (columnName == "COMPLETED_DATE")
				{
					if (dataRow.IsNull("COMPLETED_DATE") == false && dataRow.ToString("STATUS") != "CLOSED") 
						dataRow["STATUS"] = "CLOSED";				
				}
			}
			if (tableName == "NOTATION_LINK")
			{
				// Type link default blank ...

				if (columnName == "LINK_TYPE")
				{
					// A new link type resets the instance type, LINKED_COLUMNS, all sixteen column
					// slots and their description to null.
					dataRow["LINK_INSTANCE_TYPE"] = DBNull.Value;
					dataRow["LINKED_COLUMNS"] = DBNull.Value;
	
					dataRow["LINK_COLUMN_1"] = DBNull.Value;
					dataRow["LINK_COLUMN_2"] = DBNull.Value;
					dataRow["LINK_COLUMN_3"] = DBNull.Value;
					dataRow["LINK_COLUMN_4"] = DBNull.Value;
					dataRow["LINK_COLUMN_5"] = DBNull.Value;
					dataRow["LINK_COLUMN_6"] = DBNull.Value;
					dataRow["LINK_COLUMN_7"] = DBNull.Value;
					dataRow["LINK_COLUMN_8"] = DBNull.Value;
					dataRow["LINK_COLUMN_9"] = DBNull.Value;
					dataRow["LINK_COLUMN_10"] = DBNull.Value;
					dataRow["LINK_COLUMN_11"] = DBNull.Value;
					dataRow["LINK_COLUMN_12"] = DBNull.Value;
					dataRow["LINK_COLUMN_13"] = DBNull.Value;
					dataRow["LINK_COLUMN_14"] = DBNull.Value;
					dataRow["LINK_COLUMN_15"] = DBNull.Value;
					dataRow["LINK_COLUMN_16"] = DBNull.Value;

					dataRow["LINK_COLUMN_DESC"] = DBNull.Value;
			}

				// Insance Type link default blank ...

				if (columnName == "LINK_INSTANCE_TYPE")
				{
					// Changing only the instance type keeps LINK_TYPE, but clears LINKED_COLUMNS,
					// the sixteen column slots and LINK_COLUMN_DESC.
					dataRow["LINKED_COLUMNS"] = DBNull.Value;
	
					dataRow["LINK_COLUMN_1"] = DBNull.Value;
					dataRow["LINK_COLUMN_2"] = DBNull.Value;
					dataRow["LINK_COLUMN_3"] = DBNull.Value;
					dataRow["LINK_COLUMN_4"] = DBNull.Value;
					dataRow["LINK_COLUMN_5"] = DBNull.Value;
					dataRow["LINK_COLUMN_6"] = DBNull.Value;
					dataRow["LINK_COLUMN_7"] = DBNull.Value;
					dataRow["LINK_COLUMN_8"] = DBNull.Value;
					dataRow["LINK_COLUMN_9"] = DBNull.Value;
					dataRow["LINK_COLUMN_10"] = DBNull.Value;
					dataRow["LINK_COLUMN_11"] = DBNull.Value;
					dataRow["LINK_COLUMN_12"] = DBNull.Value;
					dataRow["LINK_COLUMN_13"] = DBNull.Value;
					dataRow["LINK_COLUMN_14"] = DBNull.Value;
					dataRow["LINK_COLUMN_15"] = DBNull.Value;
					dataRow["LINK_COLUMN_16"] = DBNull.Value;

					dataRow["LINK_COLUMN_DESC"] = DBNull.Value;
				}
			}
		}
		#endregion
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class NotationServicedComponent : ServicedDocument
	{
		/// <value>
		/// Returns the data object type required by the document.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(NotationDataDocument);
			}
		}

        public NotationServicedComponent()
        {
        }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class NotationDataDocument : DataDocument
	{
        public NotationDataDocument()
        {
            TableDefinition notations;

			// Notation Business Objects ...

			// Notation Business Object ...

			notations = DeclareTable("NOTATIONS", "NOTATION", new string[] { "ID" });
			notations.AddColumn("ASSIGN_TO_USER_NAME", typeof(string));
			notations.AddColumn("CREATED_BY_USER_NAME", typeof(string));
			// Links are keyed by note ID plus LINK_NO, which NewNotationLinkRow numbers.
			notations.AddChildTable("NOTATION_LINK", new string[] { "NOTATION_ID", "LINK_NO" })
					.AddColumn("LINKED_COLUMNS", typeof(string));
        }

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
		    Query query;
			
		    base.OnAfterLoad(dataSet, keyValues);
		
			// Select() returns an array snapshot of the rows, so writing to each row inside the
			// loop does not disturb the iteration.
			foreach (DataRow noteRow in dataSet.Tables["NOTATION"].Select())
			{
				// Set User Name ...

				query = NewQuery();
				// Each note runs two lookups, one for the assignee and one for the creator. A user
				// with no match leaves that name column as loaded.
				try
				{
					query.Prepare("select USER_NAME " +
									"from BRIDEVEL.USER as USERS " +
									"where USER_ID = ?");
					query.Parameters[0] = noteRow["ASSIGNED_TO"];
					query.Execute();
			
					if (query.Read())
					{
						noteRow["ASSIGN_TO_USER_NAME"] = query["USER_NAME"];
					}
				}
				finally
				{
					query.Dispose();
				}

				// Set User Name ...

				query = NewQuery();
				try
				{
					query.Prepare("select USER_NAME " +
									"from BRIDEVEL.USER as USERS " +
									"where USER_ID = ?");
					query.Parameters[0] = noteRow["CREATED_BY"];
					query.Execute();
			
					if (query.Read())
					{
						noteRow["CREATED_BY_USER_NAME"] = query["USER_NAME"];
					}
				}
				finally
				{
					query.Dispose();
				}
			}

			// Accepting changes marks the filled-in names as unchanged, so a load alone leaves
			// nothing pending to save.
			dataSet.AcceptChanges();

        }
	}
}
