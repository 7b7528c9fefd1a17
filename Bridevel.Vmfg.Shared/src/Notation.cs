using System;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Notation is the main business document to manage the NOTATION table.
    /// </summary>
    [Serializable()]
    public class Notation : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor for serialization and for the default database instance.
        /// </summary>
        public Notation() {}
        /// <summary>
        /// Binds the document to the named database instance used by every later call.
        /// </summary>
        public Notation(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// The data document adds the user id to the note text and stores the note as Unicode
        /// bytes.
        /// </summary>
        public override Type DataObjectType {get {return typeof(NotationsDataDocument);}}
        /// <summary>
        /// Must point at a component reporting the same data document type.
        /// </summary>
        public override Type ServicedComponentType {get {return typeof(NotationsServicedComponent);}}

        /// <summary>
        /// Browse the Notations table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);}

        /// <summary>
        /// Browse the Notations table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <param name="startRecord">Return only those records beginning with this record (useful for paging).</param>
        /// <param name="maxRecords">Return only this maximum number of records (useful for paging).</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);}

        /// <summary>
        /// Read the NOTATION table row into the first row of default table: Notations.
        /// </summary>
        /// <param name="type">Load the NOTATION row with this value.</param>
        /// <param name="ownerID">Load the NOTATION row with this value.</param>
        public virtual void Load(string type, string ownerID)
            {InvokeLoad(type, ownerID);}

        /// <summary>
        /// Load the DataStore using the given record identity.
        /// </summary>
        /// <param name="recordIdentity">A record identity obtained from the CreateRecordIdentity() method.</param>
        public virtual void LoadByIdentity(string recordIdentity)
            {InvokeLoadByIdentity(recordIdentity);}

        /// <summary>
        /// Find rows in the Notations table based on the arguments.
        /// </summary>
        /// <param name="type">Find the NOTATION row with this value.</param>
        /// <param name="ownerID">Find the NOTATION row with this value.</param>
        public virtual void Find(string type, string ownerID)
            {InvokeFind(type, ownerID);}

        /// <summary>
        /// Determine if a row in the NOTATION table already exists.
        /// </summary>
        /// <param name="type">Tests the existance of the NOTATION row with this value.</param>
        /// <param name="ownerID">Tests the existance of the NOTATION row with this value.</param>
        public virtual bool Exists(string type, string ownerID)
            {return InvokeExists(type, ownerID);}

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
            {InvokeSave();}

        /// <summary>
        ///  Create a new row for the NOTATION table.
        /// </summary>
        /// <param name="type">Primary key (attribute #1) of the NOTATION table.</param>
        /// <param name="ownerID">Primary key (attribute #2) of the NOTATION table.</param>
        /// <returns>The new row of the NOTATION table.</returns>
        public virtual DataRow NewNotationRow(string type, string ownerID)
        {
            // The new row belongs to the NOTATION table of this DataStore and is written only by
            // Save.
            DataRow notationRow;

            // NewRow uses the loaded schema, including the TYPE range list.
            notationRow = (DataRow)Tables["NOTATION"].NewRow();
            // TYPE must be one of the codes in the range list set on load.
            notationRow["TYPE"] = type;
            // OWNER_ID is the second key value.
            notationRow["OWNER_ID"] = ownerID;
            // CREATE_DATE is the third declared key; it is set again to the save time in
            // FinalizeNotations.
            notationRow["CREATE_DATE"] = DateTime.Now;
            // Adding the row marks it as new, so Save inserts it.
            Tables["NOTATION"].Rows.Add(notationRow);

            // Returned so the caller can set NOTATION with the note text.
            return notationRow;
        }
    }
}
