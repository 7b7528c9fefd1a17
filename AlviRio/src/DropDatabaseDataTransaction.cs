using Bridevel.Data;
using Bridevel.DataLogic;
using System.ComponentModel;



namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DropDatabaseDataTransaction : DataTransaction
    {
        public DropDatabaseDataTransaction()
        {
            TableDefinition tableDefinition1 = base.DeclareTransaction("SHARED", "DROP_DATABASE", new string[] { "DELETED_DATABASE_INSTANCE_NAME" });
            tableDefinition1.AddColumn("DELETED_DATABASE_INSTANCE_NAME", typeof(string));
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
            Drop(dataRow.ToString("DELETED_DATABASE_INSTANCE_NAME"));
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }

        private void Drop(string deletedDatabaseInstanceName)
        {
            var updater = base.NewUpdater("BRIDEVEL", "DATABASE_INSTANCE");
            updater.Prepare("delete from DATABASE_INSTANCE where instance_name = ?");
            updater.Parameters[0] = deletedDatabaseInstanceName;
            updater.Execute();

            var updater2 = base.NewUpdater("BRIDEVEL", "COMMAND_PERMISSION");
            updater2.Prepare("delete from COMMAND_PERMISSION where instance_name = ?");
            updater2.Parameters[0] = deletedDatabaseInstanceName;
            updater2.Execute();

            var updater3 = base.NewUpdater("BRIDEVEL", "CONTEXT_INSTANCE");
            updater3.Prepare("delete from CONTEXT_INSTANCE where instance_name = ?");
            updater3.Parameters[0] = deletedDatabaseInstanceName;
            updater3.Execute();
        }
    }
}
