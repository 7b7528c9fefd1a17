/*
 * Serviced-document wrapper whose DataObjectType directs the base class to
 * ExchangeNaturalAccountDataDocument for natural-account exchanges.
 */
using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// The ExchangeNaturalAccount serviced component.
	/// </summary>
	internal class ExchangeNaturalAccountServicedComponent : ServicedDocument
	{
        public override Type DataObjectType
        {
            get { return typeof(ExchangeNaturalAccountDataDocument); }
        }
        
        public ExchangeNaturalAccountServicedComponent() { }
	}
}
