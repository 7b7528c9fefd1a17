/*
 * Serviced-document wrapper whose DataObjectType directs the base class to
 * CreditMemoApplyDataDocument for credit memo applications.
 */
using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// The CreditMemoApply serviced component.
	/// </summary>
	public class CreditMemoApplyServicedComponent : ServicedDocument
	{
        public override Type DataObjectType
        {
            get { return typeof(CreditMemoApplyDataDocument); }
        }

        public CreditMemoApplyServicedComponent() { }
	}
}
