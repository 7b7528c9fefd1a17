/*
 * Carries natural-account changes into Account records. The document declares a NATURAL_ACCOUNT
 * table with ACCOUNT child rows, both marked as metadata. OnBeforeAll loads the application
 * globals first, because the save logic reads the dataspace version and system currency from them.
 * After a save on dataspace 6.5.1 or later with no ACCOUNT rows, it deactivates the matching
 * accounts; otherwise it creates or updates one Account per ACCOUNT row. A true SYNCHRONIZING
 * extended property is copied onto each Account's DataSet before that account is saved.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// ExchangeNaturalAccount data document.
    /// </summary>
    internal class ExchangeNaturalAccountDataDocument : DataDocument
    {
        /// <summary>
        /// Created, registered in disposables and loaded in OnBeforeAll. OnAfterSave and
        /// DeactivateAccount read it, so they depend on OnBeforeAll having run first.
        /// </summary>
        Bridevel.Vmfg.Shared.ApplGlobal applGlobal;

        public ExchangeNaturalAccountDataDocument()
        {
            TableDefinition exchangeNaturalAccountTable = DeclareTable("VMFG", "NATURAL_ACCOUNT", new string[] {"ENTITY_ID","NATURAL_ACCOUNT_ID"});
            exchangeNaturalAccountTable.AddColumn("ENTITY_ID", typeof(string));
            exchangeNaturalAccountTable.AddColumn("NATURAL_ACCOUNT_ID", typeof(string));
            exchangeNaturalAccountTable.IsMetaData = true;

            TableDefinition accountTable = exchangeNaturalAccountTable.AddChildTable("ACCOUNT", new string[] { "ENTITY_ID", "NATURAL_ACCOUNT_ID", "ID" });

            accountTable.AddColumn("ID", typeof(string));
            accountTable.AddColumn("ENTITY_ID", typeof(string));
            accountTable.AddColumn("NATURAL_ACCOUNT_ID", typeof(string));
            accountTable.AddColumn("DESCRIPTION", typeof(string));
            accountTable.AddColumn("TYPE", typeof(string));
            accountTable.AddColumn("SUMMARY_ACCOUNT", typeof(string));
            accountTable.AddColumn("REVALUE", typeof(string));
            accountTable.AddColumn("ACTIVE_FLAG", typeof(string));

            accountTable.IsMetaData = true;
        }

        #region  Events
        protected override void OnBeforeAll()
        {
            base.OnBeforeAll();
            applGlobal = new ApplGlobal(databaseInstanceName);
            disposables.Add(applGlobal);
            applGlobal.Load();
        }

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);
            // With exactly two key values, a NATURAL_ACCOUNT row is built from the entity and the
            // natural account ID. AcceptChanges marks that row as unchanged rather than added.
            // With any other key count, the DataSet is left as loaded.
            if (keyValues.Length == 2)
            {
                DataRow naturalAccountRow = (DataRow)dataSet.Tables["NATURAL_ACCOUNT"].NewRow();

                naturalAccountRow["ENTITY_ID"] = keyValues[0];
                naturalAccountRow["NATURAL_ACCOUNT_ID"] = keyValues[1];

                dataSet.Tables["NATURAL_ACCOUNT"].Rows.Add(naturalAccountRow);
                dataSet.AcceptChanges();
            }
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            // A CompareDataspaceVersions result of 0 or more means the dataspace is at or past the
            // given version. Before 6.5.1, an empty ACCOUNT table leads to the else branch, whose
            // loop then does nothing.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.1") >= 0 && dataSet.Tables["ACCOUNT"].Rows.Count == 0)
            {
                DeactivateAccount(dataSet);
            }
            else
            {
                using (Account account = new Account(
databaseInstanceName))
                {
                    foreach (Bridevel.Data.DataRow glRow in dataSet.Tables["ACCOUNT"].Rows)
                    {
                        string headerkey = glRow.ToString("ID");
                        account.Load(headerkey);

                        // The account's existing ACCOUNT row is edited, or a new row is created
                        // with NewAccountRow. Quotes in the ID are doubled for the filter
                        // expression, so A'B becomes 'A''B'.
                        DataRow accountRow = account.Exists(headerkey) ? ((Bridevel.Data.DataTable)((Bridevel.BusinessLogic.BusinessObject)account).DataSet.Tables["ACCOUNT"]).SelectRow("ID='" + headerkey.Replace("'", "''") + "'") : account.NewAccountRow(headerkey);
                        accountRow["DESCRIPTION"] = glRow["DESCRIPTION"];
                        accountRow["TYPE"] = glRow["TYPE"];
                        accountRow["SUMMARY_ACCOUNT"] = glRow["SUMMARY_ACCOUNT"];
                        accountRow["REVALUE"] = glRow["REVALUE"];
                        object synchronizing = glRow.Table.DataSet.ExtendedProperties["SYNCHRONIZING"];
                        if (synchronizing != null && (bool)synchronizing)
                        {
                            //GlobalFinancials will set property 'synchronizing' to Business Object to true
                            accountRow.Table.DataSet.ExtendedProperties["SYNCHRONIZING"] = true;
                        }

                        // A blank CURRENCY_ID is filled with the entity's functional currency from
                        // 7.1.0 on, and with the system currency before that. A currency that is
                        // already set is kept.
                        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
                        {
                            if (accountRow.ToString("CURRENCY_ID") == string.Empty)
                            {
                                accountRow["CURRENCY_ID"] = GetEntityCurrency(glRow.ToString("ENTITY_ID"));
                            }
                        }
                        else
                        {
                            if (accountRow.ToString("CURRENCY_ID") == string.Empty)
                            {
                                accountRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
                            }
                        }
                        // ACTIVE_FLAG is copied only from 6.5.1 on, and only when the source value
                        // is not null.
                        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.1") >= 0 && glRow.IsNotNull("ACTIVE_FLAG"))
                        {
                            accountRow["ACTIVE_FLAG"] = glRow["ACTIVE_FLAG"];
                        }
                        // One save is made per ACCOUNT row, inside the loop.
                        account.Save();
                    }
                }
            }
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Sets ACTIVE_FLAG to "N" on the Account for each NATURAL_ACCOUNT row. For deleted rows,
        /// the keys are read from their original values. Accounts that do not exist are skipped.
        /// </summary>
        private void DeactivateAccount(DataSet dataSet)
        {
            DataTable accountingEntityTable = null;
            //in 7.1, the Name and ID pairs in VMFG.ACCOUNTING_ENTITY can
            //be passed independently using Character Code Mapping XSLT or
            //Shared Data Manager.  In that situation, we'll blindly search
            //for the entity ID and table counts, etc... might get confused.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                using (Vmfg.Shared.GeneralQuery entityQuery = new Vmfg.Shared.GeneralQuery(databaseInstanceName))
                {
                    entityQuery.Prepare("ACCOUNTING_ENTITY", "select ID from VMFG.ACCOUNTING_ENTITY");
                    entityQuery.Execute();
                    accountingEntityTable = (DataTable)entityQuery.Tables["ACCOUNTING_ENTITY"];
                }
            }
            // From 7.1.0 with several entities, nothing is deactivated; with exactly one entity,
            // only rows for that entity are handled. Before 7.1.0, no entity filter applies.
            if (accountingEntityTable != null && accountingEntityTable.Rows.Count > 1)
            {
                return;
            }
            using (Account account = new Account(databaseInstanceName))
            {
                foreach (Bridevel.Data.DataRow glRow in dataSet.Tables["NATURAL_ACCOUNT"].Rows)
                {
                    string headerkey = (!glRow.IsDeleted) ? glRow.ToString("NATURAL_ACCOUNT_ID") : glRow.ToOrigString("NATURAL_ACCOUNT_ID");
                    string entityID = (!glRow.IsDeleted) ? glRow.ToString("ENTITY_ID") : glRow.ToOrigString("ENTITY_ID");
                    if ((accountingEntityTable != null && accountingEntityTable.Rows.Count == 1 && entityID != ((DataRow)accountingEntityTable.Rows[0]).ToString("ID")))
                    {
                        continue;
                    }
                    if (!account.Exists(headerkey))
                    {
                        continue;
                    }
                    account.Load(headerkey);
                    // Only the first ACCOUNT row of the loaded account is changed.
                    DataRow accountRow = (DataRow)((Bridevel.BusinessLogic.BusinessObject)account).DataSet.Tables["ACCOUNT"].Rows[0];
                    object synchronizing = glRow.Table.DataSet.ExtendedProperties["SYNCHRONIZING"];
                    if (synchronizing != null && (bool)synchronizing)
                    {
                        //GlobalFinancials will set property 'synchronizing' to Business Object to true
                        accountRow.Table.DataSet.ExtendedProperties["SYNCHRONIZING"] = true;
                    }
                    accountRow["ACTIVE_FLAG"] = "N";
                    account.Save();
                }
            }
        }

        /// <summary>
        /// Returns the functional currency from the first row of the entity lookup.
        /// </summary>
        private string GetEntityCurrency(string entityID)
        {
            using (Bridevel.Vmfg.Shared.GeneralQuery generalQuery = new Bridevel.Vmfg.Shared.GeneralQuery(databaseInstanceName))
            {
                generalQuery.Prepare("ENTITY_CURRENCY", "select FUNCTIONAL_CURRENCY_ID from VMFG.ACCOUNTING_ENTITY where ID = ?");
                generalQuery.Parameters[0] = entityID;
                generalQuery.Execute();
                return ((Bridevel.Data.DataRow)generalQuery.Tables[0].Rows[0]).ToString("FUNCTIONAL_CURRENCY_ID");
            }
        }

        #endregion
    }
}
