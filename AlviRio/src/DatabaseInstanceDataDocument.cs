/*
 * Declares DATABASE_INSTANCE in the BRIDEVEL schema, keyed by INSTANCE_NAME, and hooks row saving
 * so that removing an instance also removes its dependants. When a saved row is a deletion, the
 * COMMAND_PERMISSION and CONTEXT_INSTANCE rows with that instance name are deleted in the same
 * save step. Inserts and updates get only the base handling.
 */
namespace AlviRio
{
    using Bridevel.Data;
    using Bridevel.DataLogic;
    using System.ComponentModel;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DatabaseInstanceDataDocument : DataDocument
    {
        public DatabaseInstanceDataDocument()
        {
            // The string array lists the key columns; INSTANCE_NAME is the single key and is the
            // value the cascading deletes below match on.
            base.DeclareTable("BRIDEVEL", "DATABASE_INSTANCE", new string[] { "INSTANCE_NAME" });
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
            // A deleted row has no current values to read, so the instance name is taken from the
            // original version through ToOrigObject.
            if (dataRow.IsDeleted)
            {
                Updater permissionUpdater = base.NewUpdater("BRIDEVEL", "COMMAND_PERMISSION");
                permissionUpdater.Prepare("delete from COMMAND_PERMISSION where instance_name = ?");
                permissionUpdater.Parameters[0] = dataRow.ToOrigObject("INSTANCE_NAME");
                permissionUpdater.Execute();
                Updater contextUpdater = base.NewUpdater("BRIDEVEL", "CONTEXT_INSTANCE");
                contextUpdater.Prepare("delete from CONTEXT_INSTANCE where instance_name = ?");
                contextUpdater.Parameters[0] = dataRow.ToOrigObject("INSTANCE_NAME");
                contextUpdater.Execute();
            }
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }
    }
}
