using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// ModeOfTransport is the main business document to manage the MODE_OF_TRANSPORT table.
    /// </summary>
    [Serializable()]
    public class ModeOfTransport : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor for serialization and for the default database instance.
        /// </summary>
        public ModeOfTransport() {}
        /// <summary>
        /// Binds the document to the named database instance used by every later call.
        /// </summary>
        public ModeOfTransport(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// The data document declares MODE_OF_TRANSPORT keyed by CODE.
        /// </summary>
        public override Type DataObjectType {get {return typeof(ModeOfTransportDataDocument);}}
        /// <summary>
        /// Must point at a component reporting the same data document type.
        /// </summary>
        public override Type ServicedComponentType {get {return typeof(ModeOfTransportServicedComponent);}}

        /// <summary>
        /// Browse the ModesOfTransport table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);}

        /// <summary>
        /// Browse the ModesOfTransport table.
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
        /// Read the MODE_OF_TRANSPORT table row into the first row of default table: ModesOfTransport.
        /// </summary>
        public virtual void Load()
            {InvokeLoad();}

        /// <summary>
        /// Read the MODE_OF_TRANSPORT table row into the first row of default table: ModesOfTransport.
        /// </summary>
        /// <param name="code">Load the MODE_OF_TRANSPORT row with this value.</param>
        public virtual void Load(string code)
            {InvokeLoad(code);}

        /// <summary>
        /// Load the DataStore from a serialized stream.
        /// </summary>
        /// <param name="stream">Serialized DataStore stream.</param>
        /// <param name="code">Load the MODE_OF_TRANSPORT row with this value.</param>
        public virtual void Load(Stream stream, string code)
            {InvokeLoad(stream, code);}

        /// <summary>
        /// Find rows in the ModesOfTransport table based on the arguments.
        /// </summary>
        /// <param name="code">Find the MODE_OF_TRANSPORT row with this value.</param>
        public virtual void Find(string code)
            {InvokeFind(code);}

        /// <summary>
        /// Determine if a row in the MODE_OF_TRANSPORT table already exists.
        /// </summary>
        /// <param name="code">Tests the existance of the MODE_OF_TRANSPORT row with this value.</param>
        public virtual bool Exists(string code)
            {return InvokeExists(code);}

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
            {InvokeSave();}

        /// <summary>
        /// Save the contents of the DataStore to the given stream as serialized data.
        /// </summary>
        /// <param name="stream">Serialized DataStore stream.</param>
        public virtual void Save(Stream stream)
            {InvokeSave(stream);}

        /// <summary>
        ///  Create a new row for the MODE_OF_TRANSPORT table.
        /// </summary>
        /// <param name="code">Primary key (attribute #1) of the MODE_OF_TRANSPORT table.</param>
        /// <returns>The new row of the MODE_OF_TRANSPORT table.</returns>
        public DataRow NewModeOfTransportRow(string code)
        {
            // The new row belongs to the MODE_OF_TRANSPORT table of this DataStore and is written
            // only by Save.
            DataRow modeOfTransportRow;

            // NewRow uses the loaded schema, so the table must already be present.
            modeOfTransportRow = (DataRow)Tables["MODE_OF_TRANSPORT"].NewRow();
            // CODE is the single key declared for the table.
            modeOfTransportRow["CODE"] = code;
            // Adding the row marks it as new, so the next Save, to the database or to a stream,
            // includes it.
            Tables["MODE_OF_TRANSPORT"].Rows.Add(modeOfTransportRow);

            // Returned so the caller can fill the other columns.
            return modeOfTransportRow;
        }
    }
}
