/*
 * Records physical inventory count entries as a business transaction. Prepare and Save are passed
 * to base Invoke methods, which work through PhysInvCountDataTransaction and
 * PhysInvCountServicedComponent. NewCountRow adds the rows to be counted to PHYS_INV_COUNT.
 */
using System;
using Bridevel;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using System.EnterpriseServices;

namespace Bridevel.Vmfg.Inventory
{
    [Serializable]
    public class PhysInvCount : BusinessTransaction
    {
        public PhysInvCount() : base() {}

        public PhysInvCount(string databaseInstanceName) : base(databaseInstanceName) {}

        public override System.Type DataObjectType
        {
            get {return typeof(PhysInvCountDataTransaction);}
        }

        public override System.Type ServicedComponentType
        {
            get {return typeof(PhysInvCountServicedComponent);}
        }

        public virtual void Prepare()
        {
            InvokePrepare();
        }

        public virtual void Save()
        {
            InvokeSave();
        }

        /// <summary>
        /// Sets only PHYS_COUNT_ID and TAG_NO. Unlike the three-argument overload, it leaves
        /// SUB_TAG_NO at whatever the new row holds.
        /// </summary>
        public virtual DataRow NewCountRow(string physCountID, int tagNo)
        {
            DataRow dataRow = (DataRow)Tables["PHYS_INV_COUNT"].NewRow();
            dataRow["PHYS_COUNT_ID"] = physCountID;
            dataRow["TAG_NO"] = tagNo;
            Tables["PHYS_INV_COUNT"].Rows.Add(dataRow);
            return dataRow;
        }

        /// <summary>
        /// Does the same as the two-argument overload but also fills SUB_TAG_NO. The row is added
        /// to PHYS_INV_COUNT before it is returned.
        /// </summary>
        public virtual DataRow NewCountRow(string physCountID, int tagNo, int subTagNo)
        {
            DataRow dataRow = (DataRow)Tables["PHYS_INV_COUNT"].NewRow();
            dataRow["PHYS_COUNT_ID"] = physCountID;
            dataRow["TAG_NO"] = tagNo;
            dataRow["SUB_TAG_NO"] = subTagNo;
            Tables["PHYS_INV_COUNT"].Rows.Add(dataRow);
            return dataRow;
        }
    }

    public class PhysInvCountServicedComponent : ServicedTransaction
    {
        public override System.Type DataObjectType
        {
            get {return typeof(PhysInvCountDataTransaction);}
        }

        public PhysInvCountServicedComponent() : base() {}
    }

}
