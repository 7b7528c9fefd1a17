#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using System;
    using System.IO;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;

    /// <summary>
    /// Business component for manipulating PhysicalCount business document.<para/>
    /// The lifetime of instances of this class is bound to activity and transaction lifetimes.
    /// </summary>
    [Serializable()]
    internal class PhysicalCount : BusinessDocument
    {
        //--
        #region Constructors ---------------------------

        public PhysicalCount() : base()
        {
        }

        /// <summary>
        /// Passes the database instance name to the base document, so loads and saves use that
        /// instance rather than the default one.
        /// </summary>
        public PhysicalCount(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        #endregion
        //--

        #region Public Events --------------------------

        /// <summary>
        /// Gets the type of the data logic component class associated with this business component.
        /// </summary>
        /// <value></value>
        /// <returns>The type of the data logic component associated with this business component.</returns>
        public override Type DataObjectType
        {
            // The business component delegates table layout and persistence to this data document
            // type, so the two must be kept paired.
            get { return typeof(PhysicalCountDataDocument); }
        }

        /// <summary>
        /// Gets the type of the serviced component class associated with this business component.
        /// </summary>
        /// <value></value>
        /// <returns>The type of the serviced component associated with this business component.</returns>
        public override Type ServicedComponentType
        {
            // Names the serviced component that runs the data document's work inside the activity
            // and transaction.
            get { return typeof(PhysicalCountServicedComponent); }
        }

        #endregion
        //--

        #region Public Methods -------------------------

        /// <summary>
        /// Browses for from a set of records from the data storage based on a search condition.
        /// </summary>
        /// <param name="columnNames">A comma-separated string containing the names of the fields to retrieve</param>
        /// <param name="searchCondition">A string containing a SQL WHERE clause in the format: WHERE FieldName1 = 'Value1' AND FieldName2 = 'Value2'</param>
        /// <param name="sortColumns">A string containing a sort options in the format: FieldName1, FieldName2, FieldName3 DESC</param>
        /// <returns>Returns the data set containing the loaded data.</returns>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passing zero for both the start record and the maximum asks for the whole result set
            // without paging.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        /// <summary>
        /// Browses for a set of records from the data storage based on a search condition.
        /// </summary>
        /// <param name="columnNames">A comma-separated string containing the names of the fields to retrieve</param>
        /// <param name="searchCondition">A string containing a SQL WHERE clause in the format: WHERE FieldName1 = 'Value1' AND FieldName2 = 'Value2'</param>
        /// <param name="sortColumns">A string containing a sort options in the format: FieldName1, FieldName2, FieldName3 DESC</param>
        /// <param name="startRecord">The first record to retrieve.</param>
        /// <param name="maxRecords">The maximum number of records to retrieve.</param>
        /// <returns>Returns the data set containing the loaded data.</returns>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            // The search condition and sort columns are SQL fragments supplied by the caller.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }


        /// <summary>
        /// Load the PhysicalCount record.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load(string physicalCountID)
        {
            object[] param = {physicalCountID};
            // Loads the count header together with its locations, tags, pieces and trace rows.
            InvokeLoad(param);
        }

        /// <summary>
        /// Load the PhysicalCount record stored in a stream.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load(Stream stream, string physicalCountID)
        {
            object[] param = {physicalCountID};
            // Reads the document from the given stream, keyed by the physical count id.
            InvokeLoad(stream, param);
        }

        /// <summary>
        /// Finds the PhysicalCount record matching the specified key values.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Find(string physicalCountID)
        {
            object[] param = {physicalCountID};
            // Find takes the same single key as Load and uses the same key order.
            InvokeFind(param);
        }

        /// <summary>
        /// Determines whether the PhysicalCount record matching the specified key values exists.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual bool Exists(string physicalCountID)
        {
            object[] param = {physicalCountID};
            return InvokeExists(param);
        }

        /// <summary>
        /// Saves the PhysicalCount record.
        /// </summary>
        /// <exception cref="BusinessLogic.WarningException">Thrown when one or more warnings have been issued.</exception>
        /// <exception cref="BusinessLogic.UserException">Thrown when an user error has occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system error has occurred.</exception>
        public virtual void Save()
        {
            // Saves the whole document, from the header down to the nested tag children.
            InvokeSave();
        }

        /// <summary>
        /// Save the PhysicalCount record in a stream.
        /// </summary>
        /// <exception cref="BusinessLogic.WarningException">Thrown when one or more warnings have been issued.</exception>
        /// <exception cref="BusinessLogic.UserException">Thrown when an user error has occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system error has occurred.</exception>
        public virtual void Save(Stream stream)
        {
            // Writes the document to the given stream, the counterpart of Load with a stream.
            InvokeSave(stream);
        }
        #endregion
        //--

        #region Public Table-Specific Methods ----

        public virtual DataRow NewPhysicalCountRow(string physicalCountID)
        {
            // NewRow gives a detached row; it only takes part in a save after it has been added to
            // the table.
            DataRow newRow = (DataRow) base.Tables["PHYSICAL_COUNT"].NewRow();
    
            newRow["ID"] = physicalCountID;
    
            base.Tables["PHYSICAL_COUNT"].Rows.Add(newRow);
    
            return newRow;
        }
        #endregion
        //--

        #region Protected Methods ----------------------

        protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
        {
            // Adds no column protection of its own here, so any column of a physical count may be
            // edited.
            base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);
        }
        #endregion
        //--
    }
}
