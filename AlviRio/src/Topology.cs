/*
 * Manages a topology of ENTITY rows and their child SITE rows. Each row can name database
 * instances, and saving checks those names against BRIDEVEL.DATABASE_INSTANCE. Topology is the
 * client-side document: it creates rows and forwards browse, load and save to its base class. Both
 * Topology and TopologyServicedComponent report TopologyDataDocument as their data object type.
 * During a save, OnBeforeSave rejects the save if two VMFG instances share provider, driver and
 * data source. OnSaveRow then checks each non-deleted ENTITY or SITE row, and OnAfterSave closes
 * the query that OnBeforeSave left open in a field.
 */
using System;
using System.ComponentModel;
using System.EnterpriseServices;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace AlviRio
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Topology : BusinessDocument
	{
		public Topology()
		{}

		public Topology(string databaseInstanceName) : base(databaseInstanceName)
		{}

		public override Type DataObjectType { get {return typeof(TopologyDataDocument);} }
		public override Type ServicedComponentType { get {return typeof(TopologyServicedComponent);} }

		public virtual void Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Only the three text arguments come from the caller; the two trailing numeric
			// arguments are always passed as zero.
			InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// The row is added to ENTITY before it is returned, so the caller fills in the remaining
		/// columns on a row the table already holds.
		/// </summary>
		public DataRow NewEntityRow(string entityID)
		{
			DataRow entityRow = (DataRow) Tables["ENTITY"].NewRow();
			entityRow["ID"] = entityID;
			Tables["ENTITY"].Rows.Add(entityRow);

			return entityRow;
		}

		/// <summary>
		/// Only ENTITY_ID and SITE_ID are set; this method does not create or look up the parent
		/// ENTITY row.
		/// </summary>
		public virtual DataRow NewSiteRow(string entityID, string siteID)
		{
			DataRow siteRow = (DataRow) Tables["SITE"].NewRow();
			siteRow["ENTITY_ID"] = entityID;
			siteRow["SITE_ID"] = siteID;
			Tables["SITE"].Rows.Add(siteRow);

			return siteRow;
		}

		/// <summary>
		/// Both handlers forward unchanged to the base class, so this class adds no rules of its
		/// own for column changes or deletes.
		/// </summary>
		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			base.OnDataColumnChanging (dataRow, tableName, columnName, proposedValue);
		}

		protected override void OnDataRowDeleting(DataRow dataRow, string tableName)
		{
			base.OnDataRowDeleting (dataRow, tableName);
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class TopologyServicedComponent : ServicedDocument
	{
		public override Type DataObjectType { get {return typeof(TopologyDataDocument);} }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class TopologyDataDocument : DataDocument
	{
		public TopologyDataDocument()
		{
			// ENTITY is keyed by ID, and SITE is its child table linked through ENTITY_ID with
			// SITE_ID as its own key.
			TableDefinition instanceTable = DeclareTable("BRIDEVEL", "ENTITY", "ID");
			instanceTable.AddChildTable("SITE", "ENTITY_ID", "SITE_ID");
		}
		
		/// <summary>
		/// Opened in OnBeforeSave and closed in OnAfterSave, so the two calls must stay paired for
		/// each save.
		/// </summary>
		Query query;

		/// <summary>
		/// The duplicate check reads every VMFG instance from the database and does not look at the
		/// rows in the DataSet being saved.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);

			DataRow[] rowArray;

			// Check for duplicate data source paths
			query = NewQuery();
			query.Prepare("select INSTANCE_NAME, INSTANCE_TYPE, PROVIDER, DRIVER, DATASOURCE from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_TYPE = 'VMFG'");
			query.Execute();
			
			// The rows go into a separate DataSet named after this document's database instance,
			// so the saved DataSet is left untouched.
			DataSet instanceDataSet = new DataSet(this.DatabaseInstanceName);
			query.FillDataSet(instanceDataSet, "DATABASE_INSTANCE", 0, 0);
			DataTable CdsTable = (DataTable) instanceDataSet.Tables["DATABASE_INSTANCE"];

			foreach(DataRow CdsRow in CdsTable.Rows)
			{
				// Each row matches itself, so more than one match means a second instance with the
				// same three values.
				rowArray = CdsTable.Select("PROVIDER = '{0}' AND DRIVER = '{1}' AND DATASOURCE = '{2}'", null, CdsRow["PROVIDER"], CdsRow["DRIVER"], CdsRow["DATASOURCE"]);
				// For example, two VMFG instances with the same PROVIDER, DRIVER and DATASOURCE
				// each match both rows, so the first one reached throws with its own DATASOURCE
				// and INSTANCE_NAME.
				if(rowArray.Length > 1)
					throw new UserException(this, "Topology_DuplicateDataSource", CdsRow["DATASOURCE"], CdsRow["INSTANCE_NAME"]);
			}
		}

		/// <summary>
		/// The base handler runs first; rows from tables other than ENTITY and SITE get no further
		/// checks here.
		/// </summary>
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			if(tableName == "ENTITY")
				FinalizeEntityRow(dataRow);
			else if(tableName == "SITE")
				FinalizeSiteRow(dataRow);
		}
		
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
			// This relies on OnBeforeSave having assigned the field earlier in the same save.
			query.Close();
		}

		void FinalizeEntityRow(DataRow dataRow)
		{
			// Deleted rows are not validated because their linked instance no longer matters.
			if(dataRow.IsDeleted) return;

			// An entity checks only VFIN_INSTANCE_NAME, and a null value means no instance is
			// linked, so nothing is checked.
			if(!dataRow.IsNull("VFIN_INSTANCE_NAME"))
			{
				Query query = NewQuery();
				// If NewQuery returns null, the lookup is skipped and the row passes unchecked.
				if(query != null)
				{
					query.Prepare("select instance_type from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
					query.Parameters[0] = dataRow["VFIN_INSTANCE_NAME"];
					query.Execute();
					// A name missing from DATABASE_INSTANCE leaves ok false, so an unknown
					// instance is rejected the same as one of the wrong type.
					bool ok = false;
					if(query.Read())
						ok = query.ToString("INSTANCE_TYPE") == "VFIN";
					// The query is disposed before the possible throw, so it is released whether
					// or not the row passes.
					query.Dispose();
					// The error carries the rejected instance name and the entity's ID.
					if(!ok) throw new UserException(this, "Topology_InvalidVfinInstance", dataRow["VFIN_INSTANCE_NAME"], dataRow["ID"]);
				}
			}
		}

		void FinalizeSiteRow(DataRow dataRow)
		{
			// Each optional instance column on a site is checked on its own: when set, it must
			// name an instance whose INSTANCE_TYPE matches that column, for example
			// VSCP_INSTANCE_NAME only accepts type VSCP.
			if(dataRow.IsDeleted) return;

			// The five site blocks below repeat the entity check and differ only in the column,
			// the expected type and the message key.
			if(!dataRow.IsNull("VMFG_INSTANCE_NAME"))
			{
				Query query = NewQuery();
				if(query != null)
				{
					query.Prepare("select instance_type from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
					query.Parameters[0] = dataRow["VMFG_INSTANCE_NAME"];
					query.Execute();
					bool ok = false;
					if(query.Read())
						ok = query.ToString("INSTANCE_TYPE") == "VMFG";
					query.Dispose();
					// Site errors report SITE_ID rather than the parent's ENTITY_ID.
					if(!ok) throw new UserException(this, "Topology_InvalidVmfgInstance", dataRow["VMFG_INSTANCE_NAME"], dataRow["SITE_ID"]);
				}
			}

			if(!dataRow.IsNull("VSCP_INSTANCE_NAME"))
			{
				Query query = NewQuery();
				if(query != null)
				{
					query.Prepare("select instance_type from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
					query.Parameters[0] = dataRow["VSCP_INSTANCE_NAME"];
					query.Execute();
					bool ok = false;
					if(query.Read())
						ok = query.ToString("INSTANCE_TYPE") == "VSCP";
					query.Dispose();
					if(!ok) throw new UserException(this, "Topology_InvalidVscpInstance", dataRow["VSCP_INSTANCE_NAME"], dataRow["SITE_ID"]);
				}
			}

			if(!dataRow.IsNull("VTA_INSTANCE_NAME"))
			{
				Query query = NewQuery();
				if(query != null)
				{
					query.Prepare("select instance_type from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
					query.Parameters[0] = dataRow["VTA_INSTANCE_NAME"];
					query.Execute();
					bool ok = false;
					if(query.Read())
						ok = query.ToString("INSTANCE_TYPE") == "VTA";
					query.Dispose();
					if(!ok) throw new UserException(this, "Topology_InvalidVtaInstance", dataRow["VTA_INSTANCE_NAME"], dataRow["SITE_ID"]);
				}
			}

			if(!dataRow.IsNull("VQ_INSTANCE_NAME"))
			{
				Query query = NewQuery();
				if(query != null)
				{
					query.Prepare("select instance_type from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
					query.Parameters[0] = dataRow["VQ_INSTANCE_NAME"];
					query.Execute();
					bool ok = false;
					if(query.Read())
						ok = query.ToString("INSTANCE_TYPE") == "VQ";
					query.Dispose();
					if(!ok) throw new UserException(this, "Topology_InvalidVqInstance", dataRow["VQ_INSTANCE_NAME"], dataRow["SITE_ID"]);
				}
			}

			// IQM is the last column checked; a site with all five instance columns null passes
			// with no queries at all.
			if(!dataRow.IsNull("IQM_INSTANCE_NAME"))
			{
				Query query = NewQuery();
				if(query != null)
				{
					query.Prepare("select instance_type from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
					query.Parameters[0] = dataRow["IQM_INSTANCE_NAME"];
					query.Execute();
					bool ok = false;
					if(query.Read())
						ok = query.ToString("INSTANCE_TYPE") == "IQM";
					query.Dispose();
					if(!ok) throw new UserException(this, "Topology_InvalidIqmInstance", dataRow["IQM_INSTANCE_NAME"], dataRow["SITE_ID"]);
				}
			}
		}
	}
}
