/*
 * Exposes inter-branch transfers as a business document over IBT and its child tables IBT_LINE,
 * IBT_LINE_TRC_CTL, IBT_BINARY and IBT_LINE_BINARY. Browse, Load, Find, Exists and Save pass
 * straight to the base Invoke methods, with IbtDataDocument named as the data object and
 * IbtServicedComponent as the serviced type. The New...Row helpers fill key columns and add the
 * row to its table, leaving the other columns to the caller. The column-changing handler rejects
 * edits to IBT_LINE quantity columns. It also limits warehouse changes on existing IBT rows to
 * transfers that are unshipped and have no matching demand/supply link.
 */
using System;
using System.IO;

using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.DataLogic;
using System.IO.Compression;

namespace Bridevel.Vmfg.Inventory
{
    [Serializable]
	public class Ibt : BusinessDocument
	{
		#region Constructors

		public Ibt()
		: base()
		{
		}

		public Ibt(string databaseInstanceName)
		: base(databaseInstanceName)
		{
		}

		#endregion

		#region Methods

		/// <summary>
		/// The base document uses this type for data access. IbtServicedComponent reports the same
		/// type, so both paths share one data document.
		/// </summary>
		public override Type DataObjectType
		{
			get
			{
				return typeof(IbtDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(IbtServicedComponent);
			}
		}

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passes 0 for both startRecord and maxRecords. Callers who need paging use the
            // overload below.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns,
                        int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

		/// <summary> Look up one row in IBT </summary>
		public virtual void Load(string ibtID)
		{
			InvokeLoad(ibtID);
		}

		/// <summary> Look up one row in IBT </summary>
		public virtual void Load(Stream stream, string ibtID)
		{
			InvokeLoad(stream, ibtID);
		}

		/// <summary> Try to look up a row in IBT </summary>
		public virtual void Find(string ibtID)
		{
			InvokeFind(ibtID);
		}

		/// <summary> Check if row exists in IBT </summary>
		public virtual bool Exists(string ibtID)
		{
			return InvokeExists(ibtID);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual void Save(Stream stream)
		{
			InvokeSave(stream);
		}

		/// <summary>
		/// The row is added to IBT at once, so it is already part of the document when the caller
		/// sets the remaining columns.
		/// </summary>
		public virtual DataRow NewIbtRow(string ibtID)
		{
            DataRow row = (DataRow)Tables["IBT"].NewRow();
			row["ID"] = ibtID;
            Tables["IBT"].Rows.Add(row);
			return row;
		}

		public virtual DataRow NewIbtRow(string ibtID, string siteID)
		{
            DataRow row = (DataRow)Tables["IBT"].NewRow();
			row["ID"] = ibtID;
			row["SITE_ID"] = siteID;
            Tables["IBT"].Rows.Add(row);
			return row;
		}

        public virtual DataRow NewIbtLineRow(string ibtID, long lineNo)
        {
            DataRow row = (DataRow)Tables["IBT_LINE"].NewRow();
            row["IBT_ID"] = ibtID;
            row["LINE_NO"] = lineNo;
            Tables["IBT_LINE"].Rows.Add(row);
            return row;
        }

        public virtual DataRow NewIbtLineRow(string ibtID)
        {
            int iMaxLineNo = 1;
            if (Tables["IBT"].Rows.Count == 0)
            {
                throw new UserException(this, "ParentRecordNotFound", ibtID);
            }
            // Sorting descending puts the highest LINE_NO first, so the loop reads one row and
            // breaks.
            foreach (DataRow lDataRow in Tables["IBT_LINE"].Select("", "LINE_NO DESC"))
            {
                iMaxLineNo = lDataRow.ToInt32("LINE_NO") + 1;
                break;
            }
            DataRow row = (DataRow)Tables["IBT_LINE"].NewRow();
            row["IBT_ID"] = ibtID;
            row["LINE_NO"] = iMaxLineNo;
            Tables["IBT_LINE"].Rows.Add(row);
            return row;
        }

        


        /// <summary>
        /// Trace-control rows are keyed by IBT_LINE_NO rather than LINE_NO, matching the parent
        /// line's number.
        /// </summary>
        public virtual DataRow NewIbtLineTrcCtlRow(string ibtID, long lineNo)
        {
            DataRow row = (DataRow)Tables["IBT_LINE_TRC_CTL"].NewRow();
            row["IBT_ID"] = ibtID;
            row["IBT_LINE_NO"] = lineNo;
            Tables["IBT_LINE_TRC_CTL"].Rows.Add(row);
            return row;
        }

        public virtual DataRow NewIbtBinaryRow(string ibtID, string binaryType)
        {
            DataRow row = (DataRow)Tables["IBT_BINARY"].NewRow();
            row["IBT_ID"] = ibtID;
            row["TYPE"] = binaryType;
            Tables["IBT_BINARY"].Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Binary rows for a line are keyed by header ID, line number and TYPE, so each line can
        /// hold one row per binary type.
        /// </summary>
        public virtual DataRow NewIbtLineBinaryRow(string ibtID, int ibtLineNo, string binaryType)
        {
            DataRow row = (DataRow)Tables["IBT_LINE_BINARY"].NewRow();
            row["IBT_ID"] = ibtID;
            row["IBT_LINE_NO"] = ibtLineNo;
            row["TYPE"] = binaryType;
            Tables["IBT_LINE_BINARY"].Rows.Add(row);
            return row;
        }
		#endregion

		#region Events

		/// <summary> DataColumnChanging handler to apply business rules </summary>
		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

            // Any proposed change to one of these IBT_LINE quantity columns raises ColumnProtected
            // naming the column. Columns not listed leave editMessage empty and pass.
            if (tableName == "IBT_LINE")
            {
                string editMessage = "";
                switch (columnName)
                {
                    case "SHIPPED_QTY":
                        editMessage = columnName;
                        break;
                    case "USER_SHIPPED_QTY":
                        editMessage = columnName;
                        break;
                    case "RECEIVED_QTY":
                        editMessage = columnName;
                        break;
                    case "USER_RECV_QTY":
                        editMessage = columnName;
                        break;
                    case "RETURNED_QTY":
                        editMessage = columnName;
                        break; 
                    case "USER_RETURNED_QTY":
                        editMessage = columnName;
                        break;
                    case "DEM_ALLOCATED_QTY":
                        editMessage = columnName;
                        break;
                    case "DEM_FULFILLED_QTY":
                        editMessage = columnName;
                        break;
                    case "SUP_ALLOCATED_QTY":
                        editMessage = columnName;
                        break;
                    case "SUP_FULFILLED_QTY":
                        editMessage = columnName;
                        break;
                    case "ORDER_QTY":
                        editMessage = columnName;
                        break;                    
                }
                if (editMessage.Length > 0)
                {
                    throw new UserException(this, "ColumnProtected", editMessage);
                }
            }

            if (tableName == "IBT")
            {
                // Only existing rows are checked, and only when the new value is non-empty. New
                // rows and cleared warehouses skip the link lookup.
                if (columnName == "FROM_WHSE_ID" || columnName == "TO_WHSE_ID")
                {
                    if (!dataRow.IsNew)
                    {
                        if (proposedValue.ToString().Length > 0)
                        {
                            // IsWarehouseChangeValid reads the row's value before the proposed one
                            // is applied, so it checks links for the warehouse being replaced.
                            if (!IsWarehouseChangeValid(columnName, dataRow) )
                            {
                                throw new UserException(this, "IbtWarehouseChangeNotAllowed");
                            }
                        }
                    }

                }
            }


		}

		protected override void OnDataRowChanged(DataRow dataRow, string tableName)
		{
			base.OnDataRowChanged(dataRow, tableName);
		}

		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
			base.OnDataColumnChanged(dataRow, tableName, columnName);
		}

		protected override void OnDataRowDeleting(DataRow dataRow, string tableName)
		{
			base.OnDataRowDeleting(dataRow, tableName);
		}

        /// <summary>
        /// A change is refused outright once DATE_SHIPPED is set. Before shipping, it is refused
        /// only when a DEMAND_SUPPLY_LINK row references this IBT and warehouse.
        /// </summary>
        private bool IsWarehouseChangeValid(string columnName, DataRow dataRow)
        {
            bool isValid = true;
            if (dataRow.IsNull("DATE_SHIPPED"))
            {
                bool isFrom = (columnName == "FROM_WHSE_ID");
                string warehouseID = dataRow.ToString(columnName);
                string iID = dataRow.ToString("ID");
                GeneralQuery query = new GeneralQuery(DatabaseInstanceName);
                // The source warehouse is matched on the demand side (DEMAND_TYPE 'WH',
                // DEMAND_BASE_ID). The destination warehouse is matched on the supply side
                // (SUPPLY_TYPE 'WH', SUPPLY_BASE_ID).
                if (isFrom)
                {
                    query.Prepare("DEMAND_SUPPLY_LINK", "select ID from VMFG.DEMAND_SUPPLY_LINK where DEMAND_TYPE = 'WH' and DEMAND_BASE_ID = ? and WAREHOUSE_ID = ?");
                }
                else
                {
                    query.Prepare("DEMAND_SUPPLY_LINK", "select ID from VMFG.DEMAND_SUPPLY_LINK where SUPPLY_TYPE = 'WH' and SUPPLY_BASE_ID = ? and WAREHOUSE_ID = ?");
                }
                // Parameters are positional and follow the two '?' markers: the IBT ID first, then
                // the warehouse ID.
                query.Parameters[0] = iID;
                query.Parameters[1] = warehouseID;
                query.Execute("DEMAND_SUPPLY_LINK");
                if (query.Tables["DEMAND_SUPPLY_LINK"].Rows.Count > 0)
                {
                    isValid = false;
                }
                query.Dispose();
            }
            else
            {
                isValid = false;
            }
            return isValid;
        }

        #endregion
		
	}

	/// <summary>
	/// Serviced-component counterpart of Ibt that resolves to the same IbtDataDocument.
	/// </summary>
	public class IbtServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
		    get { return typeof(IbtDataDocument); }
		}
	}
}
