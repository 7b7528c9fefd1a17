/*
 * Exposes the vendor side of a request for quote as a business document: one RFQ_VENDOR row keyed
 * by RFQ and vendor IDs, with its RFQ_VENDOR_QUOTE lines. Browse, Load, Find, Exists and Save pass
 * their arguments to the base Invoke methods. Those methods work with RFQVendorDataDocument
 * through RFQVendorServicedComponent, the types named by the two type properties. The New...Row
 * helpers add rows to Tables with their key columns filled and return them. When a vendor row's
 * VENDOR_ID changes, contact and address fields are copied from the matching Vendor record.
 */
#region Using Directives
using System;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel.Vmfg.Inventory;

#endregion

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class RFQVendor : BusinessDocument
	{
		#region Constructors
		public RFQVendor() : base()
		{
		}

		public RFQVendor(string databaseInstanceName) : base( databaseInstanceName )
		{
		}
		#endregion

		#region Component Properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(RFQVendorDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(RFQVendorServicedComponent);
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Passes 0 for both startRecord and maxRecords to the same call the paging overload makes.
		/// </summary>
		public virtual DataSet Browse (string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse( columnNames, searchCondition, sortColumns, 0, 0 );
		}

		public virtual DataSet Browse (string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse( columnNames, searchCondition, sortColumns, startRecord, maxRecords );
		}

		public virtual void Load(string rfqID
			, string vendorID
			)
		{
			InvokeLoad(rfqID
			, vendorID
			);
		}

		public virtual void Load(Stream stream
			, string rfqID
			, string vendorID
			)
		{
			base.InvokeLoad(stream
			, rfqID
			, vendorID
			);
		}

		public virtual void Find(string rfqID
			, string vendorID
			)
		{
			InvokeFind(rfqID
			, vendorID
			);
		}

		public virtual bool Exists(string rfqID
			, string vendorID
			)
		{
			return InvokeExists(rfqID
			, vendorID
			);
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
		/// Only the two key columns are set, and every other column keeps what the table gives a
		/// new row until the caller fills it.
		/// </summary>
		public virtual DataRow NewRfqVendorRow(string rfqID
			, string vendorID
			)
		{
			DataRow dataRow = (DataRow)Tables["RFQ_VENDOR"].NewRow();

			dataRow["RFQ_ID"] = rfqID;
			dataRow["VENDOR_ID"] = vendorID;
			Tables["RFQ_VENDOR"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Uses the caller's line number as given, while the two-argument overload below numbers
		/// the line itself.
		/// </summary>
		public virtual DataRow NewRfqVendorQuoteRow(string rfqID
			, string vendorID
			, int rfqLineNo
			)
		{
			DataRow dataRow = (DataRow)Tables["RFQ_VENDOR_QUOTE"].NewRow();

			dataRow["RFQ_ID"] = rfqID;
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["RFQ_LINE_NO"] = rfqLineNo;
			Tables["RFQ_VENDOR_QUOTE"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewRfqVendorQuoteRow(string rfqID, string vendorID)
		{
			int lineNo = 1;
			// A quote line needs a vendor row in the document; with none present the call fails
			// with RFQVendorParentRecordNotFound, citing both IDs.
			if( ((DataTable)this.Tables["RFQ_VENDOR"]).Rows.Count == 0 )
			{
				throw new UserException(this, "RFQVendorParentRecordNotFound", new object[] {rfqID, vendorID} );
			}

			// Default the New Line No.
			DataRow dataRow;
			// Sorting by RFQ_LINE_NO descending puts the highest number first, so only the first
			// row is read and the loop breaks at once.
			foreach( DataRow aRow in Tables["RFQ_VENDOR_QUOTE"].Select("", "RFQ_LINE_NO DESC") )
			{
				lineNo = aRow.ToInt32("RFQ_LINE_NO") + 1;
				break;
			}

			dataRow = (DataRow)Tables["RFQ_VENDOR_QUOTE"].NewRow();
			dataRow["RFQ_ID"] = rfqID;
			dataRow["VENDOR_ID"] = vendorID;
			dataRow["RFQ_LINE_NO"] = lineNo;
			Tables["RFQ_VENDOR_QUOTE"].Rows.Add(dataRow);
			return dataRow;
		}
		#endregion

		#region Event Handlers
		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
			base.OnDataColumnChanged (dataRow, tableName, columnName);
		}

		/// <summary>
		/// Vendor defaults are reapplied only for RFQ_VENDOR rows and only when IsChanging reports
		/// VENDOR_ID, so other edits leave contact and address fields alone.
		/// </summary>
		protected override void OnDataRowChanged(DataRow dataRow, string tableName)
		{
			base.OnDataRowChanged (dataRow, tableName);

			if( tableName == "RFQ_VENDOR" )
			{
				if( this.IsChanging("VENDOR_ID") )
				{
					this.SetVendorDefaults(dataRow);
				}
			}
		}
		#endregion

		#region Private
		/// <summary>
		/// Copies contact and address fields from the Vendor record named by VENDOR_ID. A field is
		/// filled when it is null, and overwritten in any case when the vendor ID itself changed.
		/// So after switching vendors, a CITY typed for the old vendor is replaced by the new
		/// vendor's CITY, while with the same vendor a typed value is kept.
		/// </summary>
		private void SetVendorDefaults(DataRow dataRow)
		{
			string vendorID = dataRow.ToString("VENDOR_ID");
			bool vendorIDChanged = dataRow.IsChangedValue("VENDOR_ID");
		
			Vendor vendor = new Vendor(this.databaseInstanceName);
			vendor.Find(vendorID);

			DataRow vendorRow = vendor.Row;
			// An unknown vendor ID leaves the row unchanged rather than raising an error here.
			if( vendorRow == null )
			{
				return;
			}

			if( dataRow.IsNull("CONTACT_HONORIFIC") || vendorIDChanged )
			{
				dataRow["CONTACT_HONORIFIC"] = vendorRow["CONTACT_HONORIFIC"];
			}

			if( dataRow.IsNull("CONTACT_FIRST_NAME") || vendorIDChanged )
			{
				dataRow["CONTACT_FIRST_NAME"] = vendorRow["CONTACT_FIRST_NAME"];
			}

			if( dataRow.IsNull("CONTACT_INITIAL") || vendorIDChanged )
			{
				dataRow["CONTACT_INITIAL"] = vendorRow["CONTACT_INITIAL"];
			}

			if( dataRow.IsNull("CONTACT_LAST_NAME") || vendorIDChanged )
			{
				dataRow["CONTACT_LAST_NAME"] = vendorRow["CONTACT_LAST_NAME"];
			}

			if( dataRow.IsNull("CONTACT_SALUTATION") || vendorIDChanged )
			{
				dataRow["CONTACT_SALUTATION"] = vendorRow["CONTACT_SALUTATION"];
			}

			if( dataRow.IsNull("CONTACT_PHONE") || vendorIDChanged )
			{
				dataRow["CONTACT_PHONE"] = vendorRow["CONTACT_PHONE"];
			}

			if( dataRow.IsNull("CONTACT_FAX") || vendorIDChanged )
			{
				dataRow["CONTACT_FAX"] = vendorRow["CONTACT_FAX"];
			}

			if( dataRow.IsNull("CONTACT_POSITION") || vendorIDChanged )
			{
				dataRow["CONTACT_POSITION"] = vendorRow["CONTACT_POSITION"];
			}

			if( dataRow.IsNull("NAME") || vendorIDChanged )
			{
				dataRow["NAME"] = vendorRow["NAME"];
			}

			if( dataRow.IsNull("ADDR_1") || vendorIDChanged )
			{
				dataRow["ADDR_1"] = vendorRow["ADDR_1"];
			}

			if( dataRow.IsNull("ADDR_2") || vendorIDChanged )
			{
				dataRow["ADDR_2"] = vendorRow["ADDR_2"];
			}

			if( dataRow.IsNull("ADDR_3") || vendorIDChanged )
			{
				dataRow["ADDR_3"] = vendorRow["ADDR_3"];
			}

			if( dataRow.IsNull("CITY") || vendorIDChanged )
			{
				dataRow["CITY"] = vendorRow["CITY"];
			}

			if( dataRow.IsNull("STATE") || vendorIDChanged )
			{
				dataRow["STATE"] = vendorRow["STATE"];
			}

			if( dataRow.IsNull("ZIPCODE") || vendorIDChanged )
			{
				dataRow["ZIPCODE"] = vendorRow["ZIPCODE"];
			}

			if( dataRow.IsNull("COUNTRY") || vendorIDChanged )
			{
				dataRow["COUNTRY"] = vendorRow["COUNTRY"];
			}
		}
		#endregion
	}
}
