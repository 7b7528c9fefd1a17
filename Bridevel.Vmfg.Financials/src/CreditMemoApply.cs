/*
 * Wraps credit memo applications, where a memo voucher is applied against an invoice voucher for
 * an amount, as a business document. Each member hands off to an Invoke method of the base class,
 * and the work runs through CreditMemoApplyDataDocument and CreditMemoApplyServicedComponent. A
 * caller loads the applications for an invoice voucher, adds rows with NewCreditMemoApplyRow, and
 * then calls Save.
 */
using System;
using System.IO;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// CreditMemoApply business document.
    /// </summary>
    [Serializable]
    public class CreditMemoApply : BusinessDocument
    {
        public CreditMemoApply()
        {
        }

        public CreditMemoApply(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get { return typeof(CreditMemoApplyDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(CreditMemoApplyServicedComponent); }
        }

        /// <summary>
        /// This overload passes 0 for both the start record and the maximum record count, while the
        /// five-argument overload lets the caller choose them.
        /// </summary>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }


        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

        /// <summary>
        /// Loads every application that belongs to the given invoice voucher.
        /// </summary>
        public virtual void Load(string invVoucherID)
        {
            InvokeLoad(new object[] { invVoucherID });
        }

        public virtual void Load(Stream stream, string invVoucherID)
        {
            InvokeLoad(stream, new object[] { invVoucherID });
        }

        /// <summary>
        /// The keys go memo voucher first and invoice voucher second, the same order the data
        /// document uses for the CREDIT_MEMO_APPLY key columns.
        /// </summary>
        public virtual void Find(string memoVoucherID,string invVoucherID)
        {
            InvokeFind(new object[] { memoVoucherID,invVoucherID});
        }

        /// <summary>
        /// The object that InvokeExists returns is unboxed straight to bool.
        /// </summary>
        public virtual bool Exists(string memoVoucherID, string invVoucherID)
        {
            return (bool)InvokeExists(new object[] { memoVoucherID, invVoucherID});
        }

        /// <summary>
        /// The data document's OnBeforeSave throws GlobalFinInstalledSaveNotAllowed when global
        /// financials is installed, unless the data set's SYNCHRONIZING property is true.
        /// </summary>
        public virtual void Save()
        {
            InvokeSave();
        }

        public virtual void Save(Stream stream)
        {
            InvokeSave(stream);
        }

        /// <summary>
        /// Both vouchers are checked against PAYABLE on save through the related-table definitions.
        /// </summary>
        public virtual DataRow NewCreditMemoApplyRow(string memoVoucherID, string invVoucherID, decimal applyAmount)
        {
            // The new row is added to the table right away, so the next Save writes it with the
            // memo and invoice pair as its key.
            DataRow dataRow = (DataRow) Tables["CREDIT_MEMO_APPLY"].NewRow();
			dataRow["MEMO_VOUCHER_ID"]=memoVoucherID;
			dataRow["INV_VOUCHER_ID"]=invVoucherID;
			dataRow["APPLY_AMOUNT"]=applyAmount;
            Tables["CREDIT_MEMO_APPLY"].Rows.Add(dataRow);

            return dataRow;
        }
    }
}
