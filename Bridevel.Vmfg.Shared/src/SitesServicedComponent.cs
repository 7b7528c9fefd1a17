using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// This names SitesDataDocument, as Site.DataObjectType does.
 /// </summary>
 public class /*Serviced*/SitesServicedComponent : ServicedDocument
 {
   public override System.Type DataObjectType 
    { get { return typeof(/*Data*/SitesDataDocument); } }
   public /*Serviced*/SitesServicedComponent() {}
 }
}
