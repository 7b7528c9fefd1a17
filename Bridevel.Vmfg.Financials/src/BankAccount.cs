using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
  /// <summary>
  /// Bank account document keyed by a single ID. Save-time rules are in BankAccountDataDocument.
  /// </summary>
  [Serializable]
  public class BankAccount : BusinessDocument
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the BankAccount class.
    /// </summary>
    public BankAccount()
      : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the BankAccount class.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance to use for this component.
    ///   If it is blank or unspecified, the Virtual MFG / i configuration settings 
    ///   for this machine will be used to determine the database instance to use.</param>
    public BankAccount(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    #endregion

    #region Properties - ServicedComponentType, DataObjectType
    /// <summary>
    /// Table declarations and the save guard come from BankAccountDataDocument.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(BankAccountDataDocument); }
    }

    /// <summary>
    /// Type of the COM+ wrapper; it must name the same data object type as DataObjectType.
    /// </summary>
    public override Type ServicedComponentType
    {
      get { return typeof(BankAccountServicedComponent); }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Returns all Bank Account records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all Bank Account records
    /// will be returned.</param>
    /// <param name="sortColumns">The names of the columns by which the returned data will be sorted.
    /// Each column name should be comma-delimited, and pure blanks or null indicate no sorting should occur.</param>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
      // Zero start and zero limit return every matching record.
      return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    /// <summary>
    /// Returns all Bank Account records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all Bank Account records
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
    /// Loads a Bank_Account record according to the specified primary key value.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual void Load(string accountID)
    {
      // A single-element key, matching the ID primary key of BANK_ACCOUNT.
      InvokeLoad(new object[] { accountID });
    }

    /// <summary>
    /// Loads a Bank Account record according to the specified primary key value.
    /// </summary>
    /// <param name="stream">A stream from which the object can be deserialized.</param>
    /// <param name="accountID">The ID.</param>
    public virtual void Load(Stream stream, string accountID)
    {
      // Loads from a stream instead of the database, using the same key.
      InvokeLoad(stream, new object[] { accountID });
    }

    /// <summary>
    /// Finds a Bank Account record according to the specified primary key value.
    /// Throws an exception if the primary key value does not exist in the database.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual void Find(string accountID)
    {
      // Throws when the ID is missing; use Exists for a check that does not throw.
      InvokeFind(new object[] { accountID });
    }

    /// <summary>
    /// Checks the existence of a Bank Account record in the database according to the specified primary key value.
    /// Returns true if the record exists, otherwise false.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual bool Exists(string accountID)
    {
      // Returns a bool instead of throwing.
      return InvokeExists(new object[] { accountID });
    }

    /// <summary>
    /// Saves all inserted, updated, and deleted Bank Account records in the object data to the database.
    /// </summary>
    public virtual void Save()
    {
      // Refused in OnBeforeSave when global financials is installed, unless the save is
      // synchronizing.
      InvokeSave();
    }

    /// <summary>
    /// Creates a new BANK_ACCOUNT record in the object data and returns it to the caller.
    /// Once the properties of the record are set to the desired values,
    /// use the Save() method to commit it in the database.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual DataRow NewBankAccountRow(String accountID)
    {
      // The row is added with only its ID set; the caller fills in the remaining columns before
      // calling Save.
      DataRow dataRow = (DataRow)Tables["BANK_ACCOUNT"].NewRow();
      dataRow["ID"] = accountID;
      Tables["BANK_ACCOUNT"].Rows.Add(dataRow);
      return dataRow;
    }
    #endregion
  }

  /// <summary>
  /// This class is an EnterpriseServices (aka COM+) wrapper for Bank Account.
  /// </summary>
  public class BankAccountServicedComponent : ServicedDocument
  {
    #region Properties
    /// <summary>
    /// Must name the same data object type as BankAccount.DataObjectType.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(BankAccountDataDocument); }
    }
    #endregion
  }

  /// <summary>
  /// This class supports standard data access and data modification operations
  /// for Bank Account business objects.  No user interface aspects (no Windows Forms or Web Forms)
  /// should be included in this class.
  /// </summary>
  public class BankAccountDataDocument : DataDocument
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the BankAccountDataDocument class.
    /// </summary>
    public BankAccountDataDocument()
      : base()
    {
      // no unprotection necessary
      
      // Declare data table(s) with DeclareTable with:
      //   scheme - e.g. "VMFG"
      //   table name - e.g. "ACCOUNT"
      //   primary key column name(s) - e.g. ("ACCOUNT_ID")
      DeclareTable("VMFG", "BANK_ACCOUNT", new string[] { "ID" });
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
      // The base hook runs first; the guard below then throws before any data store access.
      base.OnBeforeSave(dataSet);

      // The cast below expects a bool if the SYNCHRONIZING property is present.
      object synchronizing = dataSet.ExtendedProperties["SYNCHRONIZING"];
      if (synchronizing == null || (!(bool)synchronizing))
      {
        // Synchronizing saves skip this check, so they go through even when global financials is
        // installed.
        if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
          throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { typeof(BankAccount).Name });
      }
    }
    #endregion
  }
}
