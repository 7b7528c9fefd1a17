using System;
using System.EnterpriseServices;
using System.Runtime.Remoting.Messaging;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// This serviced component stores the business object data conforming to the UdfLayouts schema.
    /// </summary>
    /// <remarks>
    /// The UdfLayouts is the object returned by a Load, New, or Find method.
    /// Instances of the UdfLayouts object are stateful.
    /// </remarks>
    class UdfLayoutsServicedComponent : ServicedDocument
    {
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                // This must name the same data document as UdfLayout.DataObjectType.
                return typeof(UdfLayoutsDataDocument);
            }
        }

        /// <summary>
        /// Create a new instance of the UdfLayouts class.
        /// </summary>
        public UdfLayoutsServicedComponent()
        {
        }
    }
}
