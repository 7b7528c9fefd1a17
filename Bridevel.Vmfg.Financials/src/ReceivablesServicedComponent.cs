namespace Bridevel.Vmfg.Financials
{
	using System;
	using Bridevel.DataLogic;

	///
	/// <summary>
	/// Implements the concrete serviced component (COM+) that serves the <c>ReceivableDataTransaction
	/// </c> data access logic when required.
	/// </summary>
	///
	internal class ReceivablesServicedComponent : ServicedDocument
	{
		///
		/// <summary>
		/// Gets the concrete type of the <c>DataTransaction</c> that this <c>ServicedComponent</c> wraps when instantiated.
		/// </summary>
		///
        public override Type DataObjectType
        {
            // This must match Receivables.DataObjectType, so that remote calls load and save
            // through the same data document.
            get { return typeof(ReceivablesDataDocument); }
        }
	}
}
