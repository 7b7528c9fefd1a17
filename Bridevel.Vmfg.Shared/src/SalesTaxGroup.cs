using System;
using System.IO;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	/// <summary>
	/// <p>Contains the implementation of the SalesTaxGroup business document.</p>
	/// </summary>
	[Serializable]
	public class SalesTaxGroup : BusinessDocument
	{

    /// <summary>
    /// Initializes a new instance of the SalesTaxGroup business document with a
    /// null database.
    /// </summary>
    public SalesTaxGroup()
    {
    }


    /// <summary>
    /// Initializes a new instance of the SalesTaxGroup business document.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance in which the business document will operate.</param>
   	public SalesTaxGroup(string databaseInstanceName)
        : base(databaseInstanceName)
    {
    }


    /// <summary>
    /// Gets the type of the document's data object.
    /// </summary>
    public override Type DataObjectType
    {
        // The business document and its serviced component name the same data document type, so
        // both must change together.
        get { return typeof(SalesTaxGroupDataDocument); }
    }


    /// <summary>
    /// Gets the type of the document's serviced component.
    /// </summary>
    public override Type ServicedComponentType
    {
        get { return typeof(SalesTaxGroupServicedComponent); }
    }


    /// <summary>
    /// Queries the records of the SalesTaxGroup table based on some search condition.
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
    /// Queries the records of the SalesTaxGroup table based on some search condition.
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
    /// Loads a SalesTaxGroup dataset.
    /// </summary>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load()
    {
         base.InvokeLoad();
    }


    /// <summary>
    /// Loads a SalesTaxGroup dataset.
    /// </summary>
    /// <param name="id">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load(string id)
    {
         // The single key is the SALES_TAX_GROUP ID column.
         base.InvokeLoad(id);
    }
	

    /// <summary>
    /// Loads a SalesTaxGroup dataset.
    /// </summary>
    /// <param name="stream">An inputStream of XML data to load the data into this document.</param>
    /// <param name="id">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load(System.IO.Stream stream, string id)
    {
         base.InvokeLoad(stream, id);
    }


    /// <summary>
    /// Loads a SalesTaxGroup dataset.
    /// </summary>
    /// <param name="recordIdentity">Unique identifier for this document instance.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void LoadByIdentity(string recordIdentity)
    {
         base.InvokeLoadByIdentity(recordIdentity);
    }


    /// <summary>
    /// Finds a SalesTaxGroup dataset.
    /// </summary>
    /// <param name="id">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Find(string id)
    {
         base.InvokeFind(id);
    }



    /// <summary>
    /// Determines if there is an existing SalesTaxGroup record.
    /// </summary>
    /// <param name="id">Identity of record.</param>
    /// <returns>True if record exists, false else.</returns>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual bool Exists(string id)
    {
         return (base.InvokeExists(id));
    }


    /// <summary>
    /// Saves a SalesTaxGroup dataset.
    /// </summary>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Save()
    {
         base.InvokeSave();
    }

 
    /// <summary>
    /// Defines a new SalesTaxGroup row and appends it to the SalesTaxGroup table.
    /// </summary>
    /// <param name="id">The value to assign to the relevant property.</param>
    /// <returns>The new SalesTaxGroup row.</returns>
    public  DataRow NewSalesTaxGroupRow(string id)
    {
        // The row is added as soon as it is created, so the caller fills the remaining columns on
        // a row that is already pending insert.
        DataRow dataRow = (DataRow)base.Tables["SALES_TAX_GROUP"].NewRow();
        dataRow["ID"] = id;
        this.Tables["SALES_TAX_GROUP"].Rows.Add((System.Data.DataRow)dataRow);
        return (dataRow);
    }


    /// <summary>
    /// Defines a new SalesTaxGroup row and appends it to the SlsTaxGrp_Tax child table.
    /// </summary>
    /// <param name="groupID">The value to assign to the relevant property.</param>
    /// <param name="taxID">The value to assign to the relevant property.</param>
    /// <returns>The new SlsTaxGrp_Tax child row.</returns>
    public  DataRow NewSalesTaxGroupTaxRow(string groupID, string taxID)
    {
        DataRow dataRow = (DataRow)base.Tables["SLS_TAX_GRP_TAX"].NewRow();
        // A group tax row links a group ID to a sales tax ID; both values are set before the row
        // is added to SLS_TAX_GRP_TAX.
        dataRow["SALES_TAX_GROUP_ID"] = groupID;
        dataRow["SALES_TAX_ID"] = taxID;
        this.Tables["SLS_TAX_GRP_TAX"].Rows.Add((System.Data.DataRow)dataRow);
        return (dataRow);
    }


	}


	/// <summary>
	/// <p>Contains the declaration of the SalesTaxGroup ServicedComponent class.</p>
	/// </summary>
	public class SalesTaxGroupServicedComponent : ServicedDocument
	{

    /// <summary>
    /// Gets the type of the class's data object.
    /// </summary>
    public override Type DataObjectType
    {
        // This must name the same data document type as SalesTaxGroup.DataObjectType.
        get { return typeof(SalesTaxGroupDataDocument); }
    }


	}
}
