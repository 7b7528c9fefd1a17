using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Language is the main business document to manage the LANGUAGE table.
    /// </summary>
    public class Language : BusinessDocument
    {
        /// <summary>
        /// Parameterless constructor for the default database instance.
        /// </summary>
        public Language() {}
        /// <summary>
        /// Binds the document to the named database instance used by every later call.
        /// </summary>
        public Language(string databaseInstanceName) : base(databaseInstanceName) {}

        /// <summary>
        /// The data document sets column lengths on load.
        /// </summary>
        public override Type DataObjectType {get {return typeof(LanguageDataDocument);}}
        /// <summary>
        /// Must point at a component reporting the same data document type.
        /// </summary>
        public override Type ServicedComponentType {get {return typeof(LanguageServicedComponent);}}

        /// <summary>
        /// Browse the Languages table.
        /// </summary>
        /// <param name="columnNames">Select this comma delimited list of column names and return a DataSet.</param>
        /// <param name="searchCondition">Search condition or "" if no search condition desired.</param>
        /// <param name="sortColumns">List of columns to use in the ORDER BY clause or "" if no sorting required.</param>
        /// <returns>A DataSet of the retrieved rows.</returns>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
            {return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);}

        /// <summary>
        /// Browse the Languages table.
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
        /// Read the LANGUAGE table row into the first row of default table: Languages.
        /// </summary>
        public virtual void Load()
            {InvokeLoad();}

        /// <summary>
        /// Read the LANGUAGE table row into the first row of default table: Languages.
        /// </summary>
        /// <param name="languageID">Load the LANGUAGE row with this value.</param>
        public virtual void Load(string languageID)
            {InvokeLoad(languageID);}

        /// <summary>
        /// Load the DataStore from a serialized stream.
        /// </summary>
        /// <param name="stream">Serialized DataStore stream.</param>
        /// <param name="languageID">Load the LANGUAGE row with this value.</param>
        public virtual void Load(Stream stream, string languageID)
            {InvokeLoad(stream, languageID);}

        /// <summary>
        /// Find rows in the Languages table based on the arguments.
        /// </summary>
        /// <param name="languageID">Find the LANGUAGE row with this value.</param>
        public virtual void Find(string languageID)
            {InvokeFind(languageID);}

        /// <summary>
        /// Determine if a row in the LANGUAGE table already exists.
        /// </summary>
        /// <param name="languageID">Tests the existance of the LANGUAGE row with this value.</param>
        public virtual bool Exists(string languageID)
            {return InvokeExists(languageID);}

        /// <summary>
        /// Save the contents of the DataStore to the database.
        /// </summary>
        public virtual void Save()
            {InvokeSave();}

        /// <summary>
        ///  Create a new row for the LANGUAGE table.
        /// </summary>
        /// <param name="languageID">Primary key (attribute #1) of the LANGUAGE table.</param>
        /// <returns>The new row of the LANGUAGE table.</returns>
        public DataRow NewLanguageRow(string languageID)
        {
            // The new row belongs to the LANGUAGE table of this DataStore and is written only by
            // Save.
            DataRow languageRow;

            // NewRow uses the loaded schema, including the lengths set in OnAfterLoad.
            languageRow = (DataRow)Tables["LANGUAGE"].NewRow();
            // ID is limited to 2 characters once the table is loaded.
            languageRow["ID"] = languageID;
            // Adding the row marks it as new, so Save inserts it.
            Tables["LANGUAGE"].Rows.Add(languageRow);

            // Returned so the caller can fill DESCRIPTION, limited to 20 characters.
            return languageRow;
        }
    }
}
