using System;
using System.EnterpriseServices;
using System.Runtime.Remoting.Messaging;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// This serviced component stores the business object data conforming to the Terms schema.
	/// </summary>
	/// <remarks>
	/// The Terms is the object returned by a Load, New, or Find method.
	/// Instances of the Terms object are stateful.
	/// </remarks>
	public class TermsServicedComponent : ServicedDocument
	{
        /// <summary>
        /// The DataDocument class for the business object.
        /// </summary>
        public override Type DataObjectType
        {
            // This must name the same data document as Terms.DataObjectType, so both tiers build
            // the same schema.
            get
            {
                return typeof(TermsDataDocument);
            }
        }

        /// <summary>
        /// Create a new instance of the Terms class.
        /// </summary>
        public TermsServicedComponent()
		{
		}
	}
}
