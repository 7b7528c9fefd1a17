using System;
using System.IO;
using System.Xml;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for Terms.
    /// </summary>
    public class Terms : BusinessDocument
    {
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                return typeof(TermsDataDocument);
            }
        }

        /// <summary>
        /// The ServicedComponent class for the business object.
        /// </summary>
        public override Type ServicedComponentType
        {
            get
            {
                return typeof(TermsServicedComponent);
            }
        }

        /// <summary>
        /// Create a new instance of the Terms class.
        /// </summary>
        /// <remarks>
        /// You would use this method directly only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        public Terms()
        {
        }

        /// <summary>
        /// Create a new instance of the Terms class and
        /// set database name.
        /// </summary>
        /// <remarks>
        /// You would use this method only if you are doing a "client-side" implementation
        /// to run the object without using a VMFG server.  Otherwise, VMFG will instantiate an
        /// instance of your class and set DatabaseInstanceName.
        /// </remarks>
        /// <param name="databaseInstanceName">The name of the database instance.</param>
        public Terms(string databaseInstanceName) :
            base(databaseInstanceName)
        {
        }

        /// <summary>
        /// Called before a column value changes.  Rejects changes to day and date
        /// columns that do not apply to the selected terms type.
        /// </summary>
        protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
        {
            // don't do anything if we are performing a sync. 
            // usually the source data is the one that controls
            // the values in its dependent columns, but in this
            // case the destination data determines the value
            // in certain columns
            if ((bool)dataSet.ExtendedProperties["SYNCHRONIZING"])
            {
                // While synchronising, the incoming values are taken as they are, and neither the
                // protection checks below nor the base handler run.
                return;
            }

            // call the base class to see if we are about to change a date
            // to EMPTY DATE (indicating that this change was made by the
            // user and not by the automatic formulas)
            base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

            // An empty string means no column is protected. Only the switch below can set it to a
            // column name.
            string columnProtected = "";
            string netType = "";
            string discType = "";

            // The checks use the row's current type values, so a type change must be made before
            // the matching day or date column is set.
            if (tableName == "TERMS")
            {
                netType = dataRow.ToString("NET_TYPE");
                discType = dataRow.ToString("DISC_TYPE");

                switch (columnName)
                {
                    // Day counts may be edited only for types A, N, E and M. Any other type, such
                    // as D or I, rejects the change.
                    case "NET_DAYS":
                        if (netType != "A" && netType != "N" && netType != "E" && netType != "M")
                            columnProtected = columnName;
                        break;
                    case "DISC_DAYS":
                        if (discType != "A" && discType != "N" && discType != "E" && discType != "M")
                            columnProtected = columnName;
                        break;
                    // A fixed date may be edited only when the type is D.
                    case "NET_DATE":
                        if (netType != "D")
                            columnProtected = columnName;
                        break;
                    case "DISC_DATE":
                        if (discType != "D")
                            columnProtected = columnName;
                        break;
                }
            }

            // throw the exception if the developer has attempted to change a protected column
            if (columnProtected.Length > 0)
            {
                // The exception stops the column change, so the proposed value never reaches the
                // row.
                throw new UserException(this, "ColumnProtected", columnProtected);
            }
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
            // Zero start and zero max are passed through to mean no paging.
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
        /// <param name="termsID">The Terms ID.</param>
        public virtual void Load(string termsID)
        {
            InvokeLoad(termsID);
        }

        /// <summary>
        /// Initialize the document with the record that matches the primary key.
        /// Stream it into or out of the specified stream.
        /// </summary>
        /// <param name="stream">The stream the method will use to send or receive the object.</param>
        /// <remarks>Use this when the data will go between tiers Or when directly streaming xml to/from another application,
        /// although you could use the XmlReader.</remarks>
        /// <param name="termsID">The Terms ID.</param>
        public virtual void Load(Stream stream, string termsID)
        {
            InvokeLoad(stream, termsID);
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
        /// <param name="termsID">The Terms ID.</param>
        public virtual void Find(string termsID)
        {
            InvokeFind(termsID);
        }

        /// <summary>
        /// Test to see if a record exists with the specified columns.
        /// </summary>
        /// <param name="termsID">The Terms ID.</param>
        public virtual bool Exists(string termsID)
        {
            return InvokeExists(termsID);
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
        /// Add a new record to the TERMS table with the given data.
        /// </summary>
        /// <param name="termsID">The value for the Terms ID.</param>
        /// <returns>The new TERMS row.</returns>
        public DataRow NewTermsRow(string termsID)
        {
            // The row is added to the table before it is returned, so the caller only fills in the
            // remaining columns.
            DataRow row = (DataRow)base.Tables[TableNames.TERMS].NewRow();

            row["ID"] = termsID;

            base.Tables[TableNames.TERMS].Rows.Add(row);

            return row;
        }

        /// <summary>
        /// Add a new record to the TERMS_INST table with the given data.
        /// </summary>
        /// <param name="termsID">The value for the Terms ID.</param>
        /// <returns>The new TERMS_INST row.</returns>
        public DataRow NewTermsInstRow(string termsID)
        {
            // Rows.Find uses the TERMS primary key, so the parent terms row must already be in
            // this document.
            DataRow row = (DataRow)base.Tables[TableNames.TERMS].Rows.Find(termsID);
            if (row == null)
            {
                throw new UserException(this, Errors.TermsNotFound, termsID);
            }

            if (row.ToString(ColumnNames.NET_TYPE) != "I")
            {
                throw new UserException(this, Errors.TermsNotInstallment);
            }

            // find the highest installment number in the child rows
            int maxInstNo = 0;
            // Numbering starts at 1 when there are no child rows, and otherwise goes one past the
            // highest. Existing numbers 1, 2 and 5 give a new INST_NO of 6, and gaps are never
            // filled.
            foreach (DataRow childTermsInstRow in row.GetChildRows(ChildRelationNames.TERMS_INST))
            {
                maxInstNo = System.Math.Max(maxInstNo, childTermsInstRow.ToInt32("INST_NO"));
            }

            // create a new child row with the next INST_NO after the highest one
            // and insert the child row into the list
            DataRow childRow = (DataRow)base.Tables[TableNames.TERMS_INST].NewRow();
            // TERMS_ID and INST_NO together are the child key declared in TermsDataDocument, so
            // both are set before the row is added.
            childRow["TERMS_ID"] = termsID;
            childRow["INST_NO"] = maxInstNo + 1;
            base.Tables[TableNames.TERMS_INST].Rows.Add(childRow);

            return childRow;
        }
    }
}
