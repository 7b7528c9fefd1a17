/*
 * Serviced-component counterpart of the receiving inspection transaction, reporting the same
 * data-transaction type as the business class does.
 */
using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
    public class ReceivingInspectionServicedComponent : ServicedTransaction
    {
        public override Type DataObjectType
        {
            get { return typeof(ReceivingInspectionDataTransaction); }
        }

        public ReceivingInspectionServicedComponent() : base()
        {
        }
    }
}
