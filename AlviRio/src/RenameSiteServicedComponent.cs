/*
 * Serviced counterpart of RenameSite; it only names RenameSiteDataTransaction as its data object
 * type.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using System.ComponentModel;

namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RenameSiteServicedComponent : Bridevel.DataLogic.ServicedTransaction
    {
        public override System.Type DataObjectType
        {
            get { return typeof(RenameSiteDataTransaction); }
        }

        public RenameSiteServicedComponent()
        {
        }
    }
}
