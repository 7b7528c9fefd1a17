namespace Bridevel.Vmfg.Financials
{
	using System;
	using Bridevel.DataLogic;

	///
	/// <summary>
	/// Implements the concrete serviced component (COM+) that serves the <c>_ReceivableDistDataTransaction</c> data access logic when required.
	/// </summary>
	///
	internal class _ReceivableDistServicedComponent : ServicedTransaction
	{
		///
		/// <summary>
		/// Gets the concrete type of the <c>DataTransaction</c> that this <c>ServicedComponent</c> wraps when instantiated.
		/// </summary>
		///
        public override Type DataObjectType
        {
            // This must name the same data transaction type as _ReceivableDist.DataObjectType, so
            // that local and COM+ execution touch the same tables.
            get { return typeof(_ReceivableDistDataTransaction); }
        }
	}
}
