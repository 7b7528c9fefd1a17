/*
 * Defines an accounts-receivable invoice document whose header rows are normalized on save: the
 * invoice style is mapped to one spelling, the amounts are converted to the system currency, and
 * credit memos are made negative. VrReceivable is the client-side document that forwards Browse,
 * Load, Find, Exists and Save to the base Invoke methods. VrReceivableDataDocument declares a
 * single header table in OnBeforeAll and prepares the rate query in OnBeforeSave. OnSaveRow then
 * converts each header row with that query, so the query must be prepared before any row is saved.
 */
namespace Bridevel.Vmfg.Financials
{
	using System;
	using BridevelData = Bridevel.Data;
	using BridevelBusinessLogic = Bridevel.BusinessLogic;
	using BridevelDataLogic = Bridevel.DataLogic;

	[Serializable()]
	internal class VrReceivable : BridevelBusinessLogic.BusinessDocument
	{
		public VrReceivable()
		{
		}

		public VrReceivable(String databaseInstanceName) : base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(VrReceivableDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(VrReceivableServicedComponent);
			}
		}

		public virtual BridevelData.DataSet Browse(String columnNames, String searchCondition, String sortColumns)
		{
			// Passes 0 for both startRecord and maxRecords to the same base call that the
			// five-argument overload uses.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual BridevelData.DataSet Browse(String columnNames, String searchCondition, String sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		/// <summary>
		/// Key values are passed in the order given: the invoice ID alone, or the entity and then
		/// the invoice.
		/// </summary>
		public virtual void Load(String invoiceID)
		{
			InvokeLoad(new object[] {invoiceID});
		}

		public virtual void Load(String entityID, String invoiceID)
		{
			InvokeLoad(new object[] {entityID, invoiceID});
		}

		public virtual void Find(String entityID, String invoiceID)
		{
			InvokeFind(new object[] {entityID, invoiceID});
		}

		public virtual bool Exists(String entityID, String invoiceID)
		{
			return InvokeExists(new object[] {entityID, invoiceID});
		}

		public virtual bool Exists(String invoiceID)
		{
			return InvokeExists(new object[] {invoiceID});
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// This overload leaves ENTITY_ID unset, while the two-argument form fills both key fields;
		/// either way the row joins the next Save.
		/// </summary>
		public virtual BridevelData.DataRow NewInputRow(String invoiceID)
		{
			BridevelData.DataRow dataRow = (BridevelData.DataRow)Tables["VR_RECEIVABLE_HDR"].NewRow();

			dataRow["INVOICE_ID"] = invoiceID;

			Tables["VR_RECEIVABLE_HDR"].Rows.Add(dataRow);
			return dataRow;
		}
		
		public virtual BridevelData.DataRow NewInputRow(String entityID, String invoiceID)
		{
			BridevelData.DataRow dataRow = (BridevelData.DataRow)Tables["VR_RECEIVABLE_HDR"].NewRow();
			
			dataRow["ENTITY_ID"] = entityID;
			dataRow["INVOICE_ID"] = invoiceID;
			
			Tables["VR_RECEIVABLE_HDR"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	/***************************************************************************************/

	internal class VrReceivableServicedComponent : BridevelDataLogic.ServicedTransaction
	{
		/// <summary>
		/// Points the serviced side at the same data document type that VrReceivable names.
		/// </summary>
		public override Type DataObjectType
		{
			get
			{
				return typeof(VrReceivableDataDocument);
			}
		}

		public VrReceivableServicedComponent()
		{
		}
	}

	/***************************************************************************************/

	internal class VrReceivableDataDocument : BridevelDataLogic.DataDocument
	{
		/// <summary>
		/// Set in OnBeforeSave when VR_RECEIVABLE_HDR exists in any dataspace; while it is false,
		/// OnSaveRow skips all conversion.
		/// </summary>
		private bool schemaFound;
		private string sysCurrencyID;
		/// <summary>
		/// Prepared once per save; LookupSellRate rebinds its parameters for each foreign-currency
		/// row.
		/// </summary>
		private BridevelData.Query convToSysCurrQuery;
		Bridevel.Vmfg.Shared.ApplGlobal applGlobal;

		public VrReceivableDataDocument()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();
			
			applGlobal = new Bridevel.Vmfg.Shared.ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			
			// Must run before the DataspaceVersion checks below and in the other overrides.
			applGlobal.Load();

			BridevelDataLogic.TableDefinition tableDefinition;

			tableDefinition = DeclareTable("VMFG", "VR_RECEIVABLE_HDR", new string[] {"INVOICE_ID"});
			// From 7.1.0, ENTITY_ID comes from the site relation and ACCOUNTING_ENTITY is looked
			// up through "VMFG:SITE:ENTITY_ID"; older dataspaces relate ENTITY_ID directly to
			// ENTITY.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				tableDefinition.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[] {"ENTITY_ID", "SITE_NAME"}).NotFoundErrorMessageName = "SiteNotFound";
				tableDefinition.AddColumn("ENTITY_ID", BridevelData.DataType.Text);
				tableDefinition.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", new string[] {"ENTITY_NAME"}).NotFoundErrorMessageName = "AccountingEntityNotFound";
			}
			else
				tableDefinition.AddRelatedTable(null, "VMFG", "ENTITY", "ENTITY_ID", "ID");
			// The customer NAME is read back as "VMFG:CUSTOMER:NAME" to fill an empty
			// CUSTOMER_NAME on save.
			tableDefinition.AddRelatedTable(null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID", new string[] {"NAME"});
			tableDefinition.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
			tableDefinition.AddRelatedTable(null, "VMFG", "SALES_REP", "SALESREP_ID", "ID", new string[] {"NAME"});
		}

		protected override void OnAfterLoad(BridevelData.DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);

			// Copies each header's site entity into ENTITY_ID; applGlobal.EntityID ends up holding
			// the last row's entity.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				foreach (BridevelData.DataRow dataRow in dataSet.Tables["VR_RECEIVABLE_HDR"].Rows)
				{
					dataRow["ENTITY_ID"] = dataRow["VMFG:SITE:ENTITY_ID"];
					applGlobal.EntityID = dataRow.ToString("ENTITY_ID");
				}
			}
		}

		protected override void OnBeforeSave(BridevelData.DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
			
			foreach (BridevelData.Dataspace dataspace in BridevelData.Dbms.GetInstanceInfo(DatabaseInstanceName).Dataspaces)
				foreach (BridevelData.Table table in dataspace.Tables)
					if (table.Name == "VR_RECEIVABLE_HDR") 
					{
						schemaFound = true;
					}

			if (!schemaFound)
				throw new BridevelDataLogic.UserException(this, "VrReceivable_TableNotFound", DatabaseInstanceName);

			// Takes the entity from the first row only. The exchange-rate lookup for each row uses
			// that row's own entity.
			if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
				applGlobal.EntityID = dataSet.Tables[0].Rows[0]["ENTITY_ID"].ToString();

			// Taken as it stands, with no default value when the setting is empty.
			sysCurrencyID = applGlobal.SystemCurrencyID;

			// The 7.1.0 form adds ENTITY_ID as a third parameter, and LookupSellRate binds it only
			// under the same version test.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				convToSysCurrQuery = NewQuery();
				convToSysCurrQuery.Prepare(
					"select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE from VMFG.CURRENCY_EXCHANGE "+
					"where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? and ENTITY_ID = ? "+
					"order by EFFECTIVE_DATE DESC");
			}
			else
			{
				convToSysCurrQuery = NewQuery();
				convToSysCurrQuery.Prepare(
					"select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE from VMFG.CURRENCY_EXCHANGE "+
					"where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? "+
					"order by EFFECTIVE_DATE DESC");
			}
		}
		
		protected override void OnSaveRow(string tableName, BridevelData.DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			if (!schemaFound)
				return;

			// Only header rows are finalized, since this document declares no child table.
			if (tableName == "VR_RECEIVABLE_HDR")
				FinalizeReportingData(dataRow);
		}

		protected override void OnAfterSave(BridevelData.DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
			// Marks all rows as unchanged after the base save, keeping the converted values as the
			// current state.
			dataSet.AcceptChanges();
		}
		
		private void FinalizeReportingData(BridevelData.DataRow dataRow)
		{
			if (dataRow.IsNull("CUSTOMER_NAME"))
				dataRow["CUSTOMER_NAME"] = dataRow["VMFG:CUSTOMER:NAME"];

			if (dataRow.ToDecimal("SELL_RATE") == 0)
				dataRow["SELL_RATE"] = 1.0m;

			// Short and long spellings become Invoice or CreditMemo, and Deposit is kept as it is;
			// any other value aborts the save.
			switch (dataRow.ToString("INVOICE_STYLE"))
			{
				case "I":
				case "INVOICE":
				case "Invoice":
					dataRow["INVOICE_STYLE"] = "Invoice";
					break;
				
				case "M":
				case "MEMO":
				case "CreditMemo":
					dataRow["INVOICE_STYLE"] = "CreditMemo";
					break;

				case "Deposit":
					break;
				
				default:
					throw new BridevelDataLogic.UserException(this, "VrReceivable_InvalidInvoiceStyle", dataRow.ToString("INVOICE_STYLE"));
			}
			
			// After this step, CURRENCY_ID names the system currency and SELL_RATE holds either
			// the rate that was used or 1.
			if (dataRow.ToString("CURRENCY_ID") != sysCurrencyID)
			{
				// If no rate row exists on or before the invoice date, the save is refused.
				LookupSellRate(dataRow);
				dataRow["CURRENCY_ID"] = sysCurrencyID;
			}
			else
				dataRow["SELL_RATE"] = 1.0m;

			// Example: a CreditMemo with TOTAL_AMOUNT 200.00 and SELL_RATE 1.25 becomes 200.00 ×
			// 1.25 × -1 = -250.00. A negative input is first made positive, so the sign depends
			// only on the style.
			decimal memoMult = dataRow.ToString("INVOICE_STYLE") == "CreditMemo" ? -1.0m : 1.0m;

			if (dataRow.ToDecimal("TOTAL_AMOUNT") < 0)
				dataRow["TOTAL_AMOUNT"] = dataRow.ToDecimal("TOTAL_AMOUNT") * -1.0m;
			if (dataRow.ToDecimal("PAID_AMOUNT") < 0)
				dataRow["PAID_AMOUNT"] = dataRow.ToDecimal("PAID_AMOUNT") * -1.0m;
			if (dataRow.ToDecimal("DISCOUNT_GIVEN") < 0)
				dataRow["DISCOUNT_GIVEN"] = dataRow.ToDecimal("DISCOUNT_GIVEN") * -1.0m;
			dataRow["TOTAL_AMOUNT"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("TOTAL_AMOUNT") * dataRow.ToDecimal("SELL_RATE") * memoMult, 2);
			dataRow["PAID_AMOUNT"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("PAID_AMOUNT") * dataRow.ToDecimal("SELL_RATE") * memoMult, 2);
			dataRow["DISCOUNT_GIVEN"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("DISCOUNT_GIVEN") * dataRow.ToDecimal("SELL_RATE") * memoMult, 2);

			// Keeps only the date part of INVOICE_DATE.
			dataRow["INVOICE_DATE"] = new System.DateTime(
				dataRow.ToDateTime("INVOICE_DATE").Year,
				dataRow.ToDateTime("INVOICE_DATE").Month,
				dataRow.ToDateTime("INVOICE_DATE").Day);
		}
		
		/// <summary>
		/// The first row read is the newest rate effective on or before the invoice date, because
		/// the query sorts EFFECTIVE_DATE descending. If there is no row, the save aborts with the
		/// currency and date. CloseReader in finally lets the prepared query run again for the next
		/// row.
		/// </summary>
		private void LookupSellRate(BridevelData.DataRow dataRow)
		{
			try
			{
				string currencyID = dataRow.ToString("CURRENCY_ID");
				DateTime dt = dataRow.ToDateTime("INVOICE_DATE");
				
				convToSysCurrQuery.Parameters[0] = dataRow["CURRENCY_ID"];
				convToSysCurrQuery.Parameters[1] = dataRow["INVOICE_DATE"];
				
				if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
					convToSysCurrQuery.Parameters[2] = dataRow["ENTITY_ID"];
				
				convToSysCurrQuery.Execute();
			
				if (convToSysCurrQuery.Read())
					dataRow["SELL_RATE"] = convToSysCurrQuery.ToDecimal("SELL_RATE");
				else
					throw new BridevelDataLogic.UserException(this, "VrReceivable_ExchangeRateNotFound", currencyID, dt.ToShortDateString());
			}
			finally
			{
				convToSysCurrQuery.CloseReader();
			}
		}
	}
}
