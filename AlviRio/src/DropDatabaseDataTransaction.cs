/*
 * Data-side transaction over a SHARED DROP_DATABASE row set whose single column,
 * DELETED_DATABASE_INSTANCE_NAME, names the instance to remove. Saving each row calls Drop, which
 * deletes that instance's DATABASE_INSTANCE row and then its COMMAND_PERMISSION and
 * CONTEXT_INSTANCE rows in the BRIDEVEL schema.
 */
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
            // The key column named in the declaration is also added as a typed string column so
            // rows can hold it.
            TableDefinition dropDatabaseTableDefinition = base.DeclareTransaction("SHARED", "DROP_DATABASE", new string[] { "DELETED_DATABASE_INSTANCE_NAME" });
            dropDatabaseTableDefinition.AddColumn("DELETED_DATABASE_INSTANCE_NAME", typeof(string));
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
            // Drop runs for each saved row whatever its row state, because no state check is made
            // here.
            Drop(dataRow.ToString("DELETED_DATABASE_INSTANCE_NAME"));
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }

        private void Drop(string deletedDatabaseInstanceName)
        {
            // Deletes run in a fixed order, instance row first, then permissions, then contexts,
            // each with a parameter bound to the same name; a name with no matching rows deletes
            // nothing.
            var instanceUpdater = base.NewUpdater("BRIDEVEL", "DATABASE_INSTANCE");
            instanceUpdater.Prepare("delete from DATABASE_INSTANCE where instance_name = ?");
            instanceUpdater.Parameters[0] = deletedDatabaseInstanceName;
            instanceUpdater.Execute();

            var permissionUpdater = base.NewUpdater("BRIDEVEL", "COMMAND_PERMISSION");
            permissionUpdater.Prepare("delete from COMMAND_PERMISSION where instance_name = ?");
            permissionUpdater.Parameters[0] = deletedDatabaseInstanceName;
            permissionUpdater.Execute();

            var contextUpdater = base.NewUpdater("BRIDEVEL", "CONTEXT_INSTANCE");
            contextUpdater.Prepare("delete from CONTEXT_INSTANCE where instance_name = ?");
            contextUpdater.Parameters[0] = deletedDatabaseInstanceName;
            contextUpdater.Execute();
        }
    }
}
