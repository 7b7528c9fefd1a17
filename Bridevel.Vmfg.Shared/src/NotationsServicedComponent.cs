using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Notation provides "notation management" functions.
    /// </summary>
    public class NotationsServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as Notation.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(NotationsDataDocument);}}
    }
}
