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
  /// Client-facing business document for vendors and their child tables, including addresses,
  /// contacts, quotes, parts, services and binary data. Its structure comes from
  /// VendorDataDocument.
  /// </summary>
  [Serializable]

  public class Vendor : Bridevel.BusinessLogic.BusinessDocument
  {
    public Vendor()
      : base()
    {
    }

    public Vendor(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }

    public override System.Type DataObjectType
    {
      get { return typeof(VendorDataDocument); }
    }

    public override System.Type ServicedComponentType
    {
      get { return typeof(VendorServicedComponent); }
    }


    #region Public methods

    /// <summary>
    /// Retrieves vendor records.
    /// </summary>
    /// <param name="columnNames">Comma-separated list of columns to be returned 
    /// to the client for each vendor, e.g. 'ID,NAME,SCURRENCY_CODE' . 
    /// Use null or the empty string if of by-reference return values are required.</param>
    /// <param name="searchCondition">Partial expression to be placed after
    /// the 'where' token, e.g. 'BLANKET_FLAG = 0'. Use null or the empty string
    /// if no searching is required.</param>
    /// <param name="sortColumns">Sort columns, e.g., 'ID,NAME desc'. Use null or
    /// the empty string if no sorting is required.</param>
    /// <returns>Dataset containing rows from each vendor record requested,
    /// or an empty dataset if no records matched.</returns>
    public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition,
    string sortColumns)
    {
      return base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }

    /// <summary>
    /// Retrieves vendor records.
    /// </summary>
    /// <param name="columnNames">Comma-separated list of columns to be returned 
    /// to the client for each vendor, e.g. 'ID,NAME,SCURRENCY_CODE' . 
    /// Use null or the empty string if of by-reference return values are required.</param>
    /// <param name="searchCondition">Partial expression to be placed after
    /// the 'where' token, e.g. 'BLANKET_FLAG = 0'. Use null or the empty string
    /// if no searching is required.</param>
    /// <param name="sortColumns">Sort columns, e.g., 'ID,NAME desc'. Use null or
    /// the empty string if no sorting is required.</param>
    /// <param name="startRecord">Starting record number.</param>
    /// <param name="maxRecords">Maximum number of records to return.</param>
    /// <returns>Dataset containing rows from each vendor record requested,
    /// or an empty dataset if no records matched.</returns>
    // Return a list of rows from the Vendors table
    // This is primarily used by the biz obj designer
    public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition,
      string sortColumns, int startRecord, int maxRecords)
    {

      return base.InvokeBrowse(columnNames, searchCondition, sortColumns,
        startRecord, maxRecords);
    }


    /// <summary>
    /// Load a vendor dataset.
    /// </summary>
    public virtual void Load(string vendorID)
    {
      base.InvokeLoad(new object[] { vendorID });
    }

    /// <summary>
    /// Load a vendor dataset.
    /// </summary>
    public virtual void Load(System.IO.Stream stream, string vendorID)
    {
      base.InvokeLoad(stream, new object[] { vendorID });
    }

    /// <summary>
    /// Finds a vendor dataset. Does not throw an exception if the vendorID is invalid.
    /// </summary>
    public virtual void Find(string vendorID)
    {
      base.InvokeFind(new object[] { vendorID });
    }

    /// <summary>
    /// Determines if a vendor dataset exist. Does not throw an exception if the vendorID is invalid.
    /// </summary>
    public virtual bool Exists(string vendorID)
    {
      return base.InvokeExists(new object[] { vendorID });
    }

    /// <summary>
    /// Save a vendor dataset.
    /// </summary>
    public virtual void Save()
    {
      base.InvokeSave();
    }

    /// <summary>
    /// Save a vendor dataset.
    /// </summary>
    public virtual void Save(System.IO.Stream stream)
    {
      base.InvokeSave(stream);
    }


    /// <summary>
    /// Convenience method for creating a new row in the 'Vendor' table of  'Vendor' typed set.
    /// </summary>
    public virtual Bridevel.Data.DataRow NewVendorRow(string vendorID)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR"].NewRow();

      row["ID"] = vendorID;

      // The row is created from table "VENDOR" but added through the name "Vendor". This works
      // only if the table lookup ignores case.
      base.Tables["Vendor"].Rows.Add(row);
      return row;
    }

    public virtual Bridevel.Data.DataRow NewVendorRow(string vendorID, string entityID, string currencyID)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR"].NewRow();

      row["ID"] = vendorID;
      row["ENTITY_ID"] = entityID;
      row["CURRENCY_ID"] = currencyID;

      base.Tables["Vendor"].Rows.Add(row);
      return row;
    }

    /// <summary>
    /// Each of these New*Row helpers only sets the key columns and adds the row to the dataset.
    /// Nothing is written to the database until Save is called, and duplicate keys are not checked
    /// here.
    /// </summary>
    public virtual Bridevel.Data.DataRow NewVendorBinaryRow(string vendorID, string binaryType)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_BINARY"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["TYPE"] = binaryType;

      base.Tables["VENDOR_BINARY"].Rows.Add(row);
      return row;
    }

    public virtual Bridevel.Data.DataRow NewVendorAddressRow(string vendorID, int addrNo)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_ADDRESS"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["ADDR_NO"] = addrNo;

      base.Tables["VENDOR_ADDRESS"].Rows.Add(row);
      return row;
    }

    public virtual Bridevel.Data.DataRow NewVendorRemitAddrRow(string vendorID, int addrNo)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_REMIT_ADDR"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["ADDR_NO"] = addrNo;

      base.Tables["VENDOR_REMIT_ADDR"].Rows.Add(row);
      return row;
    }

    /// <summary>
    /// The vendor row must already be loaded in this dataset, or VendorNotFound is thrown. The
    /// contact number is one more than the highest existing CONTACT_NO, so with contacts 1 and 4 it
    /// is 5, and with no contacts it is 1.
    /// </summary>
    public virtual Bridevel.Data.DataRow NewVendorContactRow(string vendorID)
    {
      Bridevel.Data.DataRow vendorDataRow = (Bridevel.Data.DataRow)base.Tables["VENDOR"].Rows.Find(vendorID);
      if (vendorDataRow == null)
        throw new UserException(this, "VendorNotFound", new object[] { vendorID });

      int contactNo = 0;
      foreach (Bridevel.Data.DataRow vendorContactDataRow in vendorDataRow.GetChildRows("VENDOR_CONTACT"))
      {
        contactNo = System.Math.Max(contactNo, vendorContactDataRow.ToInt32("CONTACT_NO"));
      }

      Bridevel.Data.DataRow newVendorContactDataRow = (Bridevel.Data.DataRow)base.Tables["VENDOR_CONTACT"].NewRow();

      newVendorContactDataRow["VENDOR_ID"] = vendorID;
      newVendorContactDataRow["CONTACT_NO"] = contactNo + 1;

      base.Tables["VENDOR_CONTACT"].Rows.Add(newVendorContactDataRow);
      return newVendorContactDataRow;
    }

    /// <summary>
    /// Numbers the new VEND_CONTACT row from the existing VENDOR_CONTACT children and the
    /// vendor's VEND_CONTACT rows already in this dataset.
    /// </summary>
    public virtual Bridevel.Data.DataRow NewVendContactRow(string contactID, string vendorID)
    {
      Bridevel.Data.DataRow vendorDataRow = (Bridevel.Data.DataRow)base.Tables["VENDOR"].Rows.Find(vendorID);
      if (vendorDataRow == null)
        throw new UserException(this, "VendorNotFound", new object[] { vendorID });

      int contactNo = 0;
      foreach (Bridevel.Data.DataRow vendorContactDataRow in vendorDataRow.GetChildRows("VENDOR_CONTACT"))
      {
        contactNo = System.Math.Max(contactNo, vendorContactDataRow.ToInt32("CONTACT_NO"));
      }
      foreach (Bridevel.Data.DataRow vendContactDataRow in base.Tables["VEND_CONTACT"].Rows)
      {
        if (!vendContactDataRow.IsDeleted && vendContactDataRow.ToString("VENDOR_ID") == vendorID)
          contactNo = System.Math.Max(contactNo, vendContactDataRow.ToInt32("CONTACT_NO"));
      }

      Bridevel.Data.DataRow newVendorContactDataRow = (Bridevel.Data.DataRow)base.Tables["VEND_CONTACT"].NewRow();

      newVendorContactDataRow["VENDOR_ID"] = vendorID;
      newVendorContactDataRow["CONTACT_NO"] = contactNo + 1;
      newVendorContactDataRow["CONTACT_ID"] = contactID;

      base.Tables["VEND_CONTACT"].Rows.Add(newVendorContactDataRow);
      return newVendorContactDataRow;
    }

    /// <summary>
    /// The three quote overloads differ only in how many manufacturer fields they fill. Any field
    /// that is not supplied stays unset.
    /// </summary>
    public virtual Bridevel.Data.DataRow NewVendorQuoteRow(string vendorID, string vendorPartID)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_QUOTE"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["VENDOR_PART_ID"] = vendorPartID;

      base.Tables["VENDOR_QUOTE"].Rows.Add(row);
      return row;
    }

    public virtual Bridevel.Data.DataRow NewVendorQuoteRow(string vendorID, string vendorPartID, string mfgName)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_QUOTE"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["VENDOR_PART_ID"] = vendorPartID;
      row["MFG_NAME"] = mfgName;

      base.Tables["VENDOR_QUOTE"].Rows.Add(row);
      return row;
    }


    public virtual Bridevel.Data.DataRow NewVendorQuoteRow(string vendorID, string vendorPartID, string mfgName, string mfgPartID)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_QUOTE"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["VENDOR_PART_ID"] = vendorPartID;
      row["MFG_NAME"] = mfgName;
      row["MFG_PART_ID"] = mfgPartID;

      base.Tables["VENDOR_QUOTE"].Rows.Add(row);
      return row;
    }

    public virtual Bridevel.Data.DataRow NewVendorPartRow(string vendorID, string partID)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_PART"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["PART_ID"] = partID;

      base.Tables["VENDOR_PART"].Rows.Add(row);
      return row;
    }


    public virtual Bridevel.Data.DataRow NewVendorServiceRow(string vendorID, string serviceID)
    {
      Bridevel.Data.DataRow row = (Bridevel.Data.DataRow)base.Tables["VENDOR_SERVICE"].NewRow();

      row["VENDOR_ID"] = vendorID;
      row["SERVICE_ID"] = serviceID;

      base.Tables["VENDOR_SERVICE"].Rows.Add(row);
      return row;
    }

    #endregion

  }

  /// <summary>
  /// A short-lived dumb object wrapper around the BusinessDocument that is
  /// used to communicate with clients (e.g., just passed from client-to-client
  /// indirectly).  A developer shouldn't need to access this class directly; instead
  /// the BusinessDocument serves as the external handle, (access to) to the
  /// business process.  The serviceComponentType for the VendorServicedComponent
  /// (this class) is unique in that the it inherits its structure (e.g., tables,
  /// columns, etc.) from the DataDocument (the non-serviced component) corresponding
  /// to this BusinessDocument.  If the business document contains an explicit
  /// serviceComponentType, this class is redundant.
  /// </summary>
  public class VendorServicedComponent : Bridevel.DataLogic.ServicedDocument
  {
    public override System.Type DataObjectType
    {
      get { return typeof(VendorDataDocument); }
    }

    /// <summary>
    /// Constructs a new transient serviced (aka CBO) component whose
    /// structure is referenced by its associated BusinessDocument.
    /// </summary>
    public VendorServicedComponent()
      : base()
    {
    }
  }

}
