/*
 * Serviced document whose only customisation is to report VmdiLayoutDataDocument as its data
 * object type, the same type VmdiLayout names.
 */
using System;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a serviced class.
    /// </summary>
    internal class VmdiLayoutServicedComponent : ServicedDocument
    {
        public override Type DataObjectType { get { return typeof(VmdiLayoutDataDocument); } }
        
        public VmdiLayoutServicedComponent() { }
    }
}
