/*
 * Client-side transaction pairing DropDatabaseDataTransaction with DropDatabaseServicedComponent.
 * Prepare and Save only forward to the base Invoke methods; the deletes happen when the data
 * transaction saves.
 */
using Bridevel.BusinessLogic;
using System;
using System.ComponentModel;


namespace AlviRio
{
    [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
    public class DropDatabase : BusinessTransaction
    {
        public DropDatabase()
        {
        }

        public DropDatabase(string databaseInstanceName)
            : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get { return typeof(DropDatabaseDataTransaction); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(DropDatabaseServicedComponent); }
        }

        public virtual void Prepare()
        {
            InvokePrepare();
        }

        public virtual void Save()
        {
            InvokeSave();
        }
    }
}
