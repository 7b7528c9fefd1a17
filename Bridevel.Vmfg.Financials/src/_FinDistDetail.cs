using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
  /// <summary>
  /// Stages distribution detail input rows in the _FIN_DIST_DETAIL transaction table; Prepare and
  /// Save run them through the base transaction.
  /// </summary>
  internal class _FinDistDetail : BusinessTransaction
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the _FinDistDetail class.
    /// </summary>
    public _FinDistDetail()
    {
    }

    /// <summary>
    /// Initializes a new instance of the _FinDistDetail class.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance to use for this component.
    ///   If it is blank or unspecified, the Virtual MFG / i configuration settings for this machine will be used to determine the database instance to use.</param>
    public _FinDistDetail(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    #endregion

    #region Properties - ServicedComponentType, DataObjectType
    /// <summary>
    /// Columns and keys come from _FinDistDetailDataTransaction.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(_FinDistDetailDataTransaction); }
    }

    /// <summary>
    /// Type of the COM+ wrapper used to run this transaction.
    /// </summary>
    public override Type ServicedComponentType
    {
      get { return typeof(_FinDistDetailServicedComponent); }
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
    /// SOURCE_ENTRY_NO is the number of rows already in the table, counted before the add. For
    /// example, with three staged rows the new row gets 3, so rows are numbered 0, 1, 2, ... in
    /// order of creation. processType is written to PROCESS_TYPE.
    /// </summary>
    public virtual DataRow NewInputRow(string processType, string sourceID, int sourceLineNo, int sourceDistNo)
    {
      int sourceEntryNo = 0;

      DataRow dataRow = (DataRow)Tables["_FIN_DIST_DETAIL"].NewRow();
      // The count is read before Rows.Add, so it does not include the new row.
      sourceEntryNo += Tables["_FIN_DIST_DETAIL"].Rows.Count;

      Tables["_FIN_DIST_DETAIL"].Rows.Add(dataRow);
      dataRow["SOURCE_ENTRY_NO"] = sourceEntryNo;
      dataRow["PROCESS_TYPE"] = processType;
      dataRow["SOURCE_DIST_NO"] = sourceDistNo;
      dataRow["SOURCE_ID"] = sourceID;
      dataRow["SOURCE_LINE_NO"] = sourceLineNo;

      return dataRow;
    }

    /// <summary>
    /// The caller supplies SOURCE_ENTRY_NO. Reusing a number already staged with the same other key
    /// columns produces a duplicate key. processType is written to PROCESS_TYPE here too.
    /// </summary>
    public virtual DataRow NewInputRow(string processType, string sourceID, int sourceLineNo, int sourceDistNo, int entryNumber)
    {
      DataRow dataRow = (DataRow)Tables["_FIN_DIST_DETAIL"].NewRow();

      Tables["_FIN_DIST_DETAIL"].Rows.Add(dataRow);
      dataRow["SOURCE_ENTRY_NO"] = entryNumber;
      dataRow["PROCESS_TYPE"] = processType;
      dataRow["SOURCE_DIST_NO"] = sourceDistNo;
      dataRow["SOURCE_ID"] = sourceID;
      dataRow["SOURCE_LINE_NO"] = sourceLineNo;

      return dataRow;
    }
    #endregion
  }

  /// <summary>
  /// This class is an EnterpriseServices (aka COM+) wrapper for _FinDistDetail.
  /// This component is stateless and requires transactions.
  /// </summary>
  internal class _FinDistDetailServicedComponent : ServicedTransaction
  {
    #region Properties
    /// <summary>
    /// Must match _FinDistDetail.DataObjectType.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(_FinDistDetailDataTransaction); }
    }
    #endregion

    #region Constructors
    /// <summary>
    /// A parameterless constructor, as COM+ activation requires.
    /// </summary>
    public _FinDistDetailServicedComponent()
    {
    }
    #endregion
  }

  /// <summary>
  /// This class supports standard data access and data modification operations
  /// for _FinDistDetail business objects.  No user interface aspects (no Windows Forms or Web Forms)
  /// should be included in this class.
  /// </summary>
  internal class _FinDistDetailDataTransaction : DataTransaction
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the _FinDistDetailDataTransaction class.
    /// </summary>
    public _FinDistDetailDataTransaction()
      : base()
    {
      // The key is made up of five columns; each must also be added as a column below, with
      // matching names.
      TableDefinition finDistDetailTable = DeclareTransaction("VMFG", "_FIN_DIST_DETAIL", new string[] { "PROCESS_TYPE", "SOURCE_ID", "SOURCE_LINE_NO", "SOURCE_DIST_NO", "SOURCE_ENTRY_NO" });
      finDistDetailTable.AddColumn("PROCESS_TYPE", typeof(String));
      finDistDetailTable.AddColumn("SOURCE_ID", typeof(String));
      finDistDetailTable.AddColumn("SOURCE_LINE_NO", typeof(Int32));
      finDistDetailTable.AddColumn("SOURCE_DIST_NO", typeof(Int32));
      finDistDetailTable.AddColumn("SOURCE_ENTRY_NO", typeof(Int32));
      finDistDetailTable.AddColumn("AMOUNT_TYPE", typeof(String));
      finDistDetailTable.AddColumn("CURRENCY_ID", typeof(String));
      finDistDetailTable.AddColumn("GL_ACCOUNT_ID", typeof(String));
      // AMOUNT is Decimal, so it does not suffer binary floating-point rounding.
      finDistDetailTable.AddColumn("AMOUNT", typeof(Decimal));
      finDistDetailTable.AddColumn("SITE_ID", typeof(String));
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
      // Accepting changes after the save clears the row states, so saving again does not resubmit
      // the same input rows.
      dataSet.AcceptChanges();
    }
    #endregion
  }
}
