/*
 * Business document for VAT codes, bound to VatDataDocument and VatServicedComponent. It passes
 * browse, find, exists, load and save calls to the inherited Invoke methods and adds new rows to
 * the VAT table. Keys travel as an object array, holding either the code alone or the code with an
 * effective date, which matches the CODE and EFFECTIVE_DATE key declared in VatDataDocument.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a business document class.
    /// </summary>
    [Serializable]
    public class Vat : BusinessDocument
    {
        #region Public Constructors

        public Vat() { }
        public Vat(string databaseInstanceName) : base(databaseInstanceName) { }

        #endregion

        #region Public Properties

        public override Type DataObjectType { get { return typeof(VatDataDocument); } }
        public override Type ServicedComponentType { get { return typeof(VatServicedComponent); } }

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

        public virtual void Find(string code)
        {
            InvokeFind(new object[] { code });
        }

        public virtual bool Exists(string code)
        {
            return InvokeExists(new object[] { code });
        }

        /// <summary>
        /// Loads by code alone, which supplies only the first column of the two-column CODE,
        /// EFFECTIVE_DATE key.
        /// </summary>
        public virtual void Load(string code)
        {
            InvokeLoad(new object[] { code });
        }

        public virtual void Load(string code, DateTime effectiveDate)
        {
            InvokeLoad(new object[] { code, effectiveDate });
        }

        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Sets only CODE before adding the row. EFFECTIVE_DATE stays null here, so
        /// VatDataDocument.OnSaveRow fills it with today's date when the row is saved.
        /// </summary>
        public virtual DataRow NewVatRow(string code)
        {
            DataRow newRow = (DataRow)Tables["VAT"].NewRow();
            newRow["CODE"] = code;
            Tables["VAT"].Rows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Use this overload when the row must take effect on a date other than the save date.
        /// </summary>
        public virtual DataRow NewVatRow(string code, DateTime effectiveDate)
        {
            DataRow newRow = (DataRow)Tables["VAT"].NewRow();
            newRow["CODE"] = code;
            newRow["EFFECTIVE_DATE"] = effectiveDate;
            Tables["VAT"].Rows.Add(newRow);
            return newRow;
        }

        #endregion
    }
}
