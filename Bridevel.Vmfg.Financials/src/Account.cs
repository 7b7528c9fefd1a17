using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.Vmfg.Financials;

namespace Bridevel.Vmfg.Financials
{
  /// <summary>
  /// Business object for general ledger accounts. Reads go straight through the base class; the
  /// save-time rules live in AccountDataDocument, which DataObjectType names.
  /// </summary>
  [Serializable]
  public class Account : BusinessDocument
  {
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the Account class.
    /// </summary>
    public Account()
      : base()
    {
    }

    /// <summary>
    /// Initializes a new instance of the Account class.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance to use for this component.
    //  If it is blank or unspecified, the Virtual MFG / i configuration settings 
    //  for this machine will be used to determine the database instance to use.</param>
    public Account(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    #endregion

    #region Properties - ServicedComponentType, DataObjectType
    /// <summary>
    /// The base class builds the data object from this type, so table declarations and save hooks
    /// come from AccountDataDocument.
    /// </summary>
    public override Type DataObjectType
    {
      get { return typeof(AccountDataDocument); }
    }

    /// <summary>
    /// Type of the COM+ wrapper used when the call goes through EnterpriseServices; it must name
    /// the same data object type as DataObjectType.
    /// </summary>
    public override Type ServicedComponentType
    {
      get { return typeof(AccountServicedComponent); }
    }
    #endregion

    #region Public methods
    /// <summary>
    /// Returns all Account records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all Account records
    /// will be returned.</param>
    /// <param name="sortColumns">The names of the columns by which the returned data will be sorted.
    /// Each column name should be comma-delimited, and pure blanks or null indicate no sorting should occur.</param>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
      // Zero for both startRecord and maxRecords means start at the first record and return every
      // match.
      return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    /// <summary>
    /// Returns all Account records according to the specified search condition.
    /// </summary>
    /// <param name="columnNames">The names of the columns to return back.  Each column name should be 
    /// comma-delimited, and pure blanks, null, or "*" indicate that all supported columns should be returned.</param>
    /// <param name="searchCondition">A valid data store search condition that will be passed to the data store
    /// using standard adapter Fill commands.  Blank values indicate no criteria is applied and all Account records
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
    /// Loads an Account record according to the specified primary key value.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual void Load(string accountID)
    {
      // The key array holds a single ID, matching the single primary key column declared for
      // ACCOUNT.
      InvokeLoad(new object[] { accountID });
    }

    /// <summary>
    /// Loads an Account record according to the specified primary key value.
    /// </summary>
    /// <param name="stream">A stream from which the object can be deserialized.</param>
    /// <param name="accountID">The ID.</param>
    public virtual void Load(Stream stream, string accountID)
    {
      InvokeLoad(stream, new object[] { accountID });
    }

    /// <summary>
    /// Finds an Account record according to the specified primary key value.
    /// Throws an exception if the primary key value does not exist in the database.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual void Find(string accountID)
    {
      // Unlike Load, Find throws when the ID is not in the database.
      InvokeFind(new object[] { accountID });
    }

    /// <summary>
    /// Checks the existence of an Account record in the database according to the specified primary key value.
    /// Returns true if the record exists, otherwise false.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual bool Exists(string accountID)
    {
      return InvokeExists(new object[] { accountID });
    }

    /// <summary>
    /// Saves all inserted, updated, and deleted Account records in the object data to the database.
    /// </summary>
    public virtual void Save()
    {
      // The save is refused in AccountDataDocument.OnBeforeSave when global financials is
      // installed, unless the data set is flagged as synchronizing.
      InvokeSave();
    }

    /// <summary>
    /// Creates a new ACCOUNT record in the object data and returns it to the caller.
    /// Once the properties of the record are set to the desired values,
    /// use the Save() method to commit it in the database.
    /// </summary>
    /// <param name="accountID">The ID.</param>
    public virtual DataRow NewAccountRow(String accountID)
    {
      // The row is added to the table before it is returned, so it is saved as an insert even if
      // the caller sets nothing else on it.
      DataRow dataRow = (DataRow)Tables["ACCOUNT"].NewRow();
      dataRow["ID"] = accountID;
      Tables["ACCOUNT"].Rows.Add(dataRow);
      return dataRow;
    }

    /// <summary>
    /// Creates a new ACCOUNT_SITE record in the object data and returns it to the caller.
    /// Once the properties of the record are set to the desired values,
    /// use the Save() method to commit it in the database.
    /// </summary>
    /// <param name="accountID">The ACCOUNT_ID.</param>
    /// <param name="siteID">The SITE_ID.</param>
    public virtual DataRow NewAccountSiteRow(String accountID, String siteID)
    {
      // ACCOUNT_SITE is declared only when the dataspace version is 7.1.0 or later, so this lookup
      // has no table to find on older dataspaces.
      DataRow dataRow = (DataRow)Tables["ACCOUNT_SITE"].NewRow();
      dataRow["ACCOUNT_ID"] = accountID;
      dataRow["SITE_ID"] = siteID;
      Tables["ACCOUNT_SITE"].Rows.Add(dataRow);
      return dataRow;
    }
    #endregion
  }

  /// <summary>
  /// This class is an EnterpriseServices (aka COM+) wrapper for Account.
  /// </summary>
  public class AccountServicedComponent : ServicedDocument
  {
    #region Properties
    public override Type DataObjectType
    {
      get { return typeof(AccountDataDocument); }
    }
    #endregion
  }

  /// <summary>
  /// This class supports standard data access and data modification operations
  /// for Account business objects.  No user interface aspects (no Windows Forms or Web Forms)
  /// should be included in this class.
  /// </summary>
  public class AccountDataDocument : DataDocument
  {
    #region Private instance data
    /// <summary>
    /// Filled in OnBeforeAll; OnAfterLoad and FinalizeAccount read its DataspaceVersion, so they
    /// rely on OnBeforeAll having run first.
    /// </summary>
    private ApplGlobal applGlobal = null;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the AccountDataDocument class.
    /// </summary>
    public AccountDataDocument()
      : base()
    {
    }
    #endregion

    #region OnBeforeAll, OnAfterLoad, OnBeforeSave, OnSaveRow, OnAfterSave
    /// <summary>
    /// This method is called from the base class after Prototype but before the rest of our Load().
    /// Use this method to unprotect columns, change the prototype, declare load relations, etc.
    /// </summary>
    protected override void OnBeforeAll()
    {
      base.OnBeforeAll();

      // This instance is added to disposables and loaded; the version checks below use it.
      applGlobal = new ApplGlobal(DatabaseInstanceName); disposables.Add(applGlobal);
      applGlobal.Load();

      #region Dataspace-Version-Specific Table Definitions
      // Declare data table(s) with DeclareTable with:
      //   scheme - e.g. "VMFG"
      //   table name - e.g. "ACCOUNT"
      //   primary key column name(s) - e.g. ("CUSTOMER_ID", "ADDRESS_CODE")
      TableDefinition Account = DeclareTable("VMFG", "ACCOUNT", new string[] { "ID" });
      // The key and child tables depend on the dataspace version. From 7.1.0 on, balances, native
      // amounts and budgets are keyed by SITE_ID; before that they are keyed by ENTITY_ID.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
      {
        // 7.1-only declarations
        Account.AddColumn("SITE_ID", typeof(String));
        // The child table keys begin with ACCOUNT_ID, which points back to ACCOUNT.ID.
        Account.AddChildTable("ACCOUNT_BALANCE", new string[] { "ACCOUNT_ID", "SITE_ID", "ACCT_YEAR", "ACCT_PERIOD", "CURRENCY_ID" });
        Account.AddChildTable("ACCOUNT_AT_NATIVE", new string[] { "ACCOUNT_ID", "SITE_ID", "ACCT_YEAR", "ACCT_PERIOD", "CURRENCY_ID" });
        Account.AddChildTable("ACCOUNT_BUDGET", new string[] { "ACCOUNT_ID", "SITE_ID", "ACCT_YEAR", "ACCT_PERIOD", "BUDGET_TYPE", "BUDGET_CODE", "CURRENCY_ID" });
        TableDefinition AccountSiteTable = Account.AddChildTable("ACCOUNT_SITE", new string[] { "ACCOUNT_ID", "SITE_ID" });
        // Every ACCOUNT_SITE row must name an existing SITE; when it does not, the "SiteNotFound"
        // message is raised. ENTITY_ID and SITE_NAME are pulled from SITE onto the row.
        AccountSiteTable.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[] { "ENTITY_ID", "SITE_NAME" }).NotFoundErrorMessageName = "SiteNotFound";
      }
      else
      {
        // 7.0-only declarations
        Account.AddChildTable("ACCOUNT_BALANCE", new string[] { "ACCOUNT_ID", "ENTITY_ID", "ACCT_YEAR", "ACCT_PERIOD", "CURRENCY_ID" });
        // Same layout as the 7.1 branch, with ENTITY_ID in place of SITE_ID.
        Account.AddChildTable("ACCOUNT_AT_NATIVE", new string[] { "ACCOUNT_ID", "ENTITY_ID", "ACCT_YEAR", "ACCT_PERIOD", "CURRENCY_ID" });
        Account.AddChildTable("ACCOUNT_BUDGET", new string[] { "ACCOUNT_ID", "ENTITY_ID", "ACCT_YEAR", "ACCT_PERIOD", "BUDGET_TYPE", "BUDGET_CODE", "CURRENCY_ID" });
      }
      #endregion
    }

    /// <summary>
    /// This method is called from the base class after rows are loaded into the specified data set.
    /// Use this method to modify the loaded data after it comes from the data store but before it is
    /// merged with existing data in the client data set.
    /// </summary>
    /// <param name="dataSet">The data set to which the load operation was invoked.</param>
    /// <param name="keyValues">Primary key values for the load, as passed to Account.Load().</param>
    protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
    {
      // Defaults and allowed values are set on the loaded data set, so rows added afterwards start
      // with these values.
      base.OnAfterLoad(dataSet, keyValues);
      DataColumn col;

      col = (DataColumn)dataSet.Tables["ACCOUNT"].Columns["SUMMARY_ACCOUNT"];
      col.DefaultValue = "N";
      col.RangeList = "N,Y";
      col = (DataColumn)dataSet.Tables["ACCOUNT"].Columns["TYPE"];
      col.DefaultValue = "A";
      // Allowed TYPE codes are A, L, Q, E and R, with A as the default; FinalizeAccount uses the
      // same default.
      col.RangeList = "A,L,Q,E,R";
      col = (DataColumn)dataSet.Tables["ACCOUNT"].Columns["REVALUE"];
      col.DefaultValue = "N";
      col.RangeList = "N,Y";
      col = (DataColumn)dataSet.Tables["ACCOUNT"].Columns["ACTIVE_FLAG"];
      col.DefaultValue = "Y";
      col.RangeList = "N,Y";
      // IS_VIEWABLE is set up only on 7.1.0 and later, because ACCOUNT_SITE does not exist before
      // that.
      if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
      {
        col = (DataColumn)dataSet.Tables["ACCOUNT_SITE"].Columns["IS_VIEWABLE"];
        col.DefaultValue = "N";
        col.RangeList = "N,Y";
      }
    }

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
      base.OnBeforeSave(dataSet);

      // The flag is read with a cast to bool, so a caller that sets SYNCHRONIZING must store a
      // bool; any other type throws an InvalidCastException.
      object synchronizing = dataSet.ExtendedProperties["SYNCHRONIZING"];
      if (synchronizing == null || (!(bool)synchronizing))
      {
        // The global financials check runs only for non-synchronizing saves. A save with no flag
        // set is treated as not synchronizing.
        if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
          throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { typeof(Account).Name });
      }
    }

    /// <summary>
    /// This method is called once per row inside a Save() invocation, before the row is actually
    /// written to the database.  It can be used to alter the data (particularly derived columns)
    /// prior to validation or save operations.
    /// </summary>
    /// <param name="tableName">The data table being saved.</param>
    /// <param name="dataRow">The data row being saved.</param>
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);
      // Unchanged and deleted rows skip the save-time defaults.
      if (!dataRow.IsNewOrModified)
        return;

      if (tableName == "ACCOUNT")
        FinalizeAccount(dataRow);
    }

    /// <summary>
    /// This method is called at the end of the save, but before any data store save accesses have occurred.
    /// Use this method to make final validation or file adjustments before the changes are committed to
    /// the database.
    /// </summary>
    /// <param name="dataSet">The data set to which the save operation was invoked.</param>
    protected override void OnAfterSave(DataSet dataSet)
    {
      // Nothing is added beyond the base behaviour.
      base.OnAfterSave(dataSet);
    }
    #endregion

    #region Helper methods
    /// <summary>
    /// This method is called for each modified ACCOUNT data row during save
    /// processing so that we may apply the necessary save-time business rules.
    /// </summary>
    /// <param name="dataRow">The current data row.</param>
    private void FinalizeAccount(DataRow dataRow)
    {
      // Set default currency and account category, if not already done.
      if (dataRow.IsNull("CURRENCY_ID") && (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") < 0))
        dataRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
      // These fill in values only when they are null, so a value the caller set is kept even if it
      // is outside the range list.
      if (dataRow.IsNull("TYPE"))
        dataRow["TYPE"] = "A";
      if (dataRow.IsNull("SUMMARY_ACCOUNT"))
        dataRow["SUMMARY_ACCOUNT"] = "N";
      if (dataRow.IsNull("REVALUE"))
        dataRow["REVALUE"] = "N";

      // ACTIVE_FLAG is normalized to Y or N: "1" or "Y" becomes "Y", and anything else, including
      // null, "y" or "0", becomes "N".
      if ((dataRow.ToString("ACTIVE_FLAG") == "1") || (dataRow.ToString("ACTIVE_FLAG") == "Y"))
        dataRow["ACTIVE_FLAG"] = "Y";
      else
        dataRow["ACTIVE_FLAG"] = "N";
    }
    #endregion
  }
}
