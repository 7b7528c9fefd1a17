/*
 * Serviced document that only names FavoritesDataDocument as its data object, matching Favorites.
 */
using Bridevel.DataLogic;
using System;
using System.ComponentModel;

namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class FavoritesServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get { return typeof(FavoritesDataDocument); }
        }
    }
}
