/*
 * Client-side entry point for renaming an entity ID. Its type properties point the framework at
 * RenameEntityDataTransaction for the data work and at RenameEntityServicedComponent as the
 * serviced counterpart. A caller adds one or more input rows with NewInputRow and then calls Save.
 */
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using System;
using System.ComponentModel;

namespace AlviRio 
{
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RenameEntity : Bridevel.BusinessLogic.BusinessTransaction
    {
        public RenameEntity()
        {
        }

        public RenameEntity(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get { return typeof(RenameEntityDataTransaction); }
        }

        public override System.Type ServicedComponentType
        {
            get { return typeof(RenameEntityServicedComponent); }
        }

        public virtual void Prepare()
        {
            base.InvokePrepare();
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }

        /// <summary>
        /// Adds the row to RENAME_ENTITY, so that table must already be in Tables. The data side
        /// reads the instance name and type only from the first row, so later rows in one save
        /// should carry the same instance values.
        /// </summary>
        public virtual DataRow NewInputRow(
            string oldEntityID, string newEntityID, string dbInstanceName, string dbInstanceType)
        {
            DataRow result = (DataRow)this.Tables["RENAME_ENTITY"].NewRow();
            result["OLD_ENTITY_ID"] = oldEntityID;
            result["NEW_ENTITY_ID"] = newEntityID;
            result["DATABASE_INSTANCE_NAME"] = dbInstanceName;
            result["DATABASE_INSTANCE_TYPE"] = dbInstanceType;
            this.Tables["RENAME_ENTITY"].Rows.Add(result);

            return result;
        }

    }
}
