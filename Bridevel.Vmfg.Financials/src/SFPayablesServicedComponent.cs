/*
 * Serviced side of the payables document, naming the same data document type as SFPayables so both
 * sides share one schema.
 */
using System;
using System.EnterpriseServices;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Summary description for PayablesServicedComponent.
	/// </summary>
	public class SFPayablesServicedComponent : ServicedDocument
	{
		public override Type DataObjectType						{ get { return typeof(SFPayablesDataDocument); } }

		public SFPayablesServicedComponent() {}

	}
}
