#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using System;
    using Microsoft.VisualBasic;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Serviced class for manipulating Location data documents.
    /// </summary>
    public class LocationServicedComponent : ServicedDocument
    {
        //--
        #region Public Properties ----------------------
        
        /// <summary>
        /// Gets the type of data document class associated with this serviced component.
        /// </summary>
        /// <value></value>
        /// <returns>The type of data documant associated with this serviced component.</returns>
        public override Type DataObjectType
        {
            // Must name the same data document type as Location.DataObjectType.
            get { return typeof(LocationDataDocument); }
        }

        #endregion

    }
}
