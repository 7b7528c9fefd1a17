using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
  /// <summary>
  /// Cash receipt document keyed by customer ID and check ID. Save and every row-creation method
  /// throw when global financials is installed, with no synchronizing exception.
  /// </summary>
  [Serializable]
  public class CashReceipts : BusinessDocument
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the CashReceipts class.
    /// </summary>
    public CashReceipts()
      : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the CashReceipts class.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance to use for this component.
    ///   If it is blank or unspecified, the Virtual MFG / i configuration settings for this machine will be used to determine the database instance to use.</param>
    public CashReceipts(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    #endregion

    #region Properties - ServicedComponentType, DataObjectType
    /// <summary>
    /// Columns and keys come from CashReceiptsDataDocument.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(CashReceiptsDataDocument); }
    }

    /// <summary>
    /// Type of the COM+ wrapper used when the call goes through EnterpriseServices.
    /// </summary>
    public override Type ServicedComponentType
    {
      get { return typeof(CashReceiptsServicedComponent); }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Returns all Cash Receipts records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all Cash Receipts records
    /// will be returned.</param>
    /// <param name="sortColumns">The names of the columns by which the returned data will be sorted.
    /// Each column name should be comma-delimited, and pure blanks or null indicate no sorting should occur.</param>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
      // Zero start and zero limit return every matching record.
      return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    /// <summary>
    /// Returns all Cash Receipts records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all Cash Receipts records
    /// will be returned.</param>
    /// <param name="sortColumns">The names of the columns by which the returned data will be sorted.
    /// Each column name should be comma-delimited, and pure blanks or null indicate no sorting should occur.</param>
    /// <param name="startRecord">The 1-based line within the result set which should be returned first.
    /// If this is zero or less than zero, processing will begin with the first record within the result set.</param>
    /// <param name="maxRecords">The maximum number of records to return.  If this is zero or less than zero, all records
    /// in the result set starting at startRecord will be returned.</param>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
    {
      return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
    }

    /// <summary>
    /// Loads a Cash Receipts record according to the specified primary key value.
    /// </summary>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The check ID.</param>
    public virtual void Load(string customerID, string checkID)
    {
      // Key order is CUSTOMER_ID, then CHECK_ID.
      InvokeLoad(new object[] { customerID, checkID });
    }

    /// <summary>
    /// Loads a Cash Receipts record according to the specified primary key value.
    /// </summary>
    /// <param name="stream">A stream from which the object can be deserialized.</param>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The check ID.</param>
    public virtual void Load(Stream stream, string customerID, string checkID)
    {
      // Loads from a stream instead of the database, using the same two-part key.
      InvokeLoad(stream, new object[] { customerID, checkID });
    }

    /// <summary>
    /// Finds a Cash Receipts record according to the specified primary key value.
    /// Throws an exception if the primary key value does not exist in the database.
    /// </summary>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The check ID.</param>
    public virtual void Find(string customerID, string checkID)
    {
      // Throws when the key pair is missing.
      InvokeFind(new object[] { customerID, checkID });
    }

    /// <summary>
    /// Checks the existence of a Check Receipt record in the database according to the specified primary key value.
    /// Returns true if the record exists, otherwise false.
    /// </summary>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The check ID.</param>
    public virtual bool Exists(string customerID, string checkID)
    {
      // Returns false instead of throwing when the key pair is missing.
      return InvokeExists(new object[] { customerID, checkID });
    }

    /// <summary>
    /// Saves all inserted, updated, and deleted Cash Receipt records in the object data to the database.
    /// </summary>
    public virtual void Save()
    {
      // The check is made here, before the save starts, and the data set's SYNCHRONIZING flag is
      // never consulted, so there is no way past it.
      if (!Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
        InvokeSave();
      else
        throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { this.GetType().Name });
    }

    /// <summary>
    /// Creates a new CASH_RECEIPT record in the object data and returns it to the caller.
    /// Once the properties of the record are set to the desired values,
    /// use the Save() method to commit it in the database.
    /// </summary>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The check ID.</param>
    public virtual DataRow NewCashReceiptRow(String customerID, String checkID)
    {
      // dataRow is returned only on the success path; the other path throws.
      DataRow dataRow = null;
      // Even creating the row is refused while global financials is installed, so no unsaved
      // receipt can be staged.
      if (!Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
      {
        dataRow = (DataRow)Tables["CASH_RECEIPT"].NewRow();
        dataRow["CUSTOMER_ID"] = customerID;
        dataRow["CHECK_ID"] = checkID;
        // Adding the row marks it for insertion on the next Save.
        Tables["CASH_RECEIPT"].Rows.Add(dataRow);
      }
      else
        throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { this.GetType().Name });

      return dataRow;
    }

    /// <summary>
    /// Creates a new CASH_RECEIPT_LINE record in the object data and returns it to the caller.
    /// </summary>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The check ID.</param>
    /// <param name="lineNo">The line number.</param>
    public virtual DataRow NewCashReceiptLineRow(String customerID, String checkID, Int32 lineNo)
    {
      // dataRow is returned only on the success path; the other path throws.
      DataRow dataRow = null;
      // Same refusal as for the header row.
      if (!Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
      {
        dataRow = (DataRow)Tables["CASH_RECEIPT_LINE"].NewRow();
        dataRow["CUSTOMER_ID"] = customerID;
        dataRow["CHECK_ID"] = checkID;
        // The caller chooses LINE_NO, so a duplicate number is not caught here.
        dataRow["LINE_NO"] = lineNo;
        Tables["CASH_RECEIPT_LINE"].Rows.Add(dataRow);
      }
      else
        throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { this.GetType().Name });

      return dataRow;
    }

    /// <summary>
    /// Creates a new CASH_RECEIPT_LINE record in the object data and returns it to the caller.
    /// NOTE: This signature should only be used within BankAdj, and should never expose outside of this class.
    /// </summary>
    /// <param name="customerID">The customer ID.</param>
    /// <param name="checkID">The issuance ID.</param>
    public virtual DataRow NewCashReceiptLineRow(String customerID, String checkID)
    {
      // dataRow is returned only on the success path; the other path throws.
      DataRow dataRow = null;
      if (!Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
      {
        // Defaults to 1 when no lines exist yet.
        int line_no = 1;
        // A CASH_RECEIPT row must already be in the data. Only the count is checked, not whether
        // the row matches customerID and checkID.
        if (Tables["CASH_RECEIPT"].Rows.Count == 0)
          throw new UserException(this, "ParentRecordNotFound", new object[] { customerID + "/" + checkID });

	      // Sorted by LINE_NO descending, so the first row holds the highest number. For example,
	      // lines 1, 2 and 5 give a next line number of 6.
	      System.Data.DataRow[] columns = Tables["CASH_RECEIPT_LINE"].Select("", "LINE_NO DESC");
	      for (int i = 0; i < columns.Length; i++) 
        {
      		line_no = ((DataRow)columns[i]).ToInt32("LINE_NO") + 1;
      		// Only the first, highest entry is needed.
      		break;
      	}
        dataRow = (DataRow)Tables["CASH_RECEIPT_LINE"].NewRow();
        dataRow["CUSTOMER_ID"] = customerID;
        dataRow["CHECK_ID"] = checkID;
        dataRow["LINE_NO"] = line_no;
        Tables["CASH_RECEIPT_LINE"].Rows.Add(dataRow);
      }
      else
        throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { this.GetType().Name });

      return dataRow;
    }
    #endregion

    #region Data column changing
    /// <summary>
    /// This method is called from the base class before a data column is actually changed
    /// (between BeginEdit() and EndEdit() calls) or when it is changed outside of an edit.
    /// If the change is to be cancelled, a DataException should be thrown.
    /// </summary>
    /// <param name="dataRow">A reference to the data row which contains the data column being changed.</param>
    /// <param name="tableName">The name of the data table which contains the data column being changed.</param>
    /// <param name="columnName">The name of the data column being changed.</param>
    /// <param name="proposedValue">The value proposed for the change.</param>
    protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, Object proposedValue)
    {
      // The base check runs first; only changes to CASH_RECEIPT columns go through the protection
      // below.
      base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

      if (tableName == "CASH_RECEIPT")
      {
        OnDataColumnChangingCashReceipt(dataRow, columnName);
      }

    }

    /// <summary>
    /// Throws "ColumnProtected" with a "TABLE.COLUMN" path when the column is on the protected
    /// list. The only name listed is the literal "TO BE DETERMINED".
    /// </summary>
    private void OnDataColumnChangingCashReceipt(DataRow dataRow, string columnName)
    {
      string column = "";
      if (columnName == "TO BE DETERMINED") 
      {
  			column = columnName;
      }
      
      if (column.Length > 0) 
      {
        // Builds the path from the table name and column. For example, CASH_RECEIPT and AMOUNT
        // give "CASH_RECEIPT.AMOUNT".
        string columnPath = column.Insert(0, dataRow.Table.TableName + ".");
        throw new UserException(this, "ColumnProtected", new object[] { columnPath });
      }
    }
    #endregion
  }

  /// <summary>
  /// COM+ wrapper for CashReceipts; it must name the same data object type as
  /// CashReceipts.DataObjectType.
  /// </summary>
  public class CashReceiptsServicedComponent : ServicedDocument
  {
    #region Properties
    public override Type DataObjectType
    {
      get { return typeof(CashReceiptsDataDocument); }
    }
    #endregion
  }
}
