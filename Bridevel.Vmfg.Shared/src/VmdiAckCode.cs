/*
 * Business document over VMFG.VMDI_ACK_CODES, keyed by ACK_ID and bound to
 * VmdiAckCodesDataDocument and VmdiAckCodesServicedComponent. It passes browse, load, find, exists
 * and save calls to the inherited Invoke methods and creates new rows. Unlike Vat, it passes keys
 * as plain arguments instead of wrapping them in an object array.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a business document class.
    /// </summary>
    [Serializable]
    internal class VmdiAckCode : BusinessDocument
    {
        #region Public Constructors

        public VmdiAckCode() { }
        public VmdiAckCode(string databaseInstanceName) : base(databaseInstanceName) { }

        #endregion

        #region Public Properties

        public override Type DataObjectType { get { return typeof(VmdiAckCodesDataDocument); } }
        public override Type ServicedComponentType { get { return typeof(VmdiAckCodesServicedComponent); } }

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

        public virtual void Load() { InvokeLoad(); }
        public virtual void Load(string ackID) { InvokeLoad(ackID); }
        public virtual void Load(Stream stream, string ackID) { InvokeLoad(stream, ackID); }
        /// <summary>
        /// Loads by a record identity string instead of by ACK_ID.
        /// </summary>
        public virtual void LoadByIdentity(string recordIdentity) { InvokeLoadByIdentity(recordIdentity); }
        public virtual void Find(string ackID) { InvokeFind(ackID); }
        public virtual bool Exists(string ackID) { return InvokeExists(ackID); }

        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Adds a VMDI_ACK_CODES row with only ACK_ID set. The row reaches the database only when
        /// Save runs.
        /// </summary>
        public DataRow NewVmdiAckCodeRow(string ackID)
        {
            DataRow newRow = (DataRow)Tables["VMDI_ACK_CODES"].NewRow();
            newRow["ACK_ID"] = ackID;
            Tables["VMDI_ACK_CODES"].Rows.Add(newRow);
            return newRow;
        }

        #endregion
    }
}
