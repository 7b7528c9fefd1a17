using System;
using System.EnterpriseServices;
using System.Runtime.Remoting.Messaging;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// This serviced component stores the business object data conforming to the Territories schema.
	/// </summary>
	/// <remarks>
	/// The Territories is the object returned by a Load, New, or Find method.
	/// Instances of the Territories object are stateful.
	/// </remarks>
	public class TerritoriesServicedComponent : ServicedDocument
	{
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                // This must match Territory.DataObjectType.
                return typeof(TerritoriesDataDocument);
            }
        }

        /// <summary>
        /// Create a new instance of the Territories class.
        /// </summary>
        public TerritoriesServicedComponent()
		{
		}
	}
}
