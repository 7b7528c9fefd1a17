using System;
using System.IO;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	/// <summary>
	/// <p>Contains the implementation of the Reason business document.</p>
	/// </summary>
	[Serializable]
	public class Reason : BusinessDocument
	{

    /// <summary>
    /// Initializes a new instance of the Reason business document with a
    /// null database.
    /// </summary>
    public Reason()
    {
    }


    /// <summary>
    /// Initializes a new instance of the Reason business document.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance in which the business document will operate.</param>
   	public Reason(string databaseInstanceName)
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
        get { return typeof(ReasonDataDocument); }
    }


    /// <summary>
    /// Gets the type of the document's serviced component.
    /// </summary>
    public override Type ServicedComponentType
    {
        get { return typeof(ReasonServicedComponent); }
    }


    /// <summary>
    /// Queries the records of the Reason table based on some search condition.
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
    /// Queries the records of the Reason table based on some search condition.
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
    /// Loads a Reason dataset.
    /// </summary>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load()
    {
         base.InvokeLoad();
    }


    /// <summary>
    /// Loads a Reason dataset.
    /// </summary>
    /// <param name="type">Provides key value to identify a record.</param>
    /// <param name="code">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load(string type, string code)
    {
         // Argument order follows the table keys TYPE then CODE declared in ReasonDataDocument.
         base.InvokeLoad(type, code);
    }
	

    /// <summary>
    /// Loads a Reason dataset.
    /// </summary>
    /// <param name="stream">An inputStream of XML data to load the data into this document.</param>
    /// <param name="type">Provides key value to identify a record.</param>
    /// <param name="code">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Load(System.IO.Stream stream, string type, string code)
    {
         base.InvokeLoad(stream, type, code);
    }


    /// <summary>
    /// Finds a Reason dataset.
    /// </summary>
    /// <param name="type">Provides key value to identify a record.</param>
    /// <param name="code">Provides key value to identify a record.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Find(string type, string code)
    {
         base.InvokeFind(type, code);
    }



    /// <summary>
    /// Determines if there is an existing Reason record.
    /// </summary>
    /// <param name="type">Identity of record.</param>
    /// <param name="code">Identity of record.</param>
    /// <returns>True if record exists, false else.</returns>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual bool Exists(string type, string code)
    {
         return (base.InvokeExists(type, code));
    }


    /// <summary>
    /// Saves a Reason dataset.
    /// </summary>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Save()
    {
         base.InvokeSave();
    }


    /// <summary>
    /// Saves a Reason dataset to a data stream.
    /// </summary>
    /// <param name="stream">An inputStream of XML data to load the data into this document.</param>
    /// <exception cref="Bridevel.Infrastructure.BridevelException">An application error or exception has occurred while processing this request.</exception>
    public virtual void Save(Stream stream)
    {
         base.InvokeSave(stream);
    }


    /// <summary>
    /// Defines a new Reason row and appends it to the Reason table.
    /// </summary>
    /// <param name="type">The value to assign to the relevant property.</param>
    /// <param name="code">The value to assign to the relevant property.</param>
    /// <returns>The new Reason row.</returns>
    public  DataRow NewReasonRow(string type, string code)
    {
        // The row is added as soon as it is created, so the caller fills the remaining columns on
        // a row that is already pending insert.
        DataRow dataRow = (DataRow)base.Tables["REASON"].NewRow();
		dataRow["TYPE"] = type;
        dataRow["CODE"] = code;
        this.Tables["REASON"].Rows.Add((System.Data.DataRow)dataRow);
        return (dataRow);
    }

   
	}


	/// <summary>
	/// <p>Contains the declaration of the Reason ServicedComponent class.</p>
	/// </summary>
	public class ReasonServicedComponent : ServicedDocument
	{

    /// <summary>
    /// Gets the type of the class's data object.
    /// </summary>
    public override Type DataObjectType
    {
        get { return typeof(ReasonDataDocument); }
    }


	}



	/// <summary>
	/// <p>Contains the declaration of the Reason DataDocument class.</p>
	/// </summary>
	public class ReasonDataDocument : DataDocument
	{

      /// <summary>
      /// Declares the database tables for the Reason data document.
      /// </summary>
      public ReasonDataDocument()
      {

         // Declare the Reason table
         RelatedTableDefinition reasonTable = DeclareTable("VMFG", "REASON", "TYPE", "CODE").AddRelatedTable("GL_ACCOUNT_ID", "VMFG", "ACCOUNT");
         // A GL_ACCOUNT_ID not found in ACCOUNT.ID is reported under the GLAcctIDNotFound message.
         reasonTable.NotFoundErrorMessageName = "GLAcctIDNotFound";
         reasonTable.ParentColumnNames = DataObject.CreateStringArray("GL_ACCOUNT_ID");
         reasonTable.KeyColumnNames = DataObject.CreateStringArray("ID");
        

      }//END SUB New

	}
}
