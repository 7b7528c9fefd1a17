/*
 * Reads and writes vendor address rows in the VMFG VENDOR_ADDRESS table, keyed by vendor ID and
 * address number. VendorAddress is the caller-facing document: its browse, load, find, exists and
 * save methods pack their key values into arrays and hand them to the base Invoke methods. Its two
 * Type properties point the base class at VendorAddressDataDocument and
 * VendorAddressServicedComponent. VendorAddressDataDocument declares the table, its key and seven
 * lookup tables, and sets column rules after each load.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class VendorAddress : BusinessDocument
	{
		public VendorAddress()
		{
		}

		public VendorAddress(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorAddressDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(VendorAddressServicedComponent);
			}
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Passes 0 for both startRecord and maxRecords, so it is the same as calling the
			// five-argument overload with two zeros.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load(string vendorID)
		{
			// Passes only VENDOR_ID, the first of the two key columns declared in
			// VendorAddressDataDocument.
			InvokeLoad(new object[]{vendorID});
		}

		public virtual void Load(string vendorID, int addrNo)
		{
			InvokeLoad(new object[]{vendorID, addrNo});
		}

		public virtual void Load()
		{
			// Hands InvokeLoad an empty key array.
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
		/// The new row goes into the VENDOR_ADDRESS table before it is returned, so the caller
		/// fills the remaining columns on a row the table already holds. Tables must already
		/// contain VENDOR_ADDRESS, for example after a Load.
		/// </summary>
		public virtual DataRow NewVendorAddressRow(string vendorID, int addrNo)
		{
			DataRow dataRow = (DataRow)Tables["VENDOR_ADDRESS"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["ADDR_NO"] = addrNo;

			Tables["VENDOR_ADDRESS"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	public class VendorAddressServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorAddressDataDocument);
			}
		}

		public VendorAddressServicedComponent()
		{
		}
	}

	public class VendorAddressDataDocument : DataDocument
	{
		public VendorAddressDataDocument()
		{
			// The key column order, VENDOR_ID then ADDR_NO, matches the order of values in the
			// arrays built by Load, Find and Exists.
			TableDefinition vendorAddressTableDef = DeclareTable("VMFG", "VENDOR_ADDRESS", "VENDOR_ID", "ADDR_NO");
			// Each related table maps a local column to the column it refers to in the other
			// table, here VENDOR_ID to VENDOR.ID. The not-found message name is set on the
			// definition that AddRelatedTable returns.
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "STATE_PROVINCE", "STATE", "CODE").NotFoundErrorMessageName = "StateNotFound";
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "VAT", "VAT_CODE", "CODE").NotFoundErrorMessageName = "VatCodeNotFound";
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "COUNTRY", "COUNTRY_ID", "ID").NotFoundErrorMessageName = "VendorCountryNotFound";
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "PORT_OF_TRANS", "TRANS_CODE", "CODE").NotFoundErrorMessageName = "VendorPortOfTransNotFound";
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "LABEL_FORMAT", "DEF_LBL_FORMAT_ID", "ID").NotFoundErrorMessageName = "LabelFormatIDNotFound";
			vendorAddressTableDef.AddRelatedTable(null, "VMFG", "CARRIER", "CARRIER_ID", "ID").NotFoundErrorMessageName = "CarrierNotFound";
		}

		/// <summary>
		/// Runs the base hook first and then sets rules on the loaded dataset's columns.
		/// VAT_OVERRIDE_SEQ defaults to P and accepts only P or V. DISP_PALLET_REQ accepts D, Y or
		/// N, and no default is set for it here.
		/// </summary>
		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);

			DataColumn dataColumn = (DataColumn)dataSet.Tables["VENDOR_ADDRESS"].Columns["VAT_OVERRIDE_SEQ"];
			dataColumn.DefaultValue = "P";
			dataColumn.RangeList = "P,V";

			dataColumn = (DataColumn)dataSet.Tables["VENDOR_ADDRESS"].Columns["DISP_PALLET_REQ"];
			dataColumn.RangeList = "D,Y,N";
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
