/*
 * Business document for VMDI layouts, bound to VmdiLayoutDataDocument and
 * VmdiLayoutServicedComponent. It passes browse, load, find, exists and save calls to the
 * inherited Invoke methods. It also builds rows for each level of the layout tree: the layout
 * itself, its tables, the data columns under each table, and its associations. A layout is
 * identified by key, version and direction. Each child-row method copies those three values into
 * its LAYOUT_ columns, so callers must pass the same values as the parent layout for the rows to
 * belong to it.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a business document class.
    /// </summary>
    [Serializable]
    internal class VmdiLayout : BusinessDocument
    {
        #region Public Constructors

        public VmdiLayout() { }
        public VmdiLayout(string databaseInstanceName) : base(databaseInstanceName) { }

        #endregion

        #region Public Properties

        public override Type DataObjectType { get { return typeof(VmdiLayoutDataDocument); } }
        public override Type ServicedComponentType { get { return typeof(VmdiLayoutServicedComponent); } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Unpaged browse, the same as the paged overload with startRecord and maxRecords both
        /// passed as 0.
        /// </summary>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

        public virtual void Load() { InvokeLoad(); }
        /// <summary>
        /// The three arguments form the VMDI_LAYOUT key and must be given in the order key,
        /// version, direction.
        /// </summary>
        public virtual void Load(string key, string version, string direction) { InvokeLoad(key, version, direction); }
        public virtual void Load(Stream stream, string key, string version, string direction) { InvokeLoad(stream, key, version, direction); }
        public virtual void LoadByIdentity(string recordIdentity) { InvokeLoadByIdentity(recordIdentity); }
        public virtual void Find(string key, string version, string direction) { InvokeFind(key, version, direction); }
        public virtual bool Exists(string key, string version, string direction) { return InvokeExists(key, version, direction); }

        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Adds the top-level layout row. Nothing is written until Save runs.
        /// </summary>
        public DataRow NewVmdiLayoutRow(string key, string version, string direction)
        {
            DataRow newRow = (DataRow)Tables["VMDI_LAYOUT"].NewRow();
            newRow["KEY"] = key;
            newRow["VERSION"] = version;
            newRow["DIRECTION"] = direction;
            Tables["VMDI_LAYOUT"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Adds a VMDI_TABLE row under the layout named by key, version and direction. Segment type
        /// and table name complete its key.
        /// </summary>
        public DataRow NewVmdiTableRow(string key, string version, string direction, string segmentType, string tableName)
        {
            DataRow newRow = (DataRow)Tables["VMDI_TABLE"].NewRow();
            newRow["LAYOUT_KEY"] = key;
            newRow["LAYOUT_VERSION"] = version;
            newRow["LAYOUT_DIRECTION"] = direction;
            newRow["SEGMENT_TYPE"] = segmentType;
            newRow["TABLE_NAME"] = tableName;
            Tables["VMDI_TABLE"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// This overload adds to VMDI_DATA rather than VMDI_TABLE. The extra column name, together
        /// with the five table-level values, keys one data column under its VMDI_TABLE row.
        /// </summary>
        public DataRow NewVmdiTableRow(string key, string version, string direction, string segmentType, string tableName, string columnName)
        {
            DataRow newRow = (DataRow)Tables["VMDI_DATA"].NewRow();
            newRow["LAYOUT_KEY"] = key;
            newRow["LAYOUT_VERSION"] = version;
            newRow["LAYOUT_DIRECTION"] = direction;
            newRow["SEGMENT_TYPE"] = segmentType;
            newRow["TABLE_NAME"] = tableName;
            newRow["COLUMN_NAME"] = columnName;
            Tables["VMDI_DATA"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Adds a VMDI_ASSOC row. SEGMENT_TYPE is set here, but the VMDI_ASSOC key declared in
        /// VmdiLayoutDataDocument consists of the layout columns, TABLE_NAME and TABLE_KEY.
        /// </summary>
        public DataRow NewVmdiAssocRow(string key, string version, string direction, string segmentType, string tableName, string tableKey)
        {
            DataRow newRow = (DataRow)Tables["VMDI_ASSOC"].NewRow();
            newRow["LAYOUT_KEY"] = key;
            newRow["LAYOUT_VERSION"] = version;
            newRow["LAYOUT_DIRECTION"] = direction;
            newRow["SEGMENT_TYPE"] = segmentType;
            newRow["TABLE_NAME"] = tableName;
            newRow["TABLE_KEY"] = tableKey;
            Tables["VMDI_ASSOC"].Rows.Add(newRow);
            return newRow;
        }

        #endregion
    }

    
}
