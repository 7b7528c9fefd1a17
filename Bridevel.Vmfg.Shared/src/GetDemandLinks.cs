/*
 * A business service for the GetDemandLinks operation. Input rows are added to DEMAND_LINKS
 * through NewInputRow, each with its ENTRY_NO. Prepare and Execute hand the work to the base
 * class, which uses GetDemandLinksDataService and GetDemandLinksServicedComponent.
 */
using System;

using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Encapsulates access to the Vmfg.GetDemandLinksDocument.
	/// </summary>
	[Serializable()]
	public class GetDemandLinks : BusinessService
	{
		public GetDemandLinks() {}

		public GetDemandLinks(string databaseInstanceName) : base(databaseInstanceName) {}
		
		public override Type DataObjectType {
			get { return typeof(GetDemandLinksDataService); }
		}

		public override Type ServicedComponentType {
			get { return typeof(GetDemandLinksServicedComponent); }
		}
		
		public virtual void Prepare() { base.InvokePrepare(); }
		public virtual void Execute() { base.InvokeExecute(); }

		public virtual DataRow NewInputRow(int entryNo) {
			DataRow dataRow = 
				(DataRow)this.Tables["DEMAND_LINKS"].NewRow();
			// ENTRY_NO is set before the row is added; the caller fills the remaining input
			// columns.
			dataRow["ENTRY_NO"] = entryNo;
			this.Tables["DEMAND_LINKS"].Rows.Add(dataRow);
			return dataRow;
		}
	}
}
