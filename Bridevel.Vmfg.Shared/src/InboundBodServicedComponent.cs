using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Serviced component for the inbound business document data document.
    /// </summary>
    internal class InboundBodServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as InboundBod.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(InboundBodDataDocument);}}
    }
}
