using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Indirect is the main business document to manage the INDIRECT table.
    /// </summary>
    [Serializable()]
    public class Indirect : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor for serialization and for the default database instance.
        /// </summary>
        public Indirect() {}
        /// <summary>
        /// Binds the document to the named database instance used by every later call.
        /// </summary>
        public Indirect(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// The data document declares INDIRECT and its related ACCOUNT lookup.
        /// </summary>
        public override Type DataObjectType {get {return typeof(IndirectsDataDocument);}}
        /// <summary>
        /// Must point at a component reporting the same data document type.
        /// </summary>
        public override Type ServicedComponentType {get {return typeof(IndirectsServicedComponent);}}

        /// <summary>
        /// Browse the Indirects table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);}

        /// <summary>
        /// Browse the Indirects table.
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
        /// Read the INDIRECT table row into the first row of default table: Indirects.
        /// </summary>
        public virtual void Load()
            {InvokeLoad();}

        /// <summary>
        /// Read the INDIRECT table row into the first row of default table: Indirects.
        /// </summary>
        /// <param name="id">Load the INDIRECT row with this value.</param>
        public virtual void Load(string id)
            {InvokeLoad(id);}

        /// <summary>
        /// Load the DataStore from a serialized stream.
        /// </summary>
        /// <param name="stream">Serialized DataStore stream.</param>
        /// <param name="id">Load the INDIRECT row with this value.</param>
        public virtual void Load(Stream stream, string id)
            {InvokeLoad(stream, id);}

        /// <summary>
        /// Load the DataStore using the given record identity.
        /// </summary>
        /// <param name="recordIdentity">A record identity obtained from the CreateRecordIdentity() method.</param>
        public virtual void LoadByIdentity(string recordIdentity)
            {InvokeLoadByIdentity(recordIdentity);}

        /// <summary>
        /// Find rows in the Indirects table based on the arguments.
        /// </summary>
        /// <param name="id">Find the INDIRECT row with this value.</param>
        public virtual void Find(string id)
            {InvokeFind(id);}

        /// <summary>
        /// Determine if a row in the INDIRECT table already exists.
        /// </summary>
        /// <param name="id">Tests the existance of the INDIRECT row with this value.</param>
        public virtual bool Exists(string id)
            {return InvokeExists(id);}

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
            {InvokeSave();}

        /// <summary>
        ///  Create a new row for the INDIRECT table.
        /// </summary>
        /// <param name="id">Primary key (attribute #1) of the INDIRECT table.</param>
        /// <returns>The new row of the INDIRECT table.</returns>
        public DataRow NewIndirectRow(string id)
        {
            // The new row belongs to the INDIRECT table of this DataStore and is written only by
            // Save.
            DataRow indirectRow;

            // NewRow uses the loaded schema, so the defaults set in OnAfterLoad apply to this row.
            indirectRow = (DataRow)Tables["INDIRECT"].NewRow();
            // ID is the single key declared for INDIRECT.
            indirectRow["ID"] = id;
            // Adding the row marks it as new, so Save inserts it.
            Tables["INDIRECT"].Rows.Add(indirectRow);

            // Returned so the caller can set GL_ACCOUNT_ID, which OnSaveRow requires before the
            // save.
            return indirectRow;
        }
    }
}
