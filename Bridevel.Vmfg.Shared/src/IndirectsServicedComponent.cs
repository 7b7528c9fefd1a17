using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Serviced component for the indirects data document.
    /// </summary>
    public class IndirectsServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as Indirect.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(IndirectsDataDocument);}}
    }
}
