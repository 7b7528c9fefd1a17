/*
 * Serviced document whose only customisation is to report VatDataDocument as its data object type,
 * the same type Vat names.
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
    public class VatServicedComponent : ServicedDocument
    {
        public override Type DataObjectType { get { return typeof(VatDataDocument); } }
        
        public VatServicedComponent() { }
    }
}
