/*
 * Reads and writes vendor contact rows in VMFG VENDOR_CONTACT, keyed by vendor ID and contact
 * number, together with child tables whose set depends on the dataspace version. VendorContact
 * packs key values into arrays for the base Invoke methods and adds rows to the contact and
 * contact email-document tables. VendorContactDataDocument declares the table in its constructor.
 * OnBeforeAll declares it again after loading ApplGlobal, whose DataspaceVersion decides which
 * child tables are attached and which columns key them.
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
	class VendorContact : BusinessDocument
	{
		public VendorContact()
		{
		}

		public VendorContact(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorContactDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(VendorContactServicedComponent);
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

		public virtual void Load(string vendorID, int contactNo)
		{
			InvokeLoad(new object[]{vendorID, contactNo});
		}

		public virtual void Load()
		{
			InvokeLoad(new object[]{});
		}

		public virtual void Load(Stream stream, string vendorID)
		{
			InvokeLoad(stream, new object[]{vendorID});
		}

		public virtual void Find(string vendorID, int contactNo)
		{
			InvokeFind(new object[]{vendorID, contactNo});
		}

		public virtual bool Exists(string vendorID, int contactNo)
		{
			return InvokeExists(new object[]{vendorID, contactNo});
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
		/// Sets both key columns and adds the row to VENDOR_CONTACT before returning it. Tables
		/// must already contain VENDOR_CONTACT.
		/// </summary>
		public virtual DataRow NewVendorContactRow(string vendorID, int contactNo)
		{
			DataRow dataRow = (DataRow)Tables["VENDOR_CONTACT"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["CONTACT_NO"] = contactNo;

			Tables["VENDOR_CONTACT"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// This overload leaves SITE_ID unset, so it matches the three-column child key used for
		/// dataspace versions below 9.0.0.
		/// </summary>
		public virtual DataRow NewVendContEmlDocRow(string vendorID, int contactNo, string docType)
		{
			DataRow dataRow = (DataRow)Tables["VEND_CONT_EML_DOC"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["CONTACT_NO"] = contactNo;
			dataRow["DOCUMENT_TYPE"] = docType;

			Tables["VEND_CONT_EML_DOC"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Also sets SITE_ID, the fourth column of the VEND_CONT_EML_DOC child key at dataspace
		/// version 9.0.0 and later.
		/// </summary>
		public virtual DataRow NewVendContEmlDocRow(string vendorID, int contactNo, string docType, string siteID)
		{
			DataRow dataRow = (DataRow)Tables["VEND_CONT_EML_DOC"].NewRow();
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["CONTACT_NO"] = contactNo;
			dataRow["DOCUMENT_TYPE"] = docType;
			dataRow["SITE_ID"] = siteID;

			Tables["VEND_CONT_EML_DOC"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	class VendorContactServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(VendorContactDataDocument);
			}
		}

		public VendorContactServicedComponent()
		{
		}
	}

	class VendorContactDataDocument : DataDocument
	{
		/// <summary>
		/// Created and loaded in OnBeforeAll and added to disposables there, so it is released
		/// together with the document. It is used only to read the dataspace version.
		/// </summary>
		ApplGlobal applGlobal;

		public VendorContactDataDocument()
		{
			TableDefinition tableDefinition = DeclareTable("VMFG", "VENDOR_CONTACT", "VENDOR_ID", "CONTACT_NO");
			tableDefinition.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			// ApplGlobal must be loaded before DataspaceVersion is compared below.
			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();

			TableDefinition tableDefinition = DeclareTable("VMFG", "VENDOR_CONTACT", "VENDOR_ID", "CONTACT_NO");
			tableDefinition.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
			// The branches are tested from newest to oldest. Version 9.0.0 or later adds both
			// children, with SITE_ID in the email-document key. From 7.1.0 up to, but not
			// including, 9.0.0 the same two children are added without SITE_ID; 7.1.0 itself takes
			// this middle branch. Anything older adds only VEND_CONT_EML_DOC.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "9.0.0") >= 0)
			{
				tableDefinition.AddChildTable("VEND_CONT_EML_DOC", "VENDOR_ID", "CONTACT_NO", "DOCUMENT_TYPE", "SITE_ID");
				tableDefinition.AddChildTable("VEND_CONTACT", "VENDOR_ID", "CONTACT_NO", "CONTACT_ID");
			}
			else if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				tableDefinition.AddChildTable("VEND_CONT_EML_DOC", "VENDOR_ID", "CONTACT_NO", "DOCUMENT_TYPE");
				tableDefinition.AddChildTable("VEND_CONTACT", "VENDOR_ID", "CONTACT_NO", "CONTACT_ID");
			}
			else
			{
				tableDefinition.AddChildTable("VEND_CONT_EML_DOC", "VENDOR_ID", "CONTACT_NO", "DOCUMENT_TYPE");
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
