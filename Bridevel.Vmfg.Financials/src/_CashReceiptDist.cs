using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
  /// <summary>
  /// Stages cash receipt distribution input rows in _CASH_RECEIPT_DIST; Prepare and Save run them
  /// through the base transaction.
  /// </summary>
  internal class _CashReceiptDist : BusinessTransaction
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the _CashReceiptDist class.
    /// </summary>
    public _CashReceiptDist()
    {
    }

    /// <summary>
    /// Initializes a new instance of the _CashReceiptDist class.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance to use for this component.
    ///   If it is blank or unspecified, the Virtual MFG / i configuration settings for this machine will be used to determine the database instance to use.</param>
    public _CashReceiptDist(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    #endregion

    #region Properties - ServicedComponentType, DataObjectType
    /// <summary>
    /// Columns and keys come from _CashReceiptDistDataTransaction.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(_CashReceiptDistDataTransaction); }
    }

    /// <summary>
    /// Type of the COM+ wrapper used to run this transaction.
    /// </summary>
    public override Type ServicedComponentType
    {
      get { return typeof(_CashReceiptDistServicedComponent); }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Runs the prepare step of the base transaction.
    /// </summary>
    public virtual void Prepare()
    {
      InvokePrepare();
    }

    /// <summary>
    /// Runs the save step of the base transaction.
    /// </summary>
    public virtual void Save()
    {
      InvokeSave();
    }

    /// <summary>
    /// ENTRY_NO is the number of rows already staged, counted before the add. For example, with two
    /// rows already staged the new row gets ENTRY_NO 2. The count covers the whole table, not just
    /// rows for this customer and check.
    /// </summary>
    public virtual DataRow NewInputRow(string customerID, string checkID, int distNo)
    {
      int entryNo = 0;

      DataRow dataRow = (DataRow)Tables["_CASH_RECEIPT_DIST"].NewRow();
      // The count is read before Rows.Add, so numbering starts at 0.
      entryNo += Tables["_CASH_RECEIPT_DIST"].Rows.Count;

      Tables["_CASH_RECEIPT_DIST"].Rows.Add(dataRow);
      dataRow["ENTRY_NO"] = entryNo;
      dataRow["DIST_NO"] = distNo;
      dataRow["CUSTOMER_ID"] = customerID;
      dataRow["CHECK_ID"] = checkID;

      return dataRow;
    }
    #endregion
  }

  /// <summary>
  /// This class is an EnterpriseServices (aka COM+) wrapper for _CashReceiptDist.
  /// This component is stateless and requires transactions.
  /// </summary>
  internal class _CashReceiptDistServicedComponent : ServicedTransaction
  {
    #region Properties
    /// <summary>
    /// Must match _CashReceiptDist.DataObjectType.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(_CashReceiptDistDataTransaction); }
    }
    #endregion

    #region Constructors
    /// <summary>
    /// A parameterless constructor, as COM+ activation requires.
    /// </summary>
    public _CashReceiptDistServicedComponent()
    {
    }
    #endregion
  }

  /// <summary>
  /// This class supports standard data access and data modification operations
  /// for _CashReceiptDist business objects.  No user interface aspects (no Windows Forms or Web Forms)
  /// should be included in this class.
  /// </summary>
  internal class _CashReceiptDistDataTransaction : DataTransaction
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the _CashReceiptDistDataTransaction class.
    /// </summary>
    public _CashReceiptDistDataTransaction()
      : base()
    {
      // The four key columns declared here are also added as columns below.
      TableDefinition cashReceiptDistTable = DeclareTransaction("VMFG", "_CASH_RECEIPT_DIST", new string[] { "CUSTOMER_ID", "CHECK_ID", "DIST_NO", "ENTRY_NO" });
      cashReceiptDistTable.AddColumn("CUSTOMER_ID", typeof(String));
      cashReceiptDistTable.AddColumn("CHECK_ID", typeof(String));
      cashReceiptDistTable.AddColumn("DIST_NO", typeof(Int32));
      cashReceiptDistTable.AddColumn("ENTRY_NO", typeof(Int32));
      cashReceiptDistTable.AddColumn("GL_ACCT_ID", typeof(String));
      cashReceiptDistTable.AddColumn("CURRENCY_ID", typeof(String));
      cashReceiptDistTable.AddColumn("ENTITY_ID", typeof(String));
      cashReceiptDistTable.AddColumn("TYPE", typeof(String));
      // AMOUNT and NATIVE_AMOUNT are both Decimal, to keep monetary values exact.
      cashReceiptDistTable.AddColumn("AMOUNT", typeof(Decimal));
      cashReceiptDistTable.AddColumn("NATIVE_AMOUNT", typeof(Decimal));
    }
    #endregion

    #region OnSaveRow, OnAfterSave
    /// <summary>
    /// This method is called once per row inside a Save() invocation, before the row is actually
    /// written to the database.  It can be used to alter the data (particularly derived columns)
    /// prior to validation or save operations.
    /// </summary>
    /// <param name="tableName">The data table being saved.</param>
    /// <param name="dataRow">The data row being saved.</param>
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      // Nothing is added beyond the base behaviour.
      base.OnSaveRow(tableName, dataRow);
    }

    /// <summary>
    /// This method is called at the end of the save, after any data store save accesses have occurred.
    /// Use this method to adjust local objects as needed after a save.  Also you can make final
    /// validation or file adjustments before the changes are committed to the database.
    /// Note that this method is NOT inside the run-tie save database transaction, hence you cannot
    /// do a ROLLBACK (or abort) in this method.
    /// </summary>
    /// <param name="dataSet">The data set to which the save operation was invoked.</param>
    protected override void OnAfterSave(DataSet dataSet)
    {
      base.OnAfterSave(dataSet);
      // Clears the row states after the save so the same staged rows are not written again.
      dataSet.AcceptChanges();
    }
    #endregion
  }
}
