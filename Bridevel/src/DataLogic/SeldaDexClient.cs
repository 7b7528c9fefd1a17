/*
 * Plain data holders. The event arguments carry a noun and an XML document string. The noun
 * description derives its granularity from the noun in its constructor. The dimension entry holds
 * list identifiers, status, dates, a read-only flag and a sequence number.
 */
using System;
using Bridevel.Data;
using System.Xml.Serialization;

namespace Bridevel.DataLogic
{
	#region - ESB event argument classes - 
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class SeldaDexCreateBodEventArgs : EventArgs {
		/// <summary>
		/// The noun is fixed at construction. The document stays null until Document is set.
		/// </summary>
		private string noun;
		private string xmlDocument;
		
		public SeldaDexCreateBodEventArgs(string noun)
		{
			this.noun = noun;
		}
		
		/// <summary>
		/// Noun specifies the type of object that was synced and the data that is contained in the document.
		/// </summary>
		public string Noun {
			get { return this.noun; }
		}
		
		/// <summary>
		/// The document is an XML formatted BOD document that includes data from the Visual database.
		/// </summary>
		public string Document {
			get { return this.xmlDocument; }
			set { this.xmlDocument = value; }
		}
	}
	#endregion
	
	#region - ESB (Movex) -
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class SeldaDexNounInfo
	{
		public string Noun;
		public string BusinessObjectClassName;
		/// <summary>
		/// Both the field initializer and the constructor set Location. The public fields can still
		/// be changed after construction.
		/// </summary>
		public SeldaDexNounGranularity Granularity = SeldaDexNounGranularity.Location;
		public bool IsSOR;
		public bool CanSync;
		public bool CanProcess;
		public bool IsActive;
		
		public SeldaDexNounInfo(
			string noun, 
			string businessObjectClassName, 
			bool isSOR, 
			bool canSync, 
			bool canProcess, 
			bool isActive
		)
		{
			this.Noun = noun;
			this.BusinessObjectClassName = businessObjectClassName;
			this.IsSOR = isSOR;
			this.CanSync = canSync;
			this.CanProcess = canProcess;
			this.IsActive = isActive;
			this.Granularity = SeldaDexNounGranularity.Location;
			
			// Set granularity explicitly rather than having to change all existing references.
			if (noun == "Accounts" ||
				noun == "ChartOfAccounts" ||
				noun == "AccountingBook" ||
				noun == "AccountingBookDefinition" ||
				noun == "AccountingChart" ||
				noun == "AccountingPeriod" ||
				noun == "Codes" ||
				noun == "CodeDefinition" ||
				noun == "Currency" ||
				noun == "ExchangeRates" ||
				noun == "LedgerSetup" ||
				noun == "FinancialCalendar"
			)
			{
				// Tenant granularity covers the accounts, accounting book, chart, period, code,
				// currency, exchange-rate, ledger setup and financial calendar nouns listed above.
				this.Granularity = SeldaDexNounGranularity.Tenant;
			}
			else if (noun == "ShopResource" ||
				noun == "Customer" ||
				noun == "CustomerPartyMaster" ||
				noun == "Vendor" ||
				noun == "Supplier" ||
				noun == "SupplierPartyMaster" ||
				noun == "Part" ||
				noun == "Person" ||
				noun == "Employee" ||
				noun == "Personnel" ||
				noun == "CompanyAddress" ||
				noun == "ShipToAddress" ||
				noun == "Location" ||
				noun == "ConstrainedResource"
			)
			{
				// Entity granularity covers the resource, customer, vendor, supplier, part,
				// person, employee, personnel, address, location and constrained-resource nouns
				// listed above.
				this.Granularity = SeldaDexNounGranularity.Entity;
			}
		}
	}
	#endregion
	
	#region - CodesDimension -
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class SeldaDexDimensionInfo
	{
		/// <summary>
		/// These public fields are not validated and can be set directly as well as through the
		/// constructor.
		/// </summary>
		public string DimensionID;
		public string ListID;
		public string ListAgencyID;
		public string Type;
		public string Description;
		public string Status;
		public DateTime EffectiveDate;
		public DateTime ExpirationDate;
		public bool IsReadOnly;    // boolean - some of the values in a dimension are read-only, system values and cannot be changed by the user.
		public int SequenceNo;
		
		/// <summary>
		/// Copies each argument into the field of the same name, one to one, with no checks.
		/// </summary>
		public SeldaDexDimensionInfo(
			string dimensionID, 
			string listID, 
			string listAgencyID, 
			string type, 
			string description, 
			string status, 
			DateTime effectiveDate, 
			DateTime expirationDate, 
			bool isReadOnly,
			int sequenceNo
		)
		{
			this.DimensionID = dimensionID;
			this.ListID = listID;
			this.ListAgencyID = listAgencyID;
			this.Type = type;
			this.Description = description;
			this.Status = status;
			this.EffectiveDate = effectiveDate;
			this.ExpirationDate = expirationDate;
			this.IsReadOnly = isReadOnly;
			this.SequenceNo = sequenceNo;
		}
	}
	#endregion
}
