/*
 * Declares the SERVICE table layout in the VMFG schema, with its lookups and three child tables,
 * and applies save rules to new or modified rows. A service must have a usage unit and a vendor. A
 * binary row holding BITS is passed to the shared Utility to be finalized.
 */
#region Using Directives
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
#endregion

namespace Bridevel.Vmfg.Purchasing
{
	public class ServiceDataDocument : DataDocument
	{
		/// <summary>
		/// One Utility instance serves every binary row saved through this document.
		/// </summary>
		private Utility utility = new Utility();

		#region Constructors
		public ServiceDataDocument() : base()
		{
			TableDefinition parentTable;

			parentTable = this.DeclareTable("VMFG", "SERVICE"
				,"ID"
				);
			
			parentTable.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID").NotFoundErrorMessageName = "VendorNotFound";
			parentTable.AddRelatedTable(null, "VMFG", "UNITS",	"USAGE_UM", "UNIT_OF_MEASURE").NotFoundErrorMessageName = "UnitOfMeasureNotFound";
			parentTable.AddRelatedTable(null, "VMFG", "VAT", "VAT_CODE", "CODE").NotFoundErrorMessageName = "VatCodeNotFound";
			parentTable.AddRelatedTable(null, "VMFG", "PART", "SERVICE_PART_ID", "ID").NotFoundErrorMessageName = "PartNotFound";

			parentTable.AddChildTable("SERVICE_BINARY"
				,"SERVICE_ID"
				,"TYPE"
				);

			parentTable.AddChildTable("SERVICE_UNIT_CONV"
				,"SERVICE_ID"
				,"FROM_UM"
				,"TO_UM"
				);

			parentTable.AddChildTable("SERVICE_SITE"
				,"SERVICE_ID"
				,"SITE_ID"
				);
		}
		#endregion

		#region Events
		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);
		}		

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			
			// Unchanged rows are skipped before any table-specific check, so an existing record
			// lacking USAGE_UM or VENDOR_ID fails only once it is edited.
			if( ! dataRow.IsNewOrModified )
			{
				return;
			}

			switch(tableName)
			{
				case "SERVICE":
					this.ValidateService(dataRow);
					break;

				case "SERVICE_BINARY":
					// Binary rows with null BITS are saved without calling FinalizeBinary.
					if( ! dataRow.IsNull("BITS") ) 
					{
						utility.FinalizeBinary(dataRow);
					}
					break;
			}
		}

		/// <summary>
		/// USAGE_UM is checked first, so a row missing both fields reports ServiceUsageUMRequired.
		/// </summary>
		private void ValidateService(DataRow dataRow)
		{
			// make sure vendor and unit of measure
			// have been supplied.
			if( dataRow.IsNull("USAGE_UM"))
			{
				throw new UserException(this, "ServiceUsageUMRequired", new string[0]);
			}
            
			if(dataRow.IsNull("VENDOR_ID"))
			{
				throw new UserException(this, "VendorIDReqd", new string[0]);
			}
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
		}
		#endregion
	}
}
