/*
 * Declares the WITHHOLDING table keyed by CODE, with a related ACCOUNT lookup on TAX_GL_ACCT_ID,
 * and validates the tax columns of each saved row.
 */
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Represents a Withholding data document.
	/// </summary>
	public class WithholdingDataDocument : DataDocument
	{
		#region Constructor / Destructor
		/// <summary>
		/// Default constructor for a WithholdingDataDocument.
		/// </summary>
		public WithholdingDataDocument()
		{
			// *** DECLARE PARENT TABLES ***
			TableDefinition parentTable = DeclareTable("VMFG", "WITHHOLDING", "CODE");
			parentTable.AddRelatedTable(null, "VMFG", "ACCOUNT", "TAX_GL_ACCT_ID", "ID", new string[] {}).NotFoundErrorMessageName = "GLAcctIDNotFound";
		}
		#endregion

		#region Save
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
			
			// The checks apply only to new or modified rows. TAX_PERCENT and TAX_GL_ACCT_ID are
			// required, and neither percentage may be negative. A missing TAX_ALLOWANCE_PCT is
			// filled with 0 rather than rejected, so a row with a null allowance and a percent of
			// 5 saves with an allowance of 0.
			if (tableName == "WITHHOLDING")
				foreach (Bridevel.Data.DataColumn c in dataRow.Table.Columns)
				{
					switch (c.ColumnName)
					{
						case "TAX_PERCENT":
							if (dataRow.IsNewOrModified && dataRow.IsNull(c.ColumnName))
								throw new UserException(this, "MustSupplyTaxPercent");
							else if (dataRow.IsNewOrModified && dataRow.ToDecimal(c.ColumnName) < 0)
								throw new UserException(this, "WHTaxPercentPositive");
							break;

						case "TAX_ALLOWANCE_PCT":
							if (dataRow.IsNewOrModified && dataRow.IsNull(c.ColumnName))
								dataRow[c.ColumnName] = 0;
							else if (dataRow.IsNewOrModified && dataRow.ToDecimal(c.ColumnName) < 0)
								throw new UserException(this, "WHTaxAllowPercentPositive");
							break;

						case "TAX_GL_ACCT_ID":
							if (dataRow.IsNewOrModified && dataRow.IsNull(c.ColumnName))
								throw new UserException(this, "MustSupplyTaxGLAcct");
							break;
					}
				}
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
			// global financials installed so disallow change
			object synchronizing = dataSet.ExtendedProperties["SYNCHRONIZING"];
			// A missing SYNCHRONIZING property counts as false, so ordinary saves are refused when
			// global financials are installed; only a DataSet flagged as synchronizing bypasses
			// the check.
			if (synchronizing == null || !((bool)synchronizing)) // don't check if synchronizing
				if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
					throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", typeof(Withholding).Name);
		}
		#endregion
	}
}
