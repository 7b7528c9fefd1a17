using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 /// <summary>
 /// This names EntitiesDataDocument, while Site.DataObjectType names SitesDataDocument.
 /// </summary>
 public class /*Serviced*/SitesServicedComponent : ServicedDocument
 {
   public override System.Type DataObjectType 
    { get { return typeof(/*Data*/EntitiesDataDocument); } }
   public /*Serviced*/SitesServicedComponent() {}
 }
}
