/*
 * A business document for FOB_POINT records keyed by CODE. Browse, load, find, exists and save
 * pass straight to the base Invoke methods. The data document and serviced component it names,
 * FOBPointsDataDocument and FOBPointsServicedComponent, declare the table and serve its database
 * calls.
 */
using System;

using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>  Encapsulates a single record in a FOB_POINT table. </summary>
	[Serializable()]
	public class FOBPoint : BusinessDocument
	{
		public FOBPoint() {}

		public FOBPoint(string databaseInstanceName) : 
				base(databaseInstanceName) {}
		
		public override Type DataObjectType {
			get { return typeof(FOBPointsDataDocument); }
		}

		public override Type ServicedComponentType {
			get { return typeof(FOBPointsServicedComponent); }
		}

		public virtual DataSet Browse(string columnNames, 
				string searchCondition, string sortColumns)	{ 
			// Passes zero for both the start record and the maximum record count.
			return this.InvokeBrowse(
				columnNames, searchCondition, sortColumns, 0, 0); 
		}

		public virtual DataSet Browse(string columnNames, 
			string searchCondition, string sortColumns,	
			int startRecord, int maxRecords) {
			return this.InvokeBrowse(columnNames, 
				searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load() { this.InvokeLoad(); }
		
		public virtual void Load(string code)
		{
			this.InvokeLoad(code);
		}
		
		public virtual void Load(System.IO.Stream stream, 
				string code) {
			this.InvokeLoad(stream, code);
		}
		
		public virtual void LoadByIdentity(string recordIdentity)
		{
			this.InvokeLoadByIdentity(recordIdentity);
		}

		public virtual void Find(string code) { this.InvokeFind(code); }

		public virtual bool Exists(string code) { return InvokeExists(code); }

		public virtual void Save() { this.InvokeSave(); }

		/* Row accessors: */
		
		/// <summary>  
		/// Adds a new row to the FOB_POINT table.
		/// </summary>
		public DataRow NewFOBPointRow(String code) { 
			// The CODE key is set before the row joins the table, and the row is returned for the
			// caller to fill.
			DataRow dataRow = (DataRow)this.Tables["FOB_POINT"].NewRow();
			dataRow["CODE"] = code;
			this.Tables["FOB_POINT"].Rows.Add(dataRow);
			return dataRow;
		}
	}
}
