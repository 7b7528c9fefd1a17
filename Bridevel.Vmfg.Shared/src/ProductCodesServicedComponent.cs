using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// General product processing related to manufacturing.
    /// </summary>
    public class ProductCodesServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as ProductCode.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(ProductCodesDataDocument);}}
    }
}
