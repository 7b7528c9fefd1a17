using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Serviced component for the NMFC codes data document.
    /// </summary>
    public class NmfcCodesServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as NmfcCode.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(NmfcCodesDataDocument);}}
    }
}
