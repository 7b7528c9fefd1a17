/*
 * Serviced counterpart of RenameEntity; its only member names RenameEntityDataTransaction as the
 * data object the framework uses.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using System.ComponentModel;


namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RenameEntityServicedComponent : Bridevel.DataLogic.ServicedTransaction
    {
        public override System.Type DataObjectType
        {
            get { return typeof(RenameEntityDataTransaction); }
        }

        public RenameEntityServicedComponent()
        {
        }
    }
}
