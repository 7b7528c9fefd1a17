using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for TermsDataDocument.
    /// </summary>
    /// <remarks>
    /// The TermsDataDocument declares all tables for the Terms DataSet.
    /// The business object (DataDocument) has all methods that return the standard dataset, based on the single-table
    /// parent (in which the PrimaryKey is defined); however, if you want, you can implement additional methods with
    /// strong-typed parameters, such as an enhanced Load method to get Terms with the
    /// specific primary key values as specified by your argument list.
    /// The method should call the Load method and pass it the key values (using the InvokeLoad method allows the
    /// changes you make to be made within the business object context).
    /// </remarks>
    public class TermsDataDocument : DataDocument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TermsDataDocument"/> class.
        /// </summary>
        public TermsDataDocument()
        {
        }

        /// <summary>
        /// Loaded in OnBeforeAll and read again in the save hooks to decide whether the SOA_REQD
        /// column is present.
        /// </summary>
        private ApplGlobal applGlobal;

        /// <summary>
        /// Called after the schema is loaded but before any data is read.
        /// </summary>
        protected override void OnBeforeAll()
        {
            base.OnBeforeAll();

            // ApplGlobal is added to disposables so its lifetime ends with this document, and it
            // must be loaded before its version is read.
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            disposables.Add(applGlobal);
            applGlobal.Load();

            TableDefinition termsTable = DeclareTable("VMFG", TableNames.TERMS, new string[] { "ID" });
            // SOA_REQD exists only from dataspace version 6.5.4 on. Every later use of it is
            // guarded by the same comparison.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                termsTable.AddColumn(ColumnNames.SOA_REQD, DataType.CheckBox);
            }

            // Instalments are a child of TERMS keyed on TERMS_ID and INST_NO, which
            // NewTermsInstRow relies on.
            termsTable.AddChildTable(TableNames.TERMS_INST, new string[] { "TERMS_ID", "INST_NO" });
        }

        /// <summary>
        /// Called after the data is successfully read.
        /// </summary>
        /// <remarks>This is a great place to put code to further refine the xml schema.</remarks>
        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);
            Bridevel.Data.DataColumn netType = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.NET_TYPE];
            netType.DefaultValue = "A";
            // I, for instalments, is allowed only as a net type and not as a discount type.
            netType.RangeList = "A,M,D,N,E,I";
            Bridevel.Data.DataColumn discType = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.DISC_TYPE];
            discType.DefaultValue = "A";
            discType.RangeList = "A,M,D,N,E";

            Bridevel.Data.DataColumn discPct = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.DISC_PERCENT];
            discPct.DefaultValue = 0;
            // The discount percent is limited to 0 through 100.
            discPct.RangeHigh = "100";
            discPct.RangeLow = "0";

            ((Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.DISC_DAYS]).DefaultValue = 0;
            Bridevel.Data.DataColumn freightTerms = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.FREIGHT_TERMS];
            freightTerms.DefaultValue = "B";
            freightTerms.RangeList = "B,P,C";

            Bridevel.Data.DataColumn activeFlag = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.ACTIVE_FLAG];
            activeFlag.DefaultValue = "Y";
            activeFlag.RangeList = "Y,N";

            Bridevel.Data.DataColumn endOfMonth = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.END_OF_MONTH];
            endOfMonth.DefaultValue = "N";
            endOfMonth.RangeList = "N,Y";

            Bridevel.Data.DataColumn vatOnFirstInst = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.VAT_ON_FIRST_INST];
            vatOnFirstInst.DefaultValue = "N";
            vatOnFirstInst.RangeList = "N,Y";

            Bridevel.Data.DataColumn periodType = (Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS].Columns[ColumnNames.PERIOD_TYPE];
            periodType.DefaultValue = "D";
            periodType.RangeList = "D,W,M";

            ((Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS_INST].Columns[ColumnNames.INST_PERCENT]).DefaultValue = 0;
            ((Bridevel.Data.DataColumn)dataSet.Tables[TableNames.TERMS_INST].Columns[ColumnNames.PERIOD]).DefaultValue = 1;
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            // skip the Global Financials check if we are syncing Terms
            object isSyncingProp = dataSet.ExtendedProperties["SYNCHRONIZING"];
            // A missing SYNCHRONIZING property is treated as not synchronising, so the Global
            // Financials block still applies.
            if ((isSyncingProp == null) || (!(bool)isSyncingProp))
            {
                // do not save if GlobalFinancials is installed
                if (Vmfg.Shared.Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
                {
                    throw new UserException(this, Errors.GlobalFinInstalledSaveNotAllowed, typeof(Terms).Name);
                }
            }

            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (DataRow row in dataSet.Tables[TableNames.TERMS].Rows)
                {
                    if (row.IsDeleted)
                    {
                        SoaCodeList soaCodeList = new SoaCodeList(DatabaseInstanceName);
                        // A deleted row's key can only be read from its original values. The code
                        // list entry is removed before the terms row itself is deleted.
                        soaCodeList.Load("PaymentTerm", "Dorveren", row.ToOrigString(ColumnNames.ID));
                        if (soaCodeList.Rows.Count != 0)
                        {
                            soaCodeList.Row.Delete();
                        }
                        soaCodeList.Save();
                    }
                    else if (Vmfg.Shared.Helpers.DocumentIsModifed(row))
                    {
                        // Setting this flag before the save is what makes OnAfterSave push the row
                        // to the code list.
                        row[ColumnNames.SOA_REQD] = true;
                    }
                }
            }
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            // we need to add or update code list rows in the SFW_SOACODELIST table
            // with the check box column SOA_REQD is true
            if (CompareDataspaceVersions(((BusinessObject)applGlobal).DataspaceVersion, "6.5.4") >= 0)
            {
                foreach (DataRow row in dataSet.Tables[TableNames.TERMS].Rows)
                {
                    if (! row.IsDeleted && row.ToBoolean(ColumnNames.SOA_REQD))
                    {
                        SoaCodeList soaCodeList = new SoaCodeList(DatabaseInstanceName);
                        // This runs after the save, so a new terms row exists by the time its code
                        // list entry is added. Only the description is copied on update.
                        soaCodeList.Load("PaymentTerm", "Dorveren", row.ToString(ColumnNames.ID));
                        if (soaCodeList.Rows.Count == 0)
                        {
                            // add the new row
                            DataRow newRow = soaCodeList.NewSoaCodeListRow("PaymentTerm", "Dorveren", row.ToString(ColumnNames.ID));
                            newRow[ColumnNames.CODE_NAME] = row.ToString(ColumnNames.ID);
                            newRow[ColumnNames.CODE_DESC] = row.ToString(ColumnNames.DESCRIPTION);
                            newRow[ColumnNames.STATUS] = "OPEN";
                            newRow[ColumnNames.READ_ONLY] = "Y";
                        }
                        else
                        {
                            // update the row
                            soaCodeList.Row[ColumnNames.CODE_DESC] = row.ToString(ColumnNames.DESCRIPTION);
                        }
                        soaCodeList.Save();
                    }
                }
            }

            // confirm that all the installments sum up to 1.0 (or 100.00 percent)
            if (dataSet.Tables[TableNames.TERMS_INST].Rows.Count == 0)
            {
                return;
            }

            decimal installmentSum = 0M;
            foreach (DataRow row in dataSet.Tables[TableNames.TERMS_INST].Rows)
            {
                if (!row.IsDeleted)
                {
                    installmentSum += row.ToDecimal(ColumnNames.INST_PERCENT);
                }
            }

            // The instalments are stored as fractions. For example, 0.50, 0.30 and 0.20 sum to
            // 1.00 and pass, while 0.50 and 0.49 throw. Because this runs after the save, whether
            // the save is undone depends on the caller's transaction.
            if (installmentSum != 1.00M)
            {
                throw new UserException(this, Errors.TermsInstallmentPctMustBe100);
            }
        }
    }
}
