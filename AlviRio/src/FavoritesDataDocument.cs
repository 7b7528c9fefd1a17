/*
 * Declares the BRIDEVEL FAVORITES table keyed on USER_ID plus COMMAND_ID, with no save hooks of
 * its own.
 */
using Bridevel.Data;
using Bridevel.DataLogic;
using System.ComponentModel;


namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class FavoritesDataDocument : DataDocument
    {
        public FavoritesDataDocument()
        {
            base.DeclareTable("BRIDEVEL", "FAVORITES", new string[] { "USER_ID", "COMMAND_ID" });
        }
    }
}
