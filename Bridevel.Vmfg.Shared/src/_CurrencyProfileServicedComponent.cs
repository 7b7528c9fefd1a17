/*
 * Internal serviced transaction for _CurrencyProfile; it only names
 * _CurrencyProfileDataTransaction as its data object type, the same type _CurrencyProfile reports.
 */
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 internal class /*Serviced*/_CurrencyProfileServicedComponent : ServicedTransaction
 {
   public override System.Type DataObjectType 
     { get { return typeof(/*Data*/_CurrencyProfileDataTransaction); } }
     public /*Serviced*/_CurrencyProfileServicedComponent() {}
 }
}
