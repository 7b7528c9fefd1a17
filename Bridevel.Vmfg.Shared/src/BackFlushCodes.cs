/*
 * Provides browse, load, find, existence checks and save for VMFG BACKFLUSH_CODE records keyed by
 * ID. BackflushCode is the client-facing document and hands each public call to a base Invoke
 * method. It names two types: the data document that declares the table and the serviced component
 * that runs it. Both type properties lead to BackflushCodesDataDocument. Its constructor holds the
 * file's single table declaration, and the row helper relies on that table being in Tables.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    [Serializable]
    public class BackflushCode : Bridevel.BusinessLogic.BusinessDocument
    {
        public BackflushCode()
            : base()
        {
        }

        public BackflushCode(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        #region Method Implementation

        public override Type DataObjectType
        {
            get { return typeof(BackflushCodesDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(BackflushCodesServicedComponent); }
        }
        #region Browse / Load / Find / Exist / Save
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Passes zero for both startRecord and maxRecords, unlike the overload below that
            // takes its paging values from the caller.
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
        /// Creates a row from the BACKFLUSH_CODE table, sets only its ID key and adds it to the
        /// table before returning it. The caller then fills the other columns on a row the document
        /// already holds.
        /// </summary>
        public DataRow NewBackflushCodeRow(string id)
        {
            DataRow row = (DataRow)this.Tables["BACKFLUSH_CODE"].NewRow();
            row["ID"] = id;
            this.Tables["BACKFLUSH_CODE"].Rows.Add(row);

            return row;
        }
        #endregion

        #endregion
    }

    public class BackflushCodesServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Returns the same data document type as BackflushCode.DataObjectType, so the component
        /// and the client document share one table layout.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(BackflushCodesDataDocument); }
        }

        public BackflushCodesServicedComponent()
            : base()
        {
        }
    }

    public class BackflushCodesDataDocument : DataDocument
    {
        public BackflushCodesDataDocument()
            : base()
        {
            // Add table and define primary key
            DeclareTable("VMFG", "BACKFLUSH_CODE", new string[] { "ID" });
        }
    }
}
