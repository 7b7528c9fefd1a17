/*
 * Reads and writes vendor remittance address rows in VMFG VENDOR_REMIT_ADDR, keyed by vendor ID
 * and address number. VendorRemitAddress packs key values into arrays for the base Invoke methods
 * and adds new rows with both key columns set. VendorRemitAddressDataDocument declares the table
 * only in OnBeforeAll, after loading ApplGlobal, because the vendor lookup it adds depends on the
 * dataspace version.
 */
using System;
using System.IO;
using Bridevel.Vmfg.Shared;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class VendorRemitAddress : BusinessDocument
	{
		public VendorRemitAddress()
		{
		}

		public VendorRemitAddress(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorRemitAddressDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(VendorRemitAddressServicedComponent);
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
			// Passes only VENDOR_ID, the first of the two key columns VENDOR_ID and ADDR_NO.
			InvokeLoad(new object[]{vendorID});
		}

		public virtual void Load(string vendorID, int addrNo)
		{
			InvokeLoad(new object[]{vendorID, addrNo});
		}

		public virtual void Load()
		{
			InvokeLoad(new object[]{});
		}

		public virtual void Load(Stream stream, string vendorID)
		{
			InvokeLoad(stream, new object[]{vendorID});
		}

		public virtual void Find(string vendorID, int addrNo)
		{
			InvokeFind(new object[]{vendorID, addrNo});
		}

		public virtual bool Exists(string vendorID, int addrNo)
		{
			return InvokeExists(new object[]{vendorID, addrNo});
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
		/// Sets both key columns and adds the row to VENDOR_REMIT_ADDR before returning it. Tables
		/// must already contain that table.
		/// </summary>
		public virtual DataRow NewVendorRemitAddressRow(string vendorID, int addrNo)
		{
			DataRow dataRow = (DataRow)Tables["VENDOR_REMIT_ADDR"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["ADDR_NO"] = addrNo;

			Tables["VENDOR_REMIT_ADDR"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	public class VendorRemitAddressServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorRemitAddressDataDocument);
			}
		}

		public VendorRemitAddressServicedComponent()
		{
		}
	}

	public class VendorRemitAddressDataDocument : DataDocument
	{
		/// <summary>
		/// Created, registered in disposables and loaded in OnBeforeAll. It is read only for
		/// DataspaceVersion.
		/// </summary>
		ApplGlobal applGlobal;

		public VendorRemitAddressDataDocument()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();

			TableDefinition vendRemAddrTableDef = DeclareTable("VMFG", "VENDOR_REMIT_ADDR", "VENDOR_ID", "ADDR_NO");
			// At version 7.1.0 or later, the VENDOR relation is declared with SITE_ID as an extra
			// argument. Older dataspaces relate VENDOR_ID to VENDOR.ID alone.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				vendRemAddrTableDef.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID", "SITE_ID").NotFoundErrorMessageName = "VendorNotFound";
			}
			else
			{
				vendRemAddrTableDef.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
			}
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
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);
		}
	}
}
