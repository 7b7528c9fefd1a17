using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for Unit.  This class is used to manage units of measure.
    /// </summary>
    [Serializable]
    public class Unit : BusinessDocument
    {
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                // UnitsDataDocument supplies the UNITS table that NewUnitsRow writes to.
                return typeof(UnitsDataDocument);
            }
        }

        /// <summary>
        /// The ServicedComponent class for the business object.
        /// </summary>
        public override Type ServicedComponentType
        {
            get
            {
                return typeof(UnitsServicedComponent);
            }
        }

        /// <summary>
        /// Create a new instance of the Unit class.
        /// </summary>
        /// <remarks>
        /// You would use this method directly only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        public Unit()
        {
        }

        /// <summary>
        /// Create a new instance of the Unit class and
        /// set database name.
        /// </summary>
        /// <remarks>
        /// You would use this method only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        /// <param name="databaseInstanceName">The name of the database instance.</param>
        public Unit(string databaseInstanceName) :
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
        /// <remarks>Override this version of Load if the primary key is multiple columns.</remarks>
        public virtual void Load()
        {
            // The key is left to the base class. Use Load(unit_of_measure) to select a single
            // unit.
            InvokeLoad();
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// </summary>
        /// <param name="unit_of_measure">The identifier of the unit of measure.</param>
        /// <remarks>Pass the primary key value in the name of the first argument (key1) in the "unit_of_measure" location.
        /// Using the InvokeLoad method allows any Custom Code to be called within context of the BusinessObject
        /// (instead of the DataObject)</remarks>
        public virtual void Load(string unit_of_measure)
        {
            InvokeLoad(unit_of_measure);
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// Stream it into or out of the specified stream.
        /// </summary>
        /// <param name="stream">The stream the method will use to send or receive the object.</param>
        /// <remarks>Use this when the data will go between tiers Or when directly streaming xml to/from another application,
        /// although you could use the XmlReader.</remarks>
        /// <param name="unit_of_measure">The identifier of the unit of measure.</param>
        public virtual void Load(Stream stream, string unit_of_measure)
        {
            InvokeLoad(stream, unit_of_measure);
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
        /// <param name="unit_of_measure">The identifier of the unit of measure.</param>
        /// <remarks>Pass the primary key value in the name of the "unit_of_measure" (key1) argument.
        /// Using the InvokeFind method allows any Custom Code to be called within context of the BusinessObject
        /// (instead of the DataObject)</remarks>
        public virtual void Find(string unit_of_measure)
        {
            InvokeFind(unit_of_measure);
        }

        /// <summary>
        /// Test to see if a record exists with the specified columns.
        /// </summary>
        /// <param name="unit_of_measure">The identifier of the unit of measure.</param>
        /// <remarks>Pass the primary key value in the name of the "unit_of_measure" (key1) argument.
        /// Using the InvokeExists method allows any Custom Code to be called within context of the BusinessObject
        /// (instead of the DataObject)</remarks>
        public virtual bool Exists(string unit_of_measure)
        {
            return InvokeExists(unit_of_measure);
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
        /// Add a new record to the UNITS table with the given data.
        /// </summary>
        /// <param name="unit">The unit being adding.</param>
        /// <returns>The new UNITS row.</returns>
        public DataRow NewUnitsRow(string unit)
        {
            DataRow row = (DataRow)base.Tables[TableNames.UNITS].NewRow();

            // UNIT_OF_MEASURE is filled before the row is added so that the key is present when
            // the row joins the table.
            row[ColumnNames.UNIT_OF_MEASURE] = unit;

            base.Tables[TableNames.UNITS].Rows.Add(row);

            return row;
        }
    }
}
