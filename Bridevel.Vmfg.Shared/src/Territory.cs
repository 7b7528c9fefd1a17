using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for Territory.
    /// </summary>
    [Serializable]
    public class Territory : BusinessDocument
    {
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                // The data document and serviced component types are plural while this class name
                // is singular. All three must stay paired.
                return typeof(TerritoriesDataDocument);
            }
        }

        /// <summary>
        /// The ServicedComponent class for the business object.
        /// </summary>
        public override Type ServicedComponentType
        {
            get
            {
                return typeof(TerritoriesServicedComponent);
            }
        }

        /// <summary>
        /// Create a new instance of the Territory class.
        /// </summary>
        /// <remarks>
        /// You would use this method directly only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        public Territory()
        {
        }

        /// <summary>
        /// Create a new instance of the Territory class and
        /// set database name.
        /// </summary>
        /// <remarks>
        /// You would use this method only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        /// <param name="databaseInstanceName">The name of the database instance.</param>
        public Territory(string databaseInstanceName) :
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
            // Loads with no key values, leaving the base class to decide what is read.
            InvokeLoad();
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// </summary>
        /// <param name="code">The Territory Code.</param>
        public virtual void Load(string code)
        {
            InvokeLoad(code);
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// Stream it into or out of the specified stream.
        /// </summary>
        /// <param name="stream">The stream the method will use to send or receive the object.</param>
        /// <remarks>Use this when the data will go between tiers Or when directly streaming xml to/from another application,
        /// although you could use the XmlReader.</remarks>
        /// <param name="code">The Territory Code.</param>
        public virtual void Load(Stream stream, string code)
        {
            InvokeLoad(stream, code);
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
        /// <param name="code">The Territory Code.</param>
        public virtual void Find(string code)
        {
            InvokeFind(code);
        }

        /// <summary>
        /// Test to see if a record exists with the specified columns.
        /// </summary>
        /// <param name="code">The Territory Code.</param>
        public virtual bool Exists(string code)
        {
            return InvokeExists(code);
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
            // For version 6.5.4 and later, saving also updates the Territories entries in the
            // integration code list.
            InvokeSave();
        }

        /// <summary>
        /// Add a new record to the TERRITORY table with the given data.
        /// </summary>
        /// <param name="code">The value for the Territory Code.</param>
        /// <returns>The new TERRITORY row.</returns>
        public DataRow NewTerritoryRow(string code)
        {
            DataRow row = (DataRow)base.Tables[TableNames.TERRITORY].NewRow();

            // CODE is the primary key declared in TerritoriesDataDocument, so it must be unique
            // within the table.
            row[ColumnNames.CODE] = code;

            base.Tables[TableNames.TERRITORY].Rows.Add(row);

            return row;
        }
    }
}
