/*
 * An obsolete business document for single ENTITY records keyed by ID. Its browse, load, find,
 * exists and save calls forward to the base class Invoke methods. Its two type properties tell the
 * base class to use EntitiesDataDocument and EntitiesServicedComponent, which are declared below.
 */
using System;

using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
	[Serializable]
	[Obsolete("Entity is obsolete. Use AccountingEntity instead.", false)]
	class Entity : BusinessDocument
	{
		public Entity() {}

		public Entity(string databaseInstanceName) : 
				base(databaseInstanceName) {}
		
		public override Type DataObjectType {
			get { return typeof(EntitiesDataDocument); }
		}

		public override Type ServicedComponentType {
			get { return typeof(EntitiesServicedComponent); }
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
		
		public virtual void Load(string id)
		{
			this.InvokeLoad(id);
		}
		
		public virtual void Load(System.IO.Stream stream, 
				string id) {
			this.InvokeLoad(stream, id);
		}
		
		public virtual void LoadByIdentity(string recordIdentity)
		{
			this.InvokeLoadByIdentity(recordIdentity);
		}

		public virtual void Find(string id) { this.InvokeFind(id); }

		public virtual bool Exists(string id) { return InvokeExists(id); }

		public virtual void Save() { this.InvokeSave(); }

		/* Row accessors: */
		
		/// <summary>  
		/// Adds a new row to the ENTITY table.
		/// </summary>
		public DataRow NewEntityRow(String id) { 
			// The key is set before the row is added, and the row is returned so the caller can
			// fill the other columns.
			DataRow dataRow = (DataRow)this.Tables["ENTITY"].NewRow();
			dataRow["ID"] = id;
			this.Tables["ENTITY"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	class EntitiesServicedComponent : Bridevel.DataLogic.ServicedDocument
	{
		public override Type DataObjectType {
			get { return typeof(EntitiesDataDocument); }
		}
	}

	/// <summary>
	/// The data-side document; its constructor registers VMFG.ENTITY with ID as the key column.
	/// </summary>
	class EntitiesDataDocument : Bridevel.DataLogic.DataDocument
	{
		public EntitiesDataDocument() 
		{	
			DeclareTable("VMFG", "ENTITY", "ID");
		}
	}
}
