/*
 * Serviced-transaction wrapper whose DataObjectType tells the base class to run
 * CostServiceReceiptsDataTransaction for cost service receipts.
 */
using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// The CostServiceReceipts serviced component.
	/// </summary>
	internal class CostServiceReceiptsServicedComponent : ServicedTransaction
	{
        public override Type DataObjectType
        {
            get { return typeof(CostServiceReceiptsDataTransaction); }
        }
        
        public CostServiceReceiptsServicedComponent() { }
	}
}
