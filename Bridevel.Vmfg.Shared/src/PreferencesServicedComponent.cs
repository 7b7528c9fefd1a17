/*
 * Serviced document for Preferences that only reports PreferencesDataDocument as its data object
 * type, matching Preferences.DataObjectType.
 */
using System;
using System.Xml.XPath;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Serviced*/PreferencesServicedComponent : ServicedDocument
 {
   public override System.Type DataObjectType 
    { get { return typeof(/*Data*/PreferencesDataDocument); } }
   public /*Serviced*/PreferencesServicedComponent() {}
 }
}
