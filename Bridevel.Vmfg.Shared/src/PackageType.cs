using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// PackageType is the main business document to manage the PACKAGE_TYPE table.
    /// </summary>
    [Serializable()]
    public class PackageType : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor for serialization and for the default database instance.
        /// </summary>
        public PackageType() {}
        /// <summary>
        /// Binds the document to the named database instance used by every later call.
        /// </summary>
        public PackageType(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// The data document declares PACKAGE_TYPE and its related unit of measure.
        /// </summary>
        public override Type DataObjectType {get {return typeof(PackageTypesDataDocument);}}
        /// <summary>
        /// Must point at a component reporting the same data document type.
        /// </summary>
        public override Type ServicedComponentType {get {return typeof(PackageTypesServicedComponent);}}

        /// <summary>
        /// Browse the PackageTypes table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);}

        /// <summary>
        /// Browse the PackageTypes table.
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
        /// Read the PACKAGE_TYPE table row into the first row of default table: PackageTypes.
        /// </summary>
        public virtual void Load()
            {InvokeLoad();}

        /// <summary>
        /// Read the PACKAGE_TYPE table row into the first row of default table: PackageTypes.
        /// </summary>
        /// <param name="code">Load the PACKAGE_TYPE row with this value.</param>
        public virtual void Load(string code)
            {InvokeLoad(code);}

        /// <summary>
        /// Load the DataStore from a serialized stream.
        /// </summary>
        /// <param name="stream">Serialized DataStore stream.</param>
        /// <param name="code">Load the PACKAGE_TYPE row with this value.</param>
        public virtual void Load(Stream stream, string code)
            {InvokeLoad(stream, code);}

        /// <summary>
        /// Load the DataStore using the given record identity.
        /// </summary>
        /// <param name="recordIdentity">A record identity obtained from the CreateRecordIdentity() method.</param>
        public virtual void LoadByIdentity(string recordIdentity)
            {InvokeLoadByIdentity(recordIdentity);}

        /// <summary>
        /// Find rows in the PackageTypes table based on the arguments.
        /// </summary>
        /// <param name="code">Find the PACKAGE_TYPE row with this value.</param>
        public virtual void Find(string code)
            {InvokeFind(code);}

        /// <summary>
        /// Determine if a row in the PACKAGE_TYPE table already exists.
        /// </summary>
        /// <param name="code">Tests the existance of the PACKAGE_TYPE row with this value.</param>
        public virtual bool Exists(string code)
            {return InvokeExists(code);}

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
            {InvokeSave();}

        /// <summary>
        ///  Create a new row for the PACKAGE_TYPE table.
        /// </summary>
        /// <param name="code">Primary key (attribute #1) of the PACKAGE_TYPE table.</param>
        /// <returns>The new row of the PACKAGE_TYPE table.</returns>
        public DataRow NewPackageTypeRow(string code)
        {
            // The new row belongs to the PACKAGE_TYPE table of this DataStore and is written only
            // by Save.
            DataRow packageTypeRow;

            // NewRow uses the loaded schema, so the table must already be present.
            packageTypeRow = (DataRow)Tables["PACKAGE_TYPE"].NewRow();
            // CODE is the single key declared for the table.
            packageTypeRow["CODE"] = code;
            // Adding the row marks it as new, so Save inserts it.
            Tables["PACKAGE_TYPE"].Rows.Add(packageTypeRow);

            // Returned so the caller can fill UNIT_OF_MEASURE, which is checked against UNITS.
            return packageTypeRow;
        }
    }
}
