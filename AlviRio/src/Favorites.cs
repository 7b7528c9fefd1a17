/*
 * Client-side document over FAVORITES rows, each pairing a user ID with a command ID, backed by
 * FavoritesDataDocument and FavoritesServicedComponent. Load takes a user ID as its only key
 * value, and Browse runs a column, filter and sort query. NewFavoritesRow adds a keyed row
 * locally, which Save then sends through the base class.
 */
namespace AlviRio
{
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using System;
    using System.ComponentModel;

    [Serializable, EditorBrowsable(EditorBrowsableState.Never)]
    public class Favorites : BusinessDocument
    {
        public Favorites()
        {
        }

        public Favorites(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override System.Type DataObjectType
        {
            get
            {
                return typeof(FavoritesDataDocument);
            }
        }

        public override System.Type ServicedComponentType
        {
            get
            {
                return typeof(FavoritesServicedComponent);
            }
        }

        public virtual void Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // Both trailing arguments are fixed at zero, so callers of this method cannot change
            // them.
            base.InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        public virtual void Load(string userID)
        {
            // The user ID is the only value passed, the first of the two key columns declared for
            // FAVORITES.
            base.InvokeLoad(new object[] { userID });
        }

        public virtual void Save()
        {
            base.InvokeSave();
        }

        public virtual DataRow NewFavoritesRow(string userID, string commandID)
        {
            // Both key columns are filled before the row is added, since USER_ID and COMMAND_ID
            // together form the declared key.
            DataRow row = (DataRow)base.Tables["FAVORITES"].NewRow();
            row["USER_ID"] = userID;
            row["COMMAND_ID"] = commandID;
            base.Tables["FAVORITES"].Rows.Add(row);
            return row;
        }
    }
}
