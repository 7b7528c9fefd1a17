/*
 * Business document over a user column catalog with the tables USER_COLUMN, USER_COLUMN_CATALOG
 * and TABLE, whose load and save go through the base class using the data and serviced component
 * types named here. Row hooks forbid adding rows to USER_COLUMN_CATALOG and TABLE and give each
 * new USER_COLUMN row a default CHARACTER type of length 30. They also lock its name and type
 * columns once the row is neither new nor detached.
 */
using System;
using System.ComponentModel;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace AlviRio
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class UserColumnCatalog : BusinessDocument
	{
		public UserColumnCatalog()
		{}

		public UserColumnCatalog(string databaseInstanceName) : base(databaseInstanceName)
		{}

		public override Type DataObjectType { get {return typeof(UserColumnCatalogDataDocument);} }
		public override Type ServicedComponentType { get {return typeof(UserColumnCatalogServicedComponent);} }

		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual DataRow NewUserColumnRow(string dataspaceName, string tableName, string columnName)
		{
			// The three name columns are set while the row is still detached, before Rows.Add, so
			// the column guard, which skips detached rows, lets them through.
			DataRow userColumnRow = (DataRow) Tables["USER_COLUMN"].NewRow();
			userColumnRow["DATASPACE_NAME"] = dataspaceName;
			userColumnRow["TABLE_NAME"] = tableName;
			userColumnRow["COLUMN_NAME"] = columnName;
			Tables["USER_COLUMN"].Rows.Add(userColumnRow);

			return userColumnRow;
		}

		protected override void OnDataRowAdding(DataRow dataRow, string tableName)
		{
			if(tableName == "USER_COLUMN_CATALOG")
				throw new UserException(this, "UserCatalog_ReadOnly");

			if(tableName == "TABLE")
				throw new UserException(this, "UserCatalog_ReadOnly");
		}

		protected override void OnDataRowAdded(DataRow dataRow, string tableName)
		{
			if(tableName == "USER_COLUMN")
			{
				// Defaults for an added USER_COLUMN row are CHARACTER of length 30 with zero
				// precision and scale; the row is new at this point, so the column guard does not
				// block these writes.
				dataRow["DATA_TYPE"] = "CHARACTER";
				dataRow["MAX_LENGTH"] = 30;
				dataRow["NUMERIC_PREC"] = 0;
				dataRow["NUMERIC_SCALE"] = 0;
			}
		}

		protected override void OnDataRowChanging(DataRow dataRow, string tableName)
		{
		}

		protected override void OnDataRowChanged(DataRow dataRow, string tableName)
		{
		}
		
		protected override void OnDataRowDeleting(DataRow dataRow, string tableName)
		{
		}

		protected override void OnDataRowDeleted(DataRow dataRow, string tableName)
		{
		}
		
		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			// New and detached rows may still take any value. On other USER_COLUMN rows the name
			// and type columns throw UserException, and the remaining columns pass.
			if(tableName == "USER_COLUMN" && !dataRow.IsNew && !dataRow.IsDetached)
			{
				if(columnName == "DATASPACE_NAME" || columnName == "TABLE_NAME" || columnName == "COLUMN_NAME")
					throw new UserException(this, "UserCatalog_NameReadOnly");

				if(columnName == "DATA_TYPE" || columnName == "MAX_LENGTH" || columnName == "NUMERIC_PREC" || columnName == "NUMERIC_SCALE")
					throw new UserException(this, "UserCatalog_TypeReadOnly");

				return;
			}
		}

		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class UserColumnCatalogServicedComponent : ServicedDocument
	{
		public override Type DataObjectType { get {return typeof(UserColumnCatalogDataDocument);} }
	}
}
