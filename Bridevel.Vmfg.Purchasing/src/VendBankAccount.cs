namespace Bridevel.Vmfg.Purchasing
{
  using System;
  using System.Data;
  using System.EnterpriseServices;
  using System.IO;
  using Bridevel.Data;
  using Bridevel.DataLogic;
  using Bridevel.BusinessLogic;

  /// <summary>
  /// Client-facing business document for VEND_BANK_ACCOUNT rows, keyed by ID. Its structure comes
  /// from VendBankAccountDataDocument.
  /// </summary>
  [Serializable]
  public class VendBankAccount : Bridevel.BusinessLogic.BusinessDocument
  {
    public VendBankAccount()
      : base()
    {
    }

    public VendBankAccount(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }

    public override System.Type DataObjectType
    {
      get { return typeof(VendBankAccountDataDocument); }
    }

    public override System.Type ServicedComponentType
    {
      get { return typeof(VendBankAccountServicedComponent); }
    }


    #region Public methods

    /// <summary>
    /// Browse with start and max both set to 0, which is passed straight to InvokeBrowse.
    /// </summary>
    public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition,
    string sortColumns)
    {
      return base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }


    // Return a list of rows from the VendBankAccount table
    // This is primarily used by the biz obj designer
    public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition,
      string sortColumns, int startRecord, int maxRecords)
    {

      return base.InvokeBrowse(columnNames, searchCondition, sortColumns,
        startRecord, maxRecords);
    }


    public virtual void Load(string id)
    {
      base.InvokeLoad(new object[] { id });
    }

    /// <summary>
    /// Loads with an empty key array. What this returns depends on the base InvokeLoad.
    /// </summary>
    public virtual void Load()
    {
      base.InvokeLoad(new object[0]);
    }


    public virtual void Load(System.IO.Stream stream, string id)
    {
      base.InvokeLoad(stream, new object[] { id });
    }

    public virtual void Find(string id)
    {
      base.InvokeFind(new object[] { id });
    }


    public virtual bool Exists(string id)
    {
      return base.InvokeExists(new object[] { id });
    }

    public virtual void Save()
    {
      base.InvokeSave();
    }

    public virtual void Save(System.IO.Stream stream)
    {
      base.InvokeSave(stream);
    }


    /// <summary>
    /// Adds a row with only ID set. The row is saved only when Save is called.
    /// </summary>
    public virtual Bridevel.Data.DataRow NewVendBankAccountRow(string id)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VEND_BANK_ACCOUNT"].NewRow();

      row["ID"] = id;

      base.Tables["VEND_BANK_ACCOUNT"].Rows.Add(row);
      return row;
    }

    #endregion

  }


  // A short-lived dumb object wrapper around the BusinessDocument that is
  // used to communicate with clients (e.g., just passed from client-to-client
  // indirectly).  A developer shouldn't need to access this class directly; instead
  // the BusinessDocument serves as the external handle, (access to) to the
  // business process.  The serviceComponentType for the VendBankAccountServicedComponent
  // (this class) is unique in that the it inherits its structure (e.g., tables,
  // columns, etc.) from the DataDocument (the non-serviced component) corresponding
  // to this BusinessDocument.  If the business document contains an explicit
  // serviceComponentType, this class is redundant.
  public class VendBankAccountServicedComponent : Bridevel.DataLogic.ServicedDocument
  {
    public override System.Type DataObjectType
    {
      get { return typeof(VendBankAccountDataDocument); }
    }

    // Constructs a new transient serviced (aka CBO) component whose
    // structure is referenced by its associated BusinessDocument.
    public VendBankAccountServicedComponent() : base()
    {
    }
  }


  // The 'VMFG_VEND_BANK_ACCOUNT' corresponds to this data document.
  // Custom logic should be added to either the BusinessDob (dataOnly = false) or
  // the serviced component (dataOnly = true).
  public class VendBankAccountDataDocument : Bridevel.DataLogic.DataDocument
  {
    public VendBankAccountDataDocument() : base()
    {
      // Declares the single VEND_BANK_ACCOUNT table with ID as its key.
      base.DeclareTable("VMFG", "VEND_BANK_ACCOUNT", new string[] { "ID" });
    }

    protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
    {
      base.OnAfterLoad(dataSet, keyValues);
    }

    protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);
    }

    protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);
    }

    protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
    {
      base.OnAfterSave(dataSet);
    }
  }

}
