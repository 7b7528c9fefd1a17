/*
 * Presents a natural account of an accounting entity as a business document. Load and Save go
 * through ExchangeNaturalAccountDataDocument, which builds the header row from the two keys and
 * pushes the account rows into Account after a save. Browse is built locally from the text of the
 * search condition.
 */
using System;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// ExchangeNaturalAccount business document.
    /// </summary>
    [Serializable]
    internal class ExchangeNaturalAccount : BusinessDocument
    {
        /// <summary>
        /// The database instance name must be given because this class has no parameterless
        /// constructor.
        /// </summary>
        public ExchangeNaturalAccount(string databaseInstanceName)
            : base(databaseInstanceName) { }

        public override Type DataObjectType
        {
            get { return typeof(ExchangeNaturalAccountDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(ExchangeNaturalAccountServicedComponent); }
        }

        /// <summary>
        /// This forwards to the local five-argument Browse, not to InvokeBrowse.
        /// </summary>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return Browse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        /// <summary>
        /// No database query runs. The search condition is parsed to build a single row. It assumes
        /// each column appears as name = 'value': name length plus 4 skips the " = '" text.
        /// Example: "ENTITY_ID = 'E1'" gives E1. A missing column or quote makes Substring throw.
        /// </summary>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            DataSet viewDataSet = new DataSet();
            viewDataSet.Tables.Add(new Bridevel.Data.DataTable());
            viewDataSet.Tables[0].Columns.Add(new Bridevel.Data.DataColumn("ENTITY_ID", DataType.String));
            viewDataSet.Tables[0].Columns.Add(new Bridevel.Data.DataColumn("NATURAL_ACCOUNT_ID", DataType.String));
            DataRow newRow = (DataRow)viewDataSet.Tables[0].NewRow();

            // The names are split on ',' without trimming, so a leading space stays in the search.
            // For "ENTITY_ID, NATURAL_ACCOUNT_ID" against "ENTITY_ID = 'E1' and NATURAL_ACCOUNT_ID
            // = 'N1'", the text " NATURAL_ACCOUNT_ID" is found at its leading space, and adding 19
            // + 4 lands just after the quote, which gives N1.
            foreach (string column in columnNames.Split(','))
            {
                int startndx = searchCondition.IndexOf(column) + column.Length + 4;
                string s = searchCondition.Substring(startndx, searchCondition.IndexOf("'", startndx) - startndx);

                newRow[column.TrimStart(' ')] = s;
            }
            viewDataSet.Tables[0].Rows.Add(newRow);
            // Accepting changes marks the built row as unchanged, the same as a loaded row.
            viewDataSet.AcceptChanges();

            return viewDataSet;
        }

        /// <summary>
        /// The keys go entity first and account second, the order that OnAfterLoad uses to fill the
        /// header row.
        /// </summary>
        public virtual void Load(string entityID, string accountID)
        {
            InvokeLoad(new object[] { entityID, accountID });
        }

        /// <summary>
        /// From dataspace 6.5.1 on, a save with no account rows deactivates the accounts instead of
        /// writing them.
        /// </summary>
        public virtual void Save()
        {
            InvokeSave();
        }

        public virtual void Load(System.IO.Stream stream, string entityID, string accountID)
        {
            InvokeLoad(stream, new object[] { entityID, accountID });
        }
    }
}
