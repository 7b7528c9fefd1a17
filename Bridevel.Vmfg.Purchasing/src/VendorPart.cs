/*
 * Reads and writes vendor part rows in VMFG VENDOR_PART, linking a vendor to a part and a site.
 * VendorPart packs key values into arrays for the base Invoke methods and adds rows with two,
 * three or four key values set. VendorPartDataDocument builds its table definition only in
 * OnBeforeAll, because the key columns depend on the dataspace version read through ApplGlobal.
 * When each row is saved, it finalizes the long description and rejects rows that have no site.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class VendorPart : BusinessDocument
	{
		public VendorPart()
		{
		}

		public VendorPart(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorPartDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(VendorPartServicedComponent);
			}
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load(string vendorID)
		{
			InvokeLoad(new object[]{vendorID});
		}

		/// <summary>
		/// The Load overloads pass one, two or three key values, each a leading part of the
		/// declared key VENDOR_ID, PART_ID, SITE_ID.
		/// </summary>
		public virtual void Load(string vendorID, string partID)
		{
			InvokeLoad(new object[]{vendorID, partID});
		}

		public virtual void Load(string vendorID, string partID, string siteID)
		{
			InvokeLoad(new object[]{vendorID, partID, siteID});
		}

		public virtual void Load(Stream stream, string vendorID)
		{
			InvokeLoad(stream, new object[]{vendorID});
		}

		public virtual void Find(string vendorID, string partID)
		{
			InvokeFind(new object[]{vendorID, partID});
		}

		public virtual bool Exists(string vendorID, string partID)
		{
			return InvokeExists(new object[]{vendorID, partID});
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
		/// SITE_ID is left unset here. If the row is still null in SITE_ID when it is saved,
		/// OnSaveRow throws SiteIDRequired.
		/// </summary>
		public virtual DataRow NewVendorPartRow(string vendorID, string partID)
		{
			DataRow dataRow = (DataRow)Tables["VENDOR_PART"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["PART_ID"] = partID;

			Tables["VENDOR_PART"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewVendorPartRow(string vendorID, string partID, string siteID)
		{
			DataRow dataRow = (DataRow)Tables["VENDOR_PART"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["PART_ID"] = partID;
			dataRow["SITE_ID"] = siteID;

			Tables["VENDOR_PART"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// VENDOR_PART_ID is a key column only for dataspace versions above 7.1.2.
		/// </summary>
		public virtual DataRow NewVendorPartRow(string vendorID, string partID, string vendorPartID, string siteID)
		{
			DataRow dataRow = (DataRow)Tables["VENDOR_PART"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["PART_ID"] = partID;
			dataRow["VENDOR_PART_ID"] = vendorPartID;
			dataRow["SITE_ID"] = siteID;

			Tables["VENDOR_PART"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	public class VendorPartServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorPartDataDocument);
			}
		}

		public VendorPartServicedComponent()
		{
		}
	}

	public class VendorPartDataDocument : DataDocument
	{
		ApplGlobal applGlobal;
		/// <summary>
		/// Created with the document and used only in OnSaveRow to finalize LONG_DESCRIPTION.
		/// </summary>
		Utility utility = new Utility();

		public VendorPartDataDocument()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();

			TableDefinition tableDefinition;
			// Version 7.1.2 or older takes a three-column key; 7.1.3, for example, gets
			// VENDOR_PART_ID as a fourth key column.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.2") <= 0)
			{
				tableDefinition = DeclareTable("VMFG", "VENDOR_PART", "VENDOR_ID", "PART_ID", "SITE_ID");
			}
			else
			{
				tableDefinition = DeclareTable("VMFG", "VENDOR_PART", "VENDOR_ID", "PART_ID", "SITE_ID", "VENDOR_PART_ID");
			}

			tableDefinition.AddRelatedTable(null, "VMFG", "PART", "PART_ID", "ID").NotFoundErrorMessageName = "PartNotFound";
			// The column lists are comma-separated so that PART_ID and SITE_ID together match the
			// PART_SITE pair.
			tableDefinition.AddRelatedTable(null, "VMFG", "PART_SITE", "PART_ID,SITE_ID", "PART_ID,SITE_ID").NotFoundErrorMessageName = "PartNotFound";
			tableDefinition.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
		}

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);

			// Rows that are neither new nor modified skip the checks below.
			if (!dataRow.IsNewOrModified)
				return;

			switch(tableName)
			{
				case "VENDOR_PART":
					// The long description is finalized before the site check. A row that then
					// fails with SiteIDRequired has therefore already been passed to
					// FinalizeBinary.
					if (!dataRow.IsNull("LONG_DESCRIPTION"))
						utility.FinalizeBinary(dataRow);

					if (dataRow.IsNull("SITE_ID"))
						throw new UserException(this, "SiteIDRequired");

					break;
			}
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);
		}
	}
}
