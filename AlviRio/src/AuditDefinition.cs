/*
 * Backs the audit-definition document: it names the data document type and serviced component type
 * that the base class uses, and passes Load and Save to the base invoke methods. When TRACK
 * changes, it keeps the three per-operation flags in step with it. NewAuditDefinitionRow creates a
 * row in AUDIT_DEFINITION.
 */
using System;
using System.ComponentModel;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Serializable]
	public class AuditDefinition : BusinessDocument
	{
		public AuditDefinition()
		{
		}
		
		public AuditDefinition(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(AuditDefinitionDataDocument);
			}
		}
		
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(AuditDefinitionServicedComponent);
			}
		}

		public virtual void Load(string roleName, string domainName, string userID, string userPassword)
		{
			InvokeLoad(roleName, domainName, userID, userPassword);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
			base.OnDataColumnChanged (dataRow, tableName, columnName);

			// A change to TRACK copies its boolean value into the insert, update and delete flags,
			// so switching TRACK on sets all three. Changing one flag later leaves TRACK and the
			// other two flags as they are.
			if (columnName == "TRACK")
			{
				dataRow["FOR_INSERT"] = dataRow.ToBoolean("TRACK");
				dataRow["FOR_UPDATE"] = dataRow.ToBoolean("TRACK");
				dataRow["FOR_DELETE"] = dataRow.ToBoolean("TRACK");
			}
		}

		/// <summary>
		/// The new row is added to AUDIT_DEFINITION before it is returned, so the caller sets any
		/// further columns on a row that is already in the table.
		/// </summary>
		public virtual DataRow NewAuditDefinitionRow(string tableName, string columnName, string columnType)
		{
			DataRow dataRow = (DataRow)Tables["AUDIT_DEFINITION"].NewRow();

			dataRow["TABLE_NAME"] = tableName;
			dataRow["COLUMN_NAME"] = columnName;
			dataRow["COLUMN_TYPE"] = columnType;
			
			Tables["AUDIT_DEFINITION"].Rows.Add(dataRow);

			return dataRow;
		}

    }

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class AuditDefinitionServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(AuditDefinitionDataDocument);
			}
		}
		
		public AuditDefinitionServicedComponent()
		{
		}
	}
}
