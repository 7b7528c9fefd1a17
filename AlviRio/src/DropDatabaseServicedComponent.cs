/*
 * Serviced transaction that only names DropDatabaseDataTransaction as its data object, the same
 * type DropDatabase reports.
 */
using System;
using System.ComponentModel;
using Bridevel.DataLogic;

namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DropDatabaseServicedComponent : ServicedTransaction
    {
        public override Type DataObjectType
        {
            get { return typeof(DropDatabaseDataTransaction); }
        }
    }
}
