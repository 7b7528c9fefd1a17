/*
 * Client-side document for the DATABASE_INSTANCE table, backed by DatabaseInstanceDataDocument and
 * naming no serviced component. Load and Save forward to the base class. NewDatabaseInstanceRow
 * reaches the table by its declared name, fills only the key column and adds the row locally.
 */
namespace AlviRio
{
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using System;
    using System.ComponentModel;

    [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
    public class DatabaseInstance : BusinessDocument
    {
        public DatabaseInstance()
        {
        }

        public DatabaseInstance(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get
            {
                return typeof(DatabaseInstanceDataDocument);
            }
        }

        public override System.Type ServicedComponentType
        {
            get
            {
                // Null means this document gives no serviced component type, unlike Favorites and
                // the transactions here, which each name one.
                return null;
            }
        }

        public virtual void Load()
        {
            // An empty argument array passes no key values, so the load is not narrowed to one
            // instance name.
            base.InvokeLoad(new object[0]);
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }

        public virtual DataRow NewDatabaseInstanceRow(string instanceName)
        {
            // Only INSTANCE_NAME, the declared key, is filled; the row is returned so the caller
            // can set other columns before Save.
            DataRow row = (DataRow) base.Tables["DATABASE_INSTANCE"].NewRow();
            row["INSTANCE_NAME"] = instanceName;
            base.Tables["DATABASE_INSTANCE"].Rows.Add(row);
            return row;
        }
    }
}
