/*
 * Data document for CREDIT_MEMO_APPLY rows, keyed on the memo voucher and the invoice voucher.
 * Each key is checked against PAYABLE through its own related-table definition, which names its
 * own not-found message. Saving is refused while global financials is installed, unless the
 * DataSet carries a true SYNCHRONIZING extended property. The load, row and after-save overrides
 * only call the base.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// CreditMemoApply data document.
    /// </summary>
    public class CreditMemoApplyDataDocument : DataDocument
    {
        public CreditMemoApplyDataDocument()
        {
            TableDefinition creditMemoApplyTable = DeclareTable("VMFG", "CREDIT_MEMO_APPLY", "MEMO_VOUCHER_ID", "INV_VOUCHER_ID");

            // Both keys look up PAYABLE by VOUCHER_ID under the separate names MEMO and INV. This
            // lets a missing memo and a missing invoice voucher raise different messages.
            RelatedTableDefinition memoRelationTable = creditMemoApplyTable.AddRelatedTable("MEMO", "VMFG", "PAYABLE", "MEMO_VOUCHER_ID", "VOUCHER_ID");
            memoRelationTable.NotFoundErrorMessageName = "MemoVoucherNotFound";

            RelatedTableDefinition invRelationTable = creditMemoApplyTable.AddRelatedTable("INV", "VMFG", "PAYABLE", "INV_VOUCHER_ID", "VOUCHER_ID");
            invRelationTable.NotFoundErrorMessageName = "VoucherNotFound";
        }

        #region Events
        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
            //Not to raise this exception in case of Synchronize
            //GlobalFinancials will set property 'synchronizing' to Business Object to true
            object isSynchronizing = dataSet.ExtendedProperties["SYNCHRONIZING"];
            // A missing property counts as not synchronizing. A value that is present must be a
            // bool, or the cast throws.
            if (isSynchronizing == null || (bool)isSynchronizing == false)
            {
                //Saving is not allowed if global financials is installed.
                if (Helpers.IsGlobalFinancialsInstalled(this.databaseInstanceName))
                    throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] { typeof(CreditMemoApply).Name });
            }
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }
        #endregion
    }
}
