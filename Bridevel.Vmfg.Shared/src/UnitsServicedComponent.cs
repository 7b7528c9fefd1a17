using System;
using System.EnterpriseServices;
using System.Runtime.Remoting.Messaging;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// This serviced component stores the business object data conforming to the Units schema.
	/// </summary>
	/// <remarks>
	/// The Units is the object returned by a Load, New, or Find method.
	/// Instances of the Units object are stateful.
	/// </remarks>
	public class UnitsServicedComponent : ServicedDocument
	{
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            get
            {
                // This must match Unit.DataObjectType.
                return typeof(UnitsDataDocument);
            }
        }

        /// <summary>
        /// Create a new instance of the Units class.
        /// </summary>
        public UnitsServicedComponent()
		{
		}
	}
}
