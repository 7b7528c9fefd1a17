using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Serviced component for the honorifics data document.
    /// </summary>
    public class HonorificsServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as Honorific.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(HonorificsDataDocument);}}
    }
}
