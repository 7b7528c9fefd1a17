/*
 * Serviced component for GetNotations; its only member names GetNotationsDataService as the data
 * object that the framework uses to do the work.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using System.ComponentModel;

#pragma warning disable 1591		// Disable XML comment warnings

namespace AlviRio
{
	// ServicedComponent
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class GetNotationsServicedComponent : ServicedService
	{
		#region Constructor
		public GetNotationsServicedComponent()
		{}
		#endregion 

		#region Properties
		public override Type DataObjectType
		{
			get{ return typeof( GetNotationsDataService ); }
		}
		#endregion
	}
}
