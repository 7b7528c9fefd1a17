using System;
using System.IO;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	/// <summary>
	/// <p>Contains the implementation of the SalesTax business document.</p>
	/// </summary>
	[Serializable]
	public class SalesTax : BusinessDocument
	{

    /// <summary>
    /// Initializes a new instance of the SalesTax business document with a
    /// null database.
    /// </summary>
    public SalesTax()
    {
    }


    /// <summary>
    /// Initializes a new instance of the SalesTax business document.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance in which the business document will operate.</param>
   	public SalesTax(string databaseInstanceName)
        : base(databaseInstanceName)
    {
    }


    /// <summary>
    /// Gets the type of the document's data object.
    /// </summary>
    public override Type DataObjectType
    {
        get { return typeof(SalesTaxDataDocument); }
    }


    /// <summary>
    /// Gets the type of the document's serviced component.
    /// </summary>
    public override Type ServicedComponentType
    {
        get { return typeof(SalesTaxServicedComponent); }
    }


    /// <summary>
    /// Queries the records of the SalesTax table based on some search condition.
    /// </summary>
    /// <param name="columnNames">The query columns.</param>
    /// <param name="searchCondition">The search condition.</param>
    /// <param name="sortColumns">The sort columns.</param>
    /// <returns>The maintenance set records as a dataset.</returns>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
    {
        // Start and max of 0 read every record, according to the documented maxRecords meaning.
        return base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
    }



    /// <summary>
    /// Queries the records of the SalesTax table based on some search condition.
    /// </summary>
    /// <param name="columnNames">The query columns.</param>
    /// <param name="searchCondition">The search condition.</param>
    /// <param name="sortColumns">The sort columns.</param>
    /// <param name="startRecord">The starting record in the browse set.</param>
    /// <param name="maxRecords">The maximum number of records to return. If 0, returns all records.</param>
    /// <returns>The maintenance set records as a dataset.</returns>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
    {
        return base.InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
    }


    /// <summary>
    /// Loads a SalesTax dataset.
    /// </summary>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load()
    {
         base.InvokeLoad();
    }


    /// <summary>
    /// Loads a SalesTax dataset.
    /// </summary>
    /// <param name="id">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load(string id)
    {
         // The single key is the SALES_TAX ID column.
         base.InvokeLoad(id);
    }
	

    /// <summary>
    /// Loads a SalesTax dataset.
    /// </summary>
    /// <param name="stream">An inputStream of XML data to load the data into this document.</param>
    /// <param name="id">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load(System.IO.Stream stream, string id)
    {
         base.InvokeLoad(stream, id);
    }


    /// <summary>
    /// Loads a SalesTax dataset.
    /// </summary>
    /// <param name="recordIdentity">Unique identifier for this document instance.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void LoadByIdentity(string recordIdentity)
    {
         base.InvokeLoadByIdentity(recordIdentity);
    }


    /// <summary>
    /// Finds a SalesTax dataset.
    /// </summary>
    /// <param name="id">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Find(string id)
    {
         base.InvokeFind(id);
    }



    /// <summary>
    /// Determines if there is an existing SalesTax record.
    /// </summary>
    /// <param name="id">Identity of record.</param>
    /// <returns>True if record exists, false else.</returns>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual bool Exists(string id)
    {
         return (base.InvokeExists(id));
    }


    /// <summary>
    /// Saves a SalesTax dataset.
    /// </summary>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Save()
    {
         base.InvokeSave();
    }


    /// <summary>
    /// Defines a new SalesTax row and appends it to the SalesTax table.
    /// </summary>
    /// <param name="id">The value to assign to the relevant property.</param>
    /// <returns>The new SalesTax row.</returns>
    public  DataRow NewSalesTaxRow(string id)
    {
        DataRow dataRow = (DataRow)base.Tables["SALES_TAX"].NewRow();
        dataRow["ID"] = id;
        this.Tables["SALES_TAX"].Rows.Add((System.Data.DataRow)dataRow);
        return (dataRow);
    }


    /// <summary>
    /// Defines a new SalesTax row and appends it to the SalesTax_Pct child table.
    /// </summary>
    /// <param name="id">The value to assign to the relevant property.</param>
    /// <param name="effectiveDate">The value to assign to the relevant property.</param>
    /// <returns>The new SalesTax_Pct child row.</returns>
    public  DataRow NewSalesTaxPctRow(string id, DateTime effectiveDate)
    {
        // The rate row is keyed by tax and effective date, so adding a second row for the same tax
        // and date clashes with the child key.
        DataRow dataRow = (DataRow)base.Tables["SALES_TAX_PCT"].NewRow();
        dataRow["SALES_TAX_ID"] = id;
        dataRow["EFFECTIVE_DATE"] = effectiveDate;
        this.Tables["SALES_TAX_PCT"].Rows.Add((System.Data.DataRow)dataRow);
        return (dataRow);
    }

    
	}


	/// <summary>
	/// <p>Contains the declaration of the SalesTax ServicedComponent class.</p>
	/// </summary>
	public class SalesTaxServicedComponent : ServicedDocument
	{

    /// <summary>
    /// Gets the type of the class's data object.
    /// </summary>
    public override Type DataObjectType
    {
        get { return typeof(SalesTaxDataDocument); }
    }


	}



	/// <summary>
	/// <p>Contains the declaration of the SalesTax DataDocument class.</p>
	/// </summary>
	public class SalesTaxDataDocument : DataDocument
	{

      /// <summary>
      /// Declares the database tables for the SalesTax data document.
      /// </summary>
      public SalesTaxDataDocument()
      {

         // Declare the SalesTax table
         TableDefinition salesTaxTable = DeclareTable("VMFG", "SALES_TAX", "ID");
         RelatedTableDefinition relatedTable;
         // The GL account and return GL account columns are both checked against ACCOUNT.ID and
         // share one not-found message, so the message alone does not say which column failed.
         relatedTable = salesTaxTable.AddRelatedTable("GL_ACCOUNT_ID", "VMFG", "ACCOUNT");
         relatedTable.NotFoundErrorMessageName = "GLAcctIDNotFound";
         relatedTable.ParentColumnNames = DataObject.CreateStringArray("GL_ACCOUNT_ID");
         relatedTable.KeyColumnNames = DataObject.CreateStringArray("ID");
         relatedTable = salesTaxTable.AddRelatedTable("RTN_GL_ACCT_ID", "VMFG", "ACCOUNT");
         relatedTable.NotFoundErrorMessageName = "GLAcctIDNotFound";
         relatedTable.ParentColumnNames = DataObject.CreateStringArray("RTN_GL_ACCT_ID");
         relatedTable.KeyColumnNames = DataObject.CreateStringArray("ID");
         // A vendor that cannot be found gives its own message, separate from the account
         // messages.
         relatedTable = salesTaxTable.AddRelatedTable("VENDOR_ID", "VMFG", "VENDOR");
         relatedTable.NotFoundErrorMessageName = "VendorNotFound";
         relatedTable.ParentColumnNames = DataObject.CreateStringArray("VENDOR_ID");
         relatedTable.KeyColumnNames = DataObject.CreateStringArray("ID");
         
         // Declare the SalesTax_Pct table
         salesTaxTable.AddChildTable("SALES_TAX_PCT", "SALES_TAX_ID", "EFFECTIVE_DATE");
         
      }//END SUB New

 
      /// <summary>
      /// Performs the data document's processing when the save is about to begin.
      /// </summary>
      /// <param name="dataSet">Input/output data.</param>
      protected override void OnBeforeSave(DataSet dataSet)
      {
          base.OnBeforeSave(dataSet);
 		  // A data set carrying SYNCHRONIZING set to true skips the check below, which lets
 		  // synchronised saves go through. A value that is not a bool would make the cast throw.
 		  object b = dataSet.ExtendedProperties["SYNCHRONIZING"];
          if ( b == null || !((bool)b))
          {
			 // Ordinary saves are refused whenever Global Financials is installed for this
			 // database instance.
			 if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
			 { 
				 throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {typeof(SalesTax).Name});
			 }
          }
      }//END SUB OnBeforeSave


	}
}
