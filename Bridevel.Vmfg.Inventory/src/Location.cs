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
    /// Business component for manipulating Location business document.<para/>
    /// The lifetime of instances of this class is bound to activity and transaction lifetimes.
    /// </summary>
    [Serializable()]
    public class Location : BusinessDocument
    {
        //--
        #region Constructors ---------------------------

        public Location() : base()
        {
        }

        /// <summary>
        /// Passes the database instance name to the base document, so loads and saves use that
        /// instance rather than the default one.
        /// </summary>
        public Location(string databaseInstanceName) : base(databaseInstanceName)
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
            get { return typeof(LocationDataDocument); }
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
            get { return typeof(LocationServicedComponent); }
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
        /// Load the Location record.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load(string warehouseID, string locationID)
        {
            // The warehouse comes first because LOCATION is declared with the key order
            // WAREHOUSE_ID then ID.
            object[] param = {warehouseID, locationID};
            InvokeLoad(param);
        }

        /// <summary>
        /// Load the Location record stored in a stream.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Load(Stream stream, string warehouseID, string locationID)
        {
            // The key order is the same as in the plain Load, warehouse first and then location.
            object[] param = {warehouseID, locationID};
            InvokeLoad(stream, param);
        }

        /// <summary>
        /// Finds the Location record matching the specified key values.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual void Find(string warehouseID, string locationID)
        {
            // The warehouse comes first, matching the declared key order.
            object[] param = {warehouseID, locationID};
            InvokeFind(param);
        }

        /// <summary>
        /// Determines whether the Location record matching the specified key values exists.
        /// </summary>
        /// <exception cref="BusinessLogic.UserException">Thrown when a user-related error occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system-related error occurred.</exception>
        public virtual bool Exists(string warehouseID, string locationID)
        {
            // The warehouse comes first, matching the declared key order.
            object[] param = {warehouseID, locationID};
            return InvokeExists(param);
        }

        /// <summary>
        /// Saves the Location record.
        /// </summary>
        /// <exception cref="BusinessLogic.WarningException">Thrown when one or more warnings have been issued.</exception>
        /// <exception cref="BusinessLogic.UserException">Thrown when an user error has occurred.</exception>
        /// <exception cref="BusinessLogic.SystemException">Thrown when a system error has occurred.</exception>
        public virtual void Save()
        {
            InvokeSave();
        }
        #endregion

        #region Public Table-Specific Methods ----

        /// <summary>
        /// The parameters arrive as warehouse then location, but the location id goes into the ID
        /// column.
        /// </summary>
        public virtual DataRow NewLocationRow(string warehouseID, string locationID)
        {
            DataRow newRow = (DataRow) base.Tables["LOCATION"].NewRow();
    
            newRow["ID"] = locationID;
            newRow["WAREHOUSE_ID"] = warehouseID;
    
            base.Tables["LOCATION"].Rows.Add(newRow);
    
            return newRow;
        }

        #endregion

    }
}
