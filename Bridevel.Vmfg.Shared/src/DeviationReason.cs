/*
 * Handles VMFG DEVIATION_REASON records keyed by ID, with DeviationReason passing each call to a
 * base Invoke method. It names DeviationReasonDataDocument and DeviationReasonServicedComponent as
 * its data and component types, and both resolve to the same data document. That data document
 * declares the table and, after each load, sets the default and range list of the PAID_FLAG
 * column.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    [Serializable]
    public class DeviationReason : Bridevel.BusinessLogic.BusinessDocument
    {
        public DeviationReason()
            : base()
        {
        }

        public DeviationReason(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        #region Method Implementation

        public override Type DataObjectType
        {
            get { return typeof(DeviationReasonDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(DeviationReasonServicedComponent); }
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
        /// Despite its name, this adds a row to DEVIATION_REASON, not DEVIATION. It sets only the
        /// ID key and adds the row to the table before returning it, so the caller fills the rest
        /// on a held row.
        /// </summary>
        public DataRow NewDeviationRow(string id)
        {
            DataRow row = (DataRow)this.Tables["DEVIATION_REASON"].NewRow();
            row["ID"] = id;
            this.Tables["DEVIATION_REASON"].Rows.Add(row);

            return row;
        }
        #endregion

        #endregion
    } //  class

    public class DeviationReasonServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Returns the same data document type as DeviationReason.DataObjectType, keeping component
        /// and client on one table layout.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(DeviationReasonDataDocument); }
        }

        public DeviationReasonServicedComponent()
            : base()
        {
        }
    }

    public class DeviationReasonDataDocument : DataDocument
    {
        public DeviationReasonDataDocument()
            : base()
        {
            // Add table and define primary key
            DeclareTable("VMFG", "DEVIATION_REASON", new string[] { "ID" });
        }

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);

            // The cast requires the column to be a Bridevel.Data.DataColumn, which carries
            // DefaultValue and RangeList. The settings are reapplied on every load because they go
            // onto the loaded data set's column. New rows default to N, with N and Y listed as the
            // values.
            Bridevel.Data.DataColumn dataColumn = (Bridevel.Data.DataColumn)dataSet.Tables["DEVIATION_REASON"].Columns["PAID_FLAG"];
            dataColumn.DefaultValue = "N";
            dataColumn.RangeList = "N,Y";
        }
    }
} // namespace
