using System;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Serviced component for the language data document.
    /// </summary>
    public class LanguageServicedComponent : ServicedDocument
    {
        /// <summary>
        /// Must report the same data document as Language.DataObjectType.
        /// </summary>
        public override Type DataObjectType {get {return typeof(LanguageDataDocument);}}
    }
}
