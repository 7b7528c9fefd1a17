using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Serviced component for the package types data document.
    /// </summary>
    public class PackageTypesServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as PackageType.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(PackageTypesDataDocument);}}
    }
}
