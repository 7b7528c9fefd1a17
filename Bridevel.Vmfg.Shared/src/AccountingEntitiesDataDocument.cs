/*
 * Describes the ACCOUNTING_ENTITY table to the data layer and fixes default values and allowed
 * codes for its flag columns. The constructor declares the table, keyed on ID, with three lookups;
 * each lookup names the message reported when the referenced row is missing. OnAfterLoad runs
 * after each load and sets the column metadata on the dataset that was returned, not on the table
 * declaration.
 */
using Bridevel.Data;
using AlviRio;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{					
	/// <summary>Data Document AccountingEntities</summary>
	public class AccountingEntitiesDataDocument : DataDocument
	{
		public AccountingEntitiesDataDocument()
		{
			#region table ACCOUNTING_ENTITY
			TableDefinition table;
			// ID is the only key column, which matches the single id argument that the
			// AccountingEntity wrapper passes to Load, Find and Exists.
			table = DeclareTable("VMFG", "ACCOUNTING_ENTITY", new string[] {
				"ID"
			});
			RelatedTableDefinition relatedCountry;
			relatedCountry = table.AddRelatedTable("COUNTRY_ID", "VMFG", "COUNTRY", "COUNTRY_ID", "ID", new string[] {
			});
			// When a COUNTRY_ID value has no matching row in VMFG.COUNTRY, the error is reported
			// under the message name CountryNotFound.
			relatedCountry.NotAvailableErrorMessageName = "CountryNotFound";

			RelatedTableDefinition relatedUnits;
			relatedUnits = table.AddRelatedTable("SHIPPING_WEIGHT_UM", "VMFG", "UNITS", "DEF_SHIP_WEIGHT_UM", "UNIT_OF_MEASURE", new string[] {
			});
			relatedUnits.NotAvailableErrorMessageName = "UnitOfMeasureNotFound";

			RelatedTableDefinition relatedFinancialCalendar;
			relatedFinancialCalendar = table.AddRelatedTable("FINANCIAL_CAL", "VMFG", "FINANCIAL_CALENDAR", "CALENDAR_ID", "ID", new string[] {
			});
			relatedFinancialCalendar.NotAvailableErrorMessageName = "CalendarNotFound";
			#endregion
		}
		
		/// <summary>
		/// The base load runs first so the tables exist. Then each listed column gets a starting
		/// value and a comma separated RangeList of accepted codes. For example, COSTING_METHOD
		/// starts at A and accepts S, A or V.
		/// </summary>
		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues) {
			base.OnAfterLoad(dataSet, keyValues);
			Bridevel.Data.DataColumn column;
			
			// Each lookup here assumes the loaded dataset has the ACCOUNTING_ENTITY table and that
			// the named column is in it.
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["BURDEN_SOURCE"];
			column.DefaultValue = "R";
			column.RangeList = "O,R";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["COMMISSION_SUPPORT"];
			column.DefaultValue = "Y";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["COSTING_INTERLEVEL"];
			column.DefaultValue = "S";
			column.RangeList = "F,S";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["COSTING_SOURCE"];
			column.DefaultValue = "I";
			column.RangeList = "I,P";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["COSTING_STD_LABOR"];
			column.DefaultValue = "H";
			// The default H is the second code in the list, so defaults do not always match the
			// first listed code.
			column.RangeList = "Q,H";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["COSTING_WIP_METHOD"];
			column.DefaultValue = "P";
			column.RangeList = "P,A";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["COSTING_METHOD"];
			column.DefaultValue = "A";
			column.RangeList = "S,A,V";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["INTRASTAT_ENABLED"];
			column.DefaultValue = "N";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["VAT_DISCOUNTED"];
			column.DefaultValue = "N";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["VAT_ENABLED"];
			column.DefaultValue = "N";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["VAT_ON_FREIGHT"];
			column.DefaultValue = "N";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["VERIFY_INTRASTAT"];
			column.DefaultValue = "N";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["WITHHOLD_ENABLED"];
			column.DefaultValue = "N";
			column.RangeList = "Y,N";			
			
			column = (Bridevel.Data.DataColumn)dataSet.Tables["ACCOUNTING_ENTITY"].Columns["STATUS"];
			column.DefaultValue = "A";
			// STATUS accepts only A, so its default is also its only allowed value.
			column.RangeList = "A";			
			
		}
	}
}
