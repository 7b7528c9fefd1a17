/*
 * Declares the VMFG VAT table, keyed on CODE and EFFECTIVE_DATE, with two lookups into ACCOUNT,
 * and checks VAT rows during a save. OnBeforeSave looks at the whole data set and refuses the save
 * while Global Financials is installed, unless the set is flagged as synchronizing. OnSaveRow
 * checks and fills each VAT row column by column.
 */
using System;
using Bridevel.Vmfg;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a data document class.
    /// </summary>
    public class VatDataDocument : DataDocument
    {
        #region Public Constructors

        public VatDataDocument()
        {
            var vatTable = DeclareTable("VMFG", "VAT", new string[] {"CODE", "EFFECTIVE_DATE"});
            // The tax account column must match an ACCOUNT.ID, and a value with no match is
            // reported under the GLAcctIDNotFound message name.
            RelatedTableDefinition taxGlAcctIdRelated = vatTable.AddRelatedTable("TAX_GL_ACCT_ID", "VMFG", "ACCOUNT");
            taxGlAcctIdRelated.NotFoundErrorMessageName = "GLAcctIDNotFound";
            taxGlAcctIdRelated.ParentColumnNames = CreateStringArray("TAX_GL_ACCT_ID");
            taxGlAcctIdRelated.KeyColumnNames = CreateStringArray("ID");
            // The receivable tax account gets the same ACCOUNT lookup and message through its own
            // column.
            RelatedTableDefinition taxRcvGlAcctIdRelated = vatTable.AddRelatedTable("TAX_RCV_GL_ACCT_ID", "VMFG", "ACCOUNT");
            taxRcvGlAcctIdRelated.NotFoundErrorMessageName = "GLAcctIDNotFound";
            taxRcvGlAcctIdRelated.ParentColumnNames = CreateStringArray("TAX_RCV_GL_ACCT_ID");
            taxRcvGlAcctIdRelated.KeyColumnNames = CreateStringArray("ID");
        }

        #endregion

        #region Public Methods

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);

            // Only VAT rows are checked; rows of any other table pass through after the base call.
            if (tableName == "VAT")
            {
                // Checks run only for columns present in the row's table, so a column missing from
                // the loaded schema is neither checked nor defaulted.
                foreach (DataColumn col in dataRow.Table.Columns)
                {
                    switch (col.ColumnName)
                    {
                        // A null tax percent is an error, whereas a null receivable percent just
                        // defaults to 0.
                        case "TAX_PERCENT":
                            if (dataRow.IsNewOrModified && dataRow.IsNull(col.ColumnName))
                                throw new UserException(this, "MustSupplyTaxPercent");
                            break;
                        case "TAX_RCV_PERCENT":
                            if (dataRow.IsNewOrModified && dataRow.IsNull(col.ColumnName))
                            {
                                dataRow[col.ColumnName] = 0;
                            }
                            break;
                    }

                    // This second pass runs after the null pass. A null TAX_PERCENT has already
                    // thrown, and TAX_RCV_PERCENT is already 0 rather than null when it is
                    // converted.
                    switch (col.ColumnName)
                    {
                        case "TAX_PERCENT":
                            // Zero passes and only values below 0 are rejected; for example, -5
                            // throws VatTaxPercentPositive.
                            if (dataRow.IsNewOrModified && dataRow.ToDecimal(col.ColumnName) < 0)
                                throw new UserException(this, "VatTaxPercentPositive");
                            break;
                        case "TAX_RCV_PERCENT":
                            if (dataRow.IsNewOrModified && dataRow.ToDecimal(col.ColumnName) < 0)
                                throw new UserException(this, "VatTaxRcvPercentPositive");
                            break;
                        case "EFFECTIVE_DATE":
                            // A row gets today's date only when its date is null.
                            if (dataRow.IsNull(col.ColumnName))
                            {
                                // DateTime.Today has no time part, so a row saved at 15:30 gets
                                // midnight of that day.
                                dataRow["effective_date"] = DateTime.Today;
                            }
                            break;
                        default: break;
                    }

                }
            }
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            // Normal saves carry no flag. Only a stored true skips the Global Financials check
            // below.
            object syncing = dataSet.ExtendedProperties["SYNCHRONIZING"];
            if (syncing == null || !(bool)syncing)
            {
                // While Global Financials is installed, VAT changes from this document are
                // refused, and the error names the Vat type.
                if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
                {
                    throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", typeof(Vat).Name);
                }
            }
        }

        #endregion

    }
}
