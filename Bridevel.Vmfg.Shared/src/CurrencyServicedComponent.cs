/*
 * Unlike the Country component, this derives from ServicedTransaction; it only names
 * CurrencyDataDocument as its data object type.
 */
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Serviced*/CurrencyServicedComponent : ServicedTransaction
 {
  public override System.Type DataObjectType 
   { get { return typeof(/*Data*/CurrencyDataDocument); } }
  public /*Serviced*/CurrencyServicedComponent() {}
   }
}
