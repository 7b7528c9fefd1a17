using System;
using System.Xml.Serialization;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Inventory
{
    /// <summary>
    /// Business transaction that deletes the inventory transactions whose TRANSACTION_ID values are
    /// added through NewDeleteInventoryRow.
    /// </summary>
    [Serializable()]
    internal class DeleteInventory : BusinessTransaction
    {
        // This constructor is requred for serializatoin. If you add any
        // class level variables, you must modify the GetObjectData() and
        // the serialization constructor (ISerializable consructor) accordingly.
        public DeleteInventory()
            : base()
        {
        }

        // This constructor is used by the middle tier.
        public DeleteInventory(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get { return typeof(DeleteInventoryDataTransaction); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(DeleteInventoryServicedComponent); }
        }

        #region Utility Methods
        // These methods are called from the client
        public virtual void Prepare()
        {
            InvokePrepare();
        }

        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Adds one transaction ID to delete. Rows that are linked to it through TRANSFER_TRANS_ID
        /// are deleted along with it.
        /// </summary>
        public virtual DataRow NewDeleteInventoryRow(int transID)
        {
            DataRow dataRow = (DataRow)Tables["DELETE_INVENTORY"].NewRow();
            dataRow["TRANSACTION_ID"] = transID;
            Tables["DELETE_INVENTORY"].Rows.Add(dataRow);
            return dataRow;
        }
        #endregion
    }
}
