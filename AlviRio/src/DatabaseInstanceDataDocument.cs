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
            base.DeclareTable("BRIDEVEL", "DATABASE_INSTANCE", new string[] { "INSTANCE_NAME" });
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
            if (dataRow.IsDeleted)
            {
                Updater updater = base.NewUpdater("BRIDEVEL", "COMMAND_PERMISSION");
                updater.Prepare("delete from COMMAND_PERMISSION where instance_name = ?");
                updater.Parameters[0] = dataRow.ToOrigObject("INSTANCE_NAME");
                updater.Execute();
                Updater updater2 = base.NewUpdater("BRIDEVEL", "CONTEXT_INSTANCE");
                updater2.Prepare("delete from CONTEXT_INSTANCE where instance_name = ?");
                updater2.Parameters[0] = dataRow.ToOrigObject("INSTANCE_NAME");
                updater2.Execute();
            }
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }
    }
}
