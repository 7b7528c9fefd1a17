/*
 * Serviced wrapper whose only role is to name HoldReasonsDataDocument as the data object for hold
 * reason documents.
 */
using System;
using System.Transactions;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Inventory
{
    public class HoldReasonsServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get {return typeof(HoldReasonsDataDocument); }
        }

        public HoldReasonsServicedComponent()
        {
        }
    }
}
