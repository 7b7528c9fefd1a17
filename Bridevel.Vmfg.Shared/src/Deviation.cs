/*
 * Gives access to VMFG DEVIATION records keyed by ID from inside the assembly only, since all
 * three types are internal. Deviation passes browse, load, find, existence and save calls to the
 * base Invoke methods. It names DeviationsDataDocument, which declares the table, and
 * DeviationsServicedComponent, which points at that same data document.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    [Serializable]
    internal class Deviation : Bridevel.BusinessLogic.BusinessDocument
    {
        public Deviation()
            : base()
        {
        }

        public Deviation(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        #region Method Implementation

        public override Type DataObjectType
        {
            get { return typeof(DeviationsDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(DeviationsServicedComponent); }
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
        /// Creates a DEVIATION row holding only its ID key and adds it to the table before
        /// returning it. The caller sets the remaining columns on a row the document already holds.
        /// </summary>
        public DataRow NewDeviationRow(string id)
        {
            DataRow row = (DataRow)this.Tables["DEVIATION"].NewRow();
            row["ID"] = id;
            this.Tables["DEVIATION"].Rows.Add(row);

            return row;
        }
        #endregion

        #endregion
    } // class 

    internal class DeviationsServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Returns the same data document type as Deviation.DataObjectType, so both sides work with
        /// the DEVIATION table layout.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(DeviationsDataDocument); }
        }

        public DeviationsServicedComponent()
            : base()
        {
        }
    }

    internal class DeviationsDataDocument : DataDocument
    {
        public DeviationsDataDocument()
            : base()
        {
            // Add table and define primary key
            DeclareTable("VMFG", "DEVIATION", new string[] { "ID" });
        }
    }
} // namespace
