/*
 * Renames a database instance by rewriting its name in the BRIDEVEL dataspace. Each saved
 * RENAME_DATABASE row carries the original name, the new name and an encrypted owner password.
 * OnSaveRow hands these to Rename, which issues three updates in a fixed order: DATABASE_INSTANCE
 * first, then COMMAND_PERMISSION and CONTEXT_INSTANCE. Every update matches rows on the original
 * instance name. The before-save and after-save hooks only defer to the base class.
 */
using Bridevel.Data;
using Bridevel.BusinessLogic;
using System.ComponentModel;


namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RenameDatabaseDataTransaction : Bridevel.DataLogic.DataTransaction
    {
        public RenameDatabaseDataTransaction()
            : base()
        {
            // The transaction has a single RENAME_DATABASE table in the SHARED dataspace, made of
            // three string columns.
            Bridevel.DataLogic.TableDefinition definition = this.DeclareTransaction(
                    "SHARED",
                    "RENAME_DATABASE", "ORIGINAL_DATABASE_INSTANCE_NAME");
            definition.AddColumn("ORIGINAL_DATABASE_INSTANCE_NAME", typeof(string));
            definition.AddColumn("DATABASE_INSTANCE_NAME", typeof(string));
            definition.AddColumn("ENCRYPTED_OWNER_PASSWORD", typeof(string));
        }

        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);

            // The arguments follow Rename's parameter order (new name, password, original name),
            // which differs from the order the columns were declared in.
            this.Rename(
                dataRow.ToString("DATABASE_INSTANCE_NAME"),
                dataRow.ToString("ENCRYPTED_OWNER_PASSWORD"),
                dataRow.ToString("ORIGINAL_DATABASE_INSTANCE_NAME"));
        }

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }

        private void Rename(
            string newDatabaseInstanceName,
            string newEncryptedPassword,
            string originalDatabaseInstanceName)
        {
            // One local variable is reused for all three updaters; each is replaced before the
            // next statement is prepared.
            Bridevel.Data.Updater updater = null;

            updater = this.NewUpdater("BRIDEVEL", "DATABASE_INSTANCE");
            // The new instance name is written into user_id as well as instance_name, so the owner
            // login follows the rename. For example, renaming "A" to "B" sets user_id = "B" and
            // instance_name = "B" wherever instance_name = "A".
            updater.Prepare(
                "update DATABASE_INSTANCE" +
                    " set user_id = ?, password = ?, instance_name = ?" +
                    " where instance_name = ?");
            // Parameters are bound by position, in the same order as the ? marks in the statement.
            updater.Parameters[0] = newDatabaseInstanceName;
            updater.Parameters[1] = newEncryptedPassword;
            updater.Parameters[2] = newDatabaseInstanceName;
            updater.Parameters[3] = originalDatabaseInstanceName;
            updater.Execute();

            // These updates run even when no DATABASE_INSTANCE row matched, so permission and
            // context rows are moved whenever they still carry the original name.
            updater = this.NewUpdater("BRIDEVEL", "COMMAND_PERMISSION");
            updater.Prepare(
                "update COMMAND_PERMISSION set instance_name = ?" +
                " where instance_name = ?");
            updater.Parameters[0] = newDatabaseInstanceName;
            updater.Parameters[1] = originalDatabaseInstanceName;
            updater.Execute();

            updater = this.NewUpdater("BRIDEVEL", "CONTEXT_INSTANCE");
            updater.Prepare(
		        "update CONTEXT_INSTANCE set instance_name = ?" +
                " where instance_name = ?");
            updater.Parameters[0] = newDatabaseInstanceName;
            updater.Parameters[1] = originalDatabaseInstanceName;
            updater.Execute();
        }
    }
}
