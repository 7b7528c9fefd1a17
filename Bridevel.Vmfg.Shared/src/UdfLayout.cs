using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for UdfLayout.
    /// </summary>
    [Serializable]
    class UdfLayout : BusinessDocument
    {
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                // The UdfLayout types are internal, so only this assembly can use this business
                // document.
                return typeof(UdfLayoutsDataDocument);
            }
        }

        /// <summary>
        /// The ServicedComponent class for the business object.
        /// </summary>
        public override Type ServicedComponentType
        {
            get
            {
                return typeof(UdfLayoutsServicedComponent);
            }
        }

        /// <summary>
        /// Create a new instance of the UdfLayout class.
        /// </summary>
        /// <remarks>
        /// You would use this method directly only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        public UdfLayout()
        {
        }

        /// <summary>
        /// Create a new instance of the UdfLayout class and
        /// set database name.
        /// </summary>
        /// <remarks>
        /// You would use this method only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        /// <param name="databaseInstanceName">The name of the database instance.</param>
        public UdfLayout(string databaseInstanceName) :
            base(databaseInstanceName)
        {
        }

        /// <summary>
        /// Generic "Browse" method.
        /// </summary>
        /// <remarks>
        /// You can implement an enhanced version of "Browse" such as Browse(columnNames, condition)
        /// where "condition" is a strongly typed parameter which will help users create Where clauses.
        /// </remarks>
        /// <param name="columnNames">A list of column names returned by the browse.</param>
        /// <param name="searchCondition">Additional condition (like a Where clause).</param>
        /// <param name="sortColumns">Column names used as a sort field.</param>
        /// <returns>The requested data which is a subset of a standard schema.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        /// <summary>
        /// Generic "Browse" method including "StartRecord" and "MaxRecords".
        /// </summary>
        /// <remarks>
        /// You can implement an enhanced version of "Browse" such as Browse(columnNames, condition)
        /// where "condition" is a strongly typed parameter which will help users create Where clauses.
        /// </remarks>
        /// <param name="columnNames">A list of column names returned by the browse.</param>
        /// <param name="searchCondition">Additional condition (like a Where clause).</param>
        /// <param name="sortColumns">Column names used as a sort field.</param>
        /// <param name="startRecord">First record in the result set to be returned.</param>
        /// <param name="maxRecords">Maximum records to be returned.</param>
        /// <returns>The requested data which is a subset of a standard schema.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition,
                                      string sortColumns, int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// </summary>
        public virtual void Load()
        {
            // Loads with no key values, unlike Load(id), which selects one layout.
            InvokeLoad();
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// </summary>
        /// <param name="id">The UDF Layout ID.</param>
        public virtual void Load(string id)
        {
            InvokeLoad(id);
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// Stream it into or out of the specified stream.
        /// </summary>
        /// <param name="stream">The stream the method will use to send or receive the object.</param>
        /// <remarks>Use this when the data will go between tiers Or when directly streaming xml to/from another application,
        /// although you could use the XmlReader.</remarks>
        /// <param name="id">The UDF Layout ID.</param>
        public virtual void Load(Stream stream, string id)
        {
            InvokeLoad(stream, id);
        }

        /// <summary>
        /// Initialize the document with the records selected by the object identity.
        /// </summary>
        /// <param name="recordIdentity">The object identity.</param>
        public virtual void LoadByIdentity(string recordIdentity)
        {
            InvokeLoadByIdentity(recordIdentity);
        }

        /// <summary>
        /// Reset the document and populate it with data if the record exists.
        /// </summary>
        /// <param name="id">The UDF Layout ID.</param>
        public virtual void Find(string id)
        {
            InvokeFind(id);
        }

        /// <summary>
        /// Test to see if a record exists with the specified columns.
        /// </summary>
        /// <param name="id">The UDF Layout ID.</param>
        public virtual bool Exists(string id)
        {
            return InvokeExists(id);
        }

        /// <summary>
        /// Persist the object data.
        /// </summary>
        /// <remarks>
        /// Optimistic record locking will be employed, it is recAllowAny (default behavior),
        /// and it will throw a RecordChangedException if the record has changed since it was loaded.
        /// </remarks>
        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Add a new record to the UDF_LAYOUT table with the given data.
        /// </summary>
        /// <param name="id">The value for the UDF Layout ID.</param>
        /// <returns>The new UDF_LAYOUT row.</returns>
        public DataRow NewUdfLayoutRow(string id)
        {
            DataRow row = (DataRow)base.Tables[TableNames.UDF_LAYOUT].NewRow();

            // ID is the key declared in UdfLayoutsDataDocument.
            row[ColumnNames.ID] = id;

            base.Tables[TableNames.UDF_LAYOUT].Rows.Add(row);

            return row;
        }
    }
}
