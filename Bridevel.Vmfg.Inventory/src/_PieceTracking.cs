/*
 * Serializable business-side entry point for piece tracking. Prepare and Save pass through to the
 * base class's InvokePrepare and InvokeSave. The two type properties pair it with
 * _PieceTrackingDataTransaction and _PieceTrackingServicedComponent, and callers add input through
 * NewInputRow.
 */
namespace Bridevel.Vmfg.Inventory
{
    using System;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;

    [Serializable]
    internal class _PieceTracking : BusinessTransaction
    {
        public _PieceTracking()
        {
        }

        public _PieceTracking(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        internal virtual void Prepare()
        {
            base.InvokePrepare();
        }

        internal virtual void Save()
        {
            base.InvokeSave();
        }

        /// <summary>
        /// The row is added to _PIECE_TRACKING before ENTRY_NO is set, and it is returned with its
        /// other columns left for the caller to fill.
        /// </summary>
        internal virtual DataRow NewInputRow(int entryNo)
        {
            DataRow row = (DataRow)this.Tables["_PIECE_TRACKING"].NewRow();
            this.Tables["_PIECE_TRACKING"].Rows.Add(row);
            row["ENTRY_NO"] = entryNo;
            return row;
        }

        public override Type DataObjectType
        {
            get
            {
                return typeof(_PieceTrackingDataTransaction);
            }
        }

        public override Type ServicedComponentType
        {
            get
            {
                return typeof(_PieceTrackingServicedComponent);
            }
        }
    }
}
