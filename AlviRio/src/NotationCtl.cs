/*
 * Keeps a settings record for notations in the keyless NOTATION_CTL table, read and written
 * through NotationCtl, its serviced component and its data document. Because the table has no key
 * columns, Load and Find pass empty key arrays. After a load, the data document adds a blank row
 * if none came back, so callers always have a row to read or fill. Find instead requires exactly
 * one stored row. Notation reads COLLECTION_EDITABLE from this record.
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
	public class NotationCtl : BusinessDocument
	{
		#region Constructors

		public NotationCtl()
		{
		}

		public NotationCtl(string databaseInstanceName) : base(databaseInstanceName)
		{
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
				return typeof(NotationCtlDataDocument);
			}
		}
		
		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(NotationCtlServicedComponent);
			}
		}
		
		#endregion
	
		#region Methods

		public virtual void Load()
		{
			InvokeLoad(new object[0]);
		}

		public virtual void Find()
		{
			InvokeFind(new object[0]);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		#endregion
	}
	
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class NotationCtlServicedComponent : ServicedDocument
	{
		/// <value>
		/// Returns the data object type required by the document.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(NotationCtlDataDocument);
			}
		}

        public NotationCtlServicedComponent()
        {
        }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class NotationCtlDataDocument : DataDocument
	{
        public NotationCtlDataDocument()
        {
            // Declared with an empty key array, so the table has no key columns.
            DeclareTable("NOTATIONS", "NOTATION_CTL", new string[0]);
        }

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
			DataRow dataRow;
		
			base.OnAfterLoad(dataSet, keyValues);
			// Tables[0] is NOTATION_CTL, the only declared table. The blank row is added but not
			// accepted, so it stays in the Added state.
			if (dataSet.Tables[0].Rows.Count == 0)
			{
				dataRow = (DataRow)dataSet.Tables[0].NewRow();
				dataSet.Tables[0].Rows.Add(dataRow);
			}
        }

        protected override void OnAfterFind(DataSet dataSet, object[] keyValues)
        {
			base.OnAfterFind(dataSet, keyValues);
			// Both zero rows and more than one row raise NotationCtl_RecordNotFound.
			if (dataSet.Tables[0].Rows.Count != 1) throw new UserException(this, "NotationCtl_RecordNotFound", new object[0]);
        }
    
        /// <summary>
        /// The save hooks only defer to the base class and add no checks of their own.
        /// </summary>
        protected override void OnBeforeSave(DataSet dataSet)
        {
			base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
			base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
			base.OnAfterSave(dataSet);
        }
	}

}
