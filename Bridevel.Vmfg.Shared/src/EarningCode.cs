/*
 * Provides browse, load, find, existence checks and save for VMFG EARNING_CODE records keyed by
 * ID. EarningCode hands each call to a base Invoke method. Both it and
 * EarningCodesServicedComponent name EarningCodesDataDocument, whose constructor holds the table
 * declaration that the row helper relies on.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    [Serializable]
    public class EarningCode : Bridevel.BusinessLogic.BusinessDocument
    {
        public EarningCode()
            : base()
        {
        }

        /// <summary>
        /// Targets the named database instance instead of leaving that choice to the base
        /// constructor.
        /// </summary>
        public EarningCode(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        #region Method Implementation

        public override Type DataObjectType
        {
            get { return typeof(EarningCodesDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(EarningCodesServicedComponent); }
        }
        #region Browse / Load / Find / Exist / Save
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passes zero for both startRecord and maxRecords, unlike the overload that takes
            // paging values from the caller.
            return base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            return base.InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }
        public virtual void Load()
        {
            base.InvokeLoad();
        }
        public virtual void Load(string id)
        {
            base.InvokeLoad(id);
        }
        public virtual void Load(Stream stream, string id)
        {
            base.InvokeLoad(stream, id);
        }
        public virtual void LoadByIdentity(string recordIdentity)
        {
            base.InvokeLoadByIdentity(recordIdentity);
        }
        public virtual void Find(string id)
        {
            base.InvokeFind(id);
        }
        public virtual bool Exists(string id)
        {
            return base.InvokeExists(id);
        }
        public virtual void Save()
        {
            base.InvokeSave();
        }
        #endregion
        #region New row methods
        /// <summary>
        /// Creates an EARNING_CODE row holding only its ID key and adds it to the table before
        /// returning it. The caller sets the remaining columns on a row already held by the
        /// document.
        /// </summary>
        public DataRow NewEarningCodeRow(string id)
        {
            DataRow row = (DataRow)this.Tables["EARNING_CODE"].NewRow();
            row["ID"] = id;
            this.Tables["EARNING_CODE"].Rows.Add(row);

            return row;
        }
        #endregion

        #endregion
    } // class

    public class EarningCodesServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Returns the same data document type as EarningCode.DataObjectType, so component and
        /// client share the EARNING_CODE layout.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(EarningCodesDataDocument); }
        }

        public EarningCodesServicedComponent()
            : base()
        {
        }
    }

    public class EarningCodesDataDocument : DataDocument
    {
        public EarningCodesDataDocument()
            : base()
        {
            // Add table and define primary key
            DeclareTable("VMFG", "EARNING_CODE", new string[] { "ID" });
        }
    }

} // namespace
