using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
  /// <summary>
  /// Bank deposit document keyed by bank account ID and deposit ID. The class is internal, so it is
  /// reachable only inside this assembly.
  /// </summary>
  [Serializable]
  internal class BankDeposit : BusinessDocument
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the BankDeposit class.
    /// </summary>
    public BankDeposit()
      : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the BankDeposit class.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance to use for this component.
    ///   If it is blank or unspecified, the Virtual MFG / i configuration settings 
    ///   for this machine will be used to determine the database instance to use.</param>
    public BankDeposit(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    #endregion

    #region Properties - ServicedComponentType, DataObjectType
    /// <summary>
    /// Table declarations and the save guard come from BankDepositDataDocument.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(BankDepositDataDocument); }
    }

    /// <summary>
    /// Type of the COM+ wrapper; it must name the same data object type as DataObjectType.
    /// </summary>
    public override Type ServicedComponentType
    {
      get { return typeof(BankDepositServicedComponent); }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Returns all Bank Deposit records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all records
    /// will be returned.</param>
    /// <param name="sortColumns">The names of the columns by which the returned data will be sorted.
    /// Each column name should be comma-delimited, and pure blanks or null indicate no sorting should occur.</param>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
      // Zero start and zero limit return every matching record from the first one.
      return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    /// <summary>
    /// Returns all Bank Deposit records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all records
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
    /// Loads a Bank Deposit record according to the specified primary key value.
    /// </summary>
    /// <param name="bankAccountID">The bank account ID.</param>
    /// <param name="depositID">The deposit ID.</param>
    public virtual void Load(string bankAccountID, string depositID)
    {
      // Key order must match the order declared in the table: BANK_ACCOUNT_ID, then DEPOSIT_ID.
      InvokeLoad(new object[] { bankAccountID, depositID });
    }

    /// <summary>
    /// Finds a Bank Deposit record according to the specified primary key value.
    /// Throws an exception if the primary key value does not exist in the database.
    /// </summary>
    /// <param name="bankAccountID">The bank account ID.</param>
    /// <param name="depositID">The deposit ID.</param>
    public virtual void Find(string bankAccountID, string depositID)
    {
      // Throws when the key pair does not exist, whereas Exists returns false.
      InvokeFind(new object[] { bankAccountID, depositID });
    }

    /// <summary>
    /// Checks the existence of a Bank Deposit record in the database according to the specified primary key value.
    /// Returns true if the record exists, otherwise false.
    /// </summary>
    /// <param name="bankAccountID">The bank account ID.</param>
    /// <param name="depositID">The deposit ID.</param>
    public virtual bool Exists(string bankAccountID, string depositID)
    {
      // Same two-part key, in the same order as Load.
      return InvokeExists(new object[] { bankAccountID, depositID });
    }

    /// <summary>
    /// Saves all inserted, updated, and deleted Bank Deposit records in the object data to the database.
    /// </summary>
    public virtual void Save()
    {
      // Refused in OnBeforeSave when global financials is installed, unless the save is
      // synchronizing.
      InvokeSave();
    }

    /// <summary>
    /// Creates a new BANK_DEPOSIT record in the object data and returns it to the caller.
    /// Once the properties of the record are set to the desired values,
    /// use the Save() method to commit it in the database.
    /// </summary>
    /// <param name="bankAccountID">The bank account ID.</param>
    /// <param name="depositID">The deposit ID.</param>
    public virtual DataRow NewBankDepositRow(String bankAccountID, String depositID)
    {
      // Both key columns are set before the row is added, so the row enters the table with its
      // full key.
      DataRow dataRow = (DataRow)Tables["BANK_DEPOSIT"].NewRow();

      dataRow["BANK_ACCOUNT_ID"] = bankAccountID;
      dataRow["DEPOSIT_ID"] = depositID;

      // Adding the row marks it for insertion on the next Save.
      Tables["BANK_DEPOSIT"].Rows.Add(dataRow);
      return dataRow;
    }
    #endregion
  }

  /// <summary>
  /// This class is an EnterpriseServices (aka COM+) wrapper for Bank Deposit.
  /// </summary>
  internal class BankDepositServicedComponent : ServicedDocument
  {
    #region Properties
    /// <summary>
    /// Must name the same data object type as BankDeposit.DataObjectType.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(BankDepositDataDocument); }
    }
    #endregion
  }

  /// <summary>
  /// This class supports standard data access and data modification operations
  /// for Bank Deposit business objects.  No user interface aspects (no Windows Forms or Web Forms)
  /// should be included in this class.
  /// </summary>
  internal class BankDepositDataDocument : DataDocument
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the BankDepositDataDocument class.
    /// </summary>
    public BankDepositDataDocument()
      : base()
    {
      // Declarations - no unprotection necessary, as the summary and detail
      // tables are all populated based upon bank adjustments and invoices.
      // This is a view-only thing.

      // Declare data table(s) with DeclareTable with:
      //   scheme - e.g. "VMFG"
      //   table name - e.g. "ACCOUNT"
      //   primary key column name(s) - e.g. ("ACCOUNT_ID")
      DeclareTable("VMFG", "BANK_DEPOSIT", new string[] { "BANK_ACCOUNT_ID", "DEPOSIT_ID" });
    }
    #endregion

    #region OnBeforeSave
    /// <summary>
    /// This method is called after the save begins, but before any data store accesses have occurred.
    /// Use this method to validate or augment the specified data set before it is saved to the database.
    /// </summary>
    /// <param name="dataSet">The data set to which the save operation was invoked.</param>
    /// <remarks>
    /// Warning: This method is called when a read-ahead save operation is performed!
    /// Make sure the rows object (all rows or only the deleted rows) is not null before enumerating through its rows.
    /// Otherwise, an exception will be raised.
    /// </remarks>
    protected override void OnBeforeSave(DataSet dataSet)
    {
      // Same guard as the other documents: a missing or false SYNCHRONIZING flag, together with
      // global financials being installed, blocks the save.
      base.OnBeforeSave(dataSet);

      object synchronizing = dataSet.ExtendedProperties["SYNCHRONIZING"];
      if (synchronizing == null || (!(bool)synchronizing))
      {
        // The type name passed in is the one shown in the refusal message.
        if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
          throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { typeof(BankDeposit).Name });
      }
    }
    #endregion
  }
}
