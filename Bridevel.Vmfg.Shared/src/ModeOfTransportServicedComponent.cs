using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// ModesOfTransport are the global mode of transport.
    /// </summary>
    public class ModeOfTransportServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as ModeOfTransport.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(ModeOfTransportDataDocument);}}
    }
}
