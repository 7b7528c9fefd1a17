#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using System;
    using System.IO;
    using LoadOption = System.Data.LoadOption;
    using Microsoft.VisualBasic;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Business component for manipulating LabelFormats business document.<para/>
    /// The lifetime of instances of this class is bound to activity and transaction lifetimes.
    /// </summary>
    [Serializable()]
    internal class LabelFormats : BusinessDocument
    {
        //--
        #region Constructors ---------------------------

        public LabelFormats() : base()
        {
        }

        /// <summary>
        /// Passes the database instance name to the base document, so loads and saves use that
        /// instance rather than the default one.
        /// </summary>
        public LabelFormats(string databaseInstanceName) : base(databaseInstanceName)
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
            get { return typeof(LabelFormatsDataDocument); }
        }

        /// <summary>
        /// Gets the type of the serviced component class associated with this business component.
        /// </summary>
        /// <value></value>
        /// <returns>The type of the serviced component associated with this business component.</returns>
        public override Type ServicedComponentType
        {
            // Names the serviced component that runs the data document's work inside the activity
            // and transaction this document is bound to.
            get { return typeof(LabelFormatsServicedComponent); }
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
        /// Load the LabelFormats record.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load()
        {
            // An empty key array asks the base document to load with no key values at all.
            object[] param = {};
            InvokeLoad(param);
        }

        /// <summary>
        /// Load the LabelFormats record.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load(string id)
        {
            // The key array must follow the key column order declared for LABEL_FORMAT, which is
            // ID alone.
            object[] param = {id};
            InvokeLoad(param);
        }

        /// <summary>
        /// Load the LabelFormats record stored in a stream.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load(Stream stream, string id)
        {
            object[] param = {id};
            // Reads the document from the given stream; the id is still passed as the key for the
            // record.
            InvokeLoad(stream, param);
        }

        /// <summary>
        /// Finds the LabelFormats record matching the specified key values.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Find(string id)
        {
            // Find takes the same single key as Load and uses the same key order.
            object[] param = {id};
            InvokeFind(param);
        }

        /// <summary>
        /// Determines whether the LabelFormats record matching the specified key values exists.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual bool Exists(string id)
        {
            object[] param = {id};
            return InvokeExists(param);
        }

        /// <summary>
        /// Saves the LabelFormats record.
        /// </summary>
        /// <exception cref="BusinessLogic.WarningException">Thrown when one or more warnings have been issued.</exception>
        /// <exception cref="BusinessLogic.UserException">Thrown when an user error has occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system error has occurred.</exception>
        public virtual void Save()
        {
            // Saves every table in the document, including LABEL_FORMAT_FIELD child rows.
            InvokeSave();
        }
        #endregion
        //--

        #region Public Table-Specific Methods ----

        public DataRow NewLabelFormatRow(string id)
        {
            // NewRow gives a detached row; it only takes part in a save after it has been added to
            // the table.
            DataRow newRow = (DataRow) base.Tables["LABEL_FORMAT"].NewRow();
    
            newRow["ID"] = id;
    
            // Adding the row stamps it as new, so the next save inserts it; a duplicate key fails
            // at this point or when saving.
            base.Tables["LABEL_FORMAT"].Rows.Add(newRow);
    
            return newRow;
        }

        /// <summary>
        /// The label format id has to match an existing or newly added LABEL_FORMAT row, because it
        /// is the parent key.
        /// </summary>
        public virtual DataRow NewLabelFormatFieldRow(string labelFormatID, string columnID)
        {
            DataRow newRow = (DataRow) base.Tables["LABEL_FORMAT_FIELD"].NewRow();
    
            newRow["LABEL_FORMAT_ID"] = labelFormatID;
            newRow["COLUMN_ID"] = columnID;
    
            base.Tables["LABEL_FORMAT_FIELD"].Rows.Add(newRow);
    
            return newRow;
        }
        
        #endregion
        //--
    }
}
