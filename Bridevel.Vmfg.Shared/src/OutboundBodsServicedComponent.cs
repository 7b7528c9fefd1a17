/*
 * Serviced document for OutboundBod; it only reports OutboundBodsDataDocument as its data object
 * type, the same type OutboundBod names.
 */
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Serviced*/OutboundBodsServicedComponent : ServicedDocument
 {
   public override System.Type DataObjectType 
    { get { return typeof(/*Data*/OutboundBodsDataDocument); } }
   public /*Serviced*/OutboundBodsServicedComponent() {}
 }
}
