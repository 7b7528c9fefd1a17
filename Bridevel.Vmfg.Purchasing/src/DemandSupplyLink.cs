/*
 * Business-side document for the DEMAND_SUPPLY_LINK table. It names DemandSupplyLinkDataDocument
 * as its data object type and DemandSupplyLinkServicedComponent as its serviced component. The
 * browse, load, find, exists and save methods pass their arguments to the inherited Invoke
 * methods, with key values packed into object arrays in parameter order. The two
 * NewDemandSupplyLinkRow overloads add a row to the in-memory DEMAND_SUPPLY_LINK table after
 * cleaning the id.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Purchasing
{
	/// <summary>
	/// This class provides methods to perform all the functions on the DEMAND_SUPPLY_LINK table,
	/// through the corresponding Data Document object and the Serviced Component.
	/// </summary>
	[Serializable]
	public class DemandSupplyLink : BusinessDocument
	{
		public DemandSupplyLink() : base() {}

		public DemandSupplyLink(string databaseInstanceName) : base(databaseInstanceName) {}

		public override Type DataObjectType {
			get { return typeof(Bridevel.Vmfg.Purchasing.DemandSupplyLinkDataDocument); }
		}

		public override Type ServicedComponentType {
			get { return typeof(Bridevel.Vmfg.Purchasing.DemandSupplyLinkServicedComponent); }
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load(string id)
		{ 
			this.InvokeLoad( new object[] {id});
		}

		public virtual void Load(string supplyType, string supplyBaseID, int supplySeqNo)
		{ 
			// Key values go into the array in the same order as the parameters, so the array order
			// must match the order the data layer expects for this key.
			this.InvokeLoad( new object[] {supplyType, supplyBaseID, supplySeqNo});
		}

		public virtual void Load(string supplyType, string supplyBaseID, int supplySeqNo, int supplyNo)
		{
			this.InvokeLoad( new object[] {supplyType, supplyBaseID, supplySeqNo, supplyNo});
		}

		public virtual void Load(Stream stream, string id)
		{ 
			this.InvokeLoad(stream, new object[] {id});
		}

		public virtual void Find(string id)
		{ 
			this.InvokeFind(new object[] {id});
		}

		public virtual bool Exists(string id)
		{ 
			return (bool) this.InvokeExists(new object[] {id});
		}

		public virtual bool Exists(string supplyBaseID, int supplySeqNo)
		{
			return (bool) this.InvokeExists(new object[] {supplyBaseID, supplySeqNo});
		}

		public virtual bool Exists(string supplyBaseID, int supplySeqNo, int supplyNo)
		{
			return (bool) this.InvokeExists(new object[] {supplyBaseID, supplySeqNo, supplyNo});
		}

		public virtual void Save()
		{ 
			InvokeSave();
		}

		public virtual void Save(Stream stream)
		{
			InvokeSave(stream);
		}

		/// <summary>
		///	 Creates a new row in table DEMAND_SUPPLY_LINK.
		/// </summary>
		/// <param name="id">
		/// 	Primary Key of DEMAND_SUPPLY_LINK
		/// </param>
		/// <returns>
		/// 	DataRow of DEMAND_SUPPLY_LINK
		/// </returns>
		public virtual DataRow NewDemandSupplyLinkRow(string id)
		{
			int	id_integer;

			DataRow dataRow;

			dataRow						= (DataRow) this.Tables["DEMAND_SUPPLY_LINK"].NewRow();

			// Example: "12" stays "12", while "abc", null, "0" and "-5" all become "-1". After
			// this step Convert.ToInt32 below always receives a parsable string.
			if (int.TryParse(id, out id_integer) == false) {
				id = "-1";
			}
			else {
				if (id_integer <= 0) {
					id = "-1";
				}
			}

			// A -1 id is a placeholder. DemandSupplyLinkDataDocument.OnBeforeSave writes a
			// NextTransID value into ID of the first row before saving.
			dataRow["ID"]	= Convert.ToInt32(id);

			// The row is attached to the table before it is returned, so Save includes it even if
			// the caller only fills in columns on the returned row.
			this.Tables["DEMAND_SUPPLY_LINK"].Rows.Add(dataRow);

			return dataRow;
		}

		/// <summary>
		/// Create a DEMAND_SUPPLY_LINK row with the given demand and supply sites.
		/// </summary>
		public virtual DataRow NewDemandSupplyLinkRow(string id, string demandSiteID, string supplySiteID)
		{
			int	id_integer;

			DataRow dataRow;

			dataRow						= (DataRow) this.Tables["DEMAND_SUPPLY_LINK"].NewRow();

			if (int.TryParse(id, out id_integer) == false) {
				id = "-1";
			}
			else {
				if (id_integer <= 0) {
					id = "-1";
				}
			}

			dataRow["ID"]	= Convert.ToInt32(id);
			// The site ids are stored without checks here. The data document declares SUPPLY_SITE
			// and DEMAND_SITE lookups into SITE that report SiteNotFound.
			dataRow["DEMAND_SITE_ID"] = demandSiteID;
			dataRow["SUPPLY_SITE_ID"] = supplySiteID;

			this.Tables["DEMAND_SUPPLY_LINK"].Rows.Add(dataRow);

			return dataRow;
		}

	}
}
