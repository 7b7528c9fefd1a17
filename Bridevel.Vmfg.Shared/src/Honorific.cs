using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Honorific is the main business document to manage the HONORIFIC table.
    /// </summary>
    [Serializable()]
    public class Honorific : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor, kept for serialization and for callers that use the default
        /// database instance.
        /// </summary>
        public Honorific() {}
        /// <summary>
        /// Binds the document to the named database instance; every later load, find and save runs
        /// against it.
        /// </summary>
        public Honorific(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// Ties this business document to the data document that declares the HONORIFIC table and
        /// its key.
        /// </summary>
        public override Type DataObjectType {get {return typeof(HonorificsDataDocument);}}
        /// <summary>
        /// Names the serviced component type, which must report the same data document type as
        /// DataObjectType.
        /// </summary>
        public override Type ServicedComponentType {get {return typeof(HonorificsServicedComponent);}}

        /// <summary>
        /// Browse the Honorifics table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);}

        /// <summary>
        /// Browse the Honorifics table.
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
        /// Read the HONORIFIC table row into the first row of default table: Honorifics.
        /// </summary>
        public virtual void Load()
            {InvokeLoad();}

        /// <summary>
        /// Read the HONORIFIC table row into the first row of default table: Honorifics.
        /// </summary>
        /// <param name="name">Load the HONORIFIC row with this value.</param>
        public virtual void Load(string name)
            {InvokeLoad(name);}

        /// <summary>
        /// Load the DataStore from a serialized stream.
        /// </summary>
        /// <param name="stream">Serialized DataStore stream.</param>
        /// <param name="name">Load the HONORIFIC row with this value.</param>
        public virtual void Load(Stream stream, string name)
            {InvokeLoad(stream, name);}

        /// <summary>
        /// Load the DataStore using the given record identity.
        /// </summary>
        /// <param name="recordIdentity">A record identity obtained from the CreateRecordIdentity() method.</param>
        public virtual void LoadByIdentity(string recordIdentity)
            {InvokeLoadByIdentity(recordIdentity);}

        /// <summary>
        /// Find rows in the Honorifics table based on the arguments.
        /// </summary>
        /// <param name="name">Find the HONORIFIC row with this value.</param>
        public virtual void Find(string name)
            {InvokeFind(name);}

        /// <summary>
        /// Determine if a row in the HONORIFIC table already exists.
        /// </summary>
        /// <param name="name">Tests the existance of the HONORIFIC row with this value.</param>
        public virtual bool Exists(string name)
            {return InvokeExists(name);}

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
            {InvokeSave();}

        /// <summary>
        ///  Create a new row for the HONORIFIC table.
        /// </summary>
        /// <param name="id">Primary key (attribute #1) of the HONORIFIC table.</param>
        /// <returns>The new row of the HONORIFIC table.</returns>
        public DataRow NewHonorificRow(string id)
        {
            // The new row belongs to the HONORIFIC table of this document's DataStore, so it is
            // written only by a later Save.
            DataRow honorificRow;

            // NewRow builds the row from the table's current schema, so the table must already be
            // present in the DataStore.
            honorificRow = (DataRow)Tables["HONORIFIC"].NewRow();
            // NAME is the single key column declared by HonorificsDataDocument, so it is filled
            // before the row is added.
            honorificRow["NAME"]        = id;
            // Adding the row marks it as new, so the next Save inserts it instead of updating.
            Tables["HONORIFIC"].Rows.Add(honorificRow);

            // The row is returned so the caller can fill the other columns before saving.
            return honorificRow;
        }
    }
}
