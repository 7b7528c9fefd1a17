/*
 * Serviced document for Country; its only job is naming CountryDataDocument as its data object
 * type.
 */
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Serviced*/CountryServicedComponent : ServicedDocument
 {
   public override System.Type DataObjectType 
    { get { return typeof(/*Data*/CountryDataDocument); } }
   public /*Serviced*/CountryServicedComponent() {}
 }
}
