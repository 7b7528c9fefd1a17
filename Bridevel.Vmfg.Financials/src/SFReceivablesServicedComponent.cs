using System;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
	// Just like a BusinessDocument but derived from ServicedDocument instead of BusinessDocument
	public class SFReceivablesServicedComponent : ServicedDocument
	{
		/// <summary>
		/// Must name the same data document type as SFReceivables so both sides share one table
		/// layout.
		/// </summary>
		public override Type DataObjectType { get { return(typeof(SFReceivablesDataDocument)); } }
		/// <summary>
		/// Parameterless constructor, which the serviced component host calls to create the
		/// component.
		/// </summary>
		public SFReceivablesServicedComponent() : base() {}
	}

}
