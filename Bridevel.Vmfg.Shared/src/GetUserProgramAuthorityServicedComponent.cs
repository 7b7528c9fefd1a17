/*
 * Serviced service for GetUserProgramAuthority; it only reports GetUserProgramAuthorityDataService
 * as its data object type, the same type the business service names.
 */
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Serviced*/GetUserProgramAuthorityServicedComponent : ServicedService
 {
   public override System.Type DataObjectType 
   { get { return typeof(/*Data*/GetUserProgramAuthorityDataService); } }
   public /*Serviced*/GetUserProgramAuthorityServicedComponent() {}
 }
}
