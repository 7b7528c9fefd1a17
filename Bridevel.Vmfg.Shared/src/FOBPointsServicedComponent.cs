using System;
using System.EnterpriseServices;

using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>  
	/// Provides database services for the VMFG FOBPoint business document class.
	/// </summary>
	public class FOBPointsServicedComponent : ServicedDocument
	{
		/// <summary>
		/// Points the serviced side at the same data document type that FOBPoint uses, so both
		/// declare VMFG.FOB_POINT keyed by CODE.
		/// </summary>
		public override Type DataObjectType {
			get { return typeof(FOBPointsDataDocument); }
		}
	}

	/// <summary>  
	/// Provides database services for the VMFG FOBPoint business document class.
	/// </summary>
	public class FOBPointsDataDocument : Bridevel.DataLogic.DataDocument
	{
		public FOBPointsDataDocument() 
		{	
			DeclareTable("VMFG", "FOB_POINT", "CODE");
		}
	}
}
