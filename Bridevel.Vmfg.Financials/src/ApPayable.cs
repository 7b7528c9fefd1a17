/*
 * Defines an accounts-payable voucher document whose header and detail rows are validated and
 * rewritten into reporting form on save: status and style codes are normalized, amounts are
 * converted to the system currency and given a sign from the document style. VrPayable is the
 * client-side document; it names the data and serviced types and forwards Browse, Load, Find,
 * Exists and Save to the base Invoke methods. VrPayableDataDocument does the work. OnBeforeAll
 * declares the tables. OnBeforeSave fills the fields that OnSaveRow then reads for each header and
 * detail row, so OnBeforeSave must run before any row is saved.
 */
namespace Bridevel.Vmfg.Financials
{
	using System;
	using BridevelData = Bridevel.Data;
	using BridevelBusinessLogic = Bridevel.BusinessLogic;
	using BridevelDataLogic = Bridevel.DataLogic;

	[Serializable()]
	internal class VrPayable : BridevelBusinessLogic.BusinessDocument
	{
		public VrPayable()
		{
		}

		public VrPayable(String databaseInstanceName) : base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(VrPayableDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(VrPayableServicedComponent);
			}
		}

		/// <summary>
		/// Passes 0 for both startRecord and maxRecords to the same base call that the
		/// five-argument overload uses.
		/// </summary>
		public virtual BridevelData.DataSet Browse(String columnNames, String searchCondition, String sortColumns)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual BridevelData.DataSet Browse(String columnNames, String searchCondition, String sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		/// <summary>
		/// Key values are passed in the order given: the voucher ID alone, or the entity and then
		/// the voucher in the two-argument forms.
		/// </summary>
		public virtual void Load(String voucherID)
		{
			InvokeLoad(new object[] {voucherID});
		}

		public virtual void Load(String entityID, String voucherID)
		{
			InvokeLoad(new object[] {entityID, voucherID});
		}

		public virtual void Find(String voucherID)
		{
			InvokeFind(new object[] {voucherID});
		}

		public virtual void Find(String entityID, String voucherID)
		{
			InvokeFind(new object[] {entityID, voucherID});
		}

		public virtual bool Exists(String entityID, String voucherID)
		{
			return InvokeExists(new object[] {entityID, voucherID});
		}

		public virtual bool Exists(String voucherID)
		{
			return InvokeExists(new object[] {voucherID});
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// Adds the row to the header table, so it takes part in the next Save. The invoiceID
		/// argument is stored in VOUCHER_ID. The caller fills PAY_STATUS, INVOICE_STYLE,
		/// CURRENCY_ID and the amounts, which FinalizeReportingData checks later.
		/// </summary>
		public virtual BridevelData.DataRow NewInputRow(String entityID, String invoiceID)
		{
			BridevelData.DataRow dataRow = (BridevelData.DataRow)Tables["VR_PAYABLE_HDR"].NewRow();

			dataRow["ENTITY_ID"] = entityID;
			dataRow["VOUCHER_ID"] = invoiceID;

			Tables["VR_PAYABLE_HDR"].Rows.Add(dataRow);
			return dataRow;
		}
		
		/// <summary>
		/// Repeats the header's ENTITY_ID and VOUCHER_ID and adds LINE_NO, matching the child key
		/// VOUCHER_ID, LINE_NO declared in OnBeforeAll.
		/// </summary>
		public virtual BridevelData.DataRow NewInputDetailRow(String entityID, String invoiceID, int lineNo)
		{
			BridevelData.DataRow dataRow = (BridevelData.DataRow)Tables["VR_PAYABLE_DET"].NewRow();
			
			dataRow["ENTITY_ID"] = entityID;
			dataRow["VOUCHER_ID"] = invoiceID;
			dataRow["LINE_NO"] = lineNo;
			
			Tables["VR_PAYABLE_DET"].Rows.Add(dataRow);
			return dataRow;
		}
	}

	/***************************************************************************************/

	internal class VrPayableServicedComponent : BridevelDataLogic.ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(VrPayableDataDocument);
			}
		}

		public VrPayableServicedComponent()
		{
		}
	}

	/***************************************************************************************/

	internal class VrPayableDataDocument : BridevelDataLogic.DataDocument
	{
		/// <summary>
		/// Set in OnBeforeSave when VR_PAYABLE_HDR exists in any dataspace of the instance; while
		/// it is false, OnSaveRow skips all conversion.
		/// </summary>
		private bool schemaFound;
		private string sysCurrencyID, sysLanguageID;
		/// <summary>
		/// Prepared once per save in OnBeforeSave; LookupSellRate rebinds its parameters for each
		/// foreign-currency header row.
		/// </summary>
		private BridevelData.Query convToSysCurrQuery;
		/// <summary>
		/// Holds the ENUM_CODES rows used to turn a PAY_STATUS code into its text; it is added to
		/// disposables together with applGlobal.
		/// </summary>
		private BridevelData.DataSet workDataSet;
		Bridevel.Vmfg.Shared.ApplGlobal applGlobal;

		public VrPayableDataDocument()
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

			tableDefinition = DeclareTable("VMFG", "VR_PAYABLE_HDR", new string[] {"VOUCHER_ID"});
			tableDefinition.AddChildTable("VR_PAYABLE_DET", new string[] {"VOUCHER_ID", "LINE_NO"});
			// From 7.1.0, the entity is reached through the site. SITE supplies ENTITY_ID and
			// SITE_NAME, ENTITY_ID is added as a column of its own, and ACCOUNTING_ENTITY is
			// looked up by the site's entity, read as "VMFG:SITE:ENTITY_ID". Older dataspaces
			// relate ENTITY_ID directly to ENTITY.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				tableDefinition.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[] {"ENTITY_ID", "SITE_NAME"}).NotFoundErrorMessageName = "SiteNotFound";
				tableDefinition.AddColumn("ENTITY_ID", BridevelData.DataType.Text);
				tableDefinition.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", new string[] {"ENTITY_NAME"}).NotFoundErrorMessageName = "AccountingEntityNotFound";
			}
			else
				tableDefinition.AddRelatedTable(null, "VMFG", "ENTITY", "ENTITY_ID", "ID");
			// The vendor NAME is read back as "VMFG:VENDOR:NAME" to fill an empty VENDOR_NAME on
			// save.
			tableDefinition.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID", new string[] {"NAME"});
			tableDefinition.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
		}

		protected override void OnAfterLoad(BridevelData.DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);

			// Copies each header's site entity into the added ENTITY_ID column; after the loop,
			// applGlobal.EntityID holds the entity of the last header row.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				foreach (BridevelData.DataRow dataRow in dataSet.Tables["VR_PAYABLE_HDR"].Rows)
				{
					dataRow["ENTITY_ID"] = dataRow["VMFG:SITE:ENTITY_ID"];
					applGlobal.EntityID = dataRow.ToString("ENTITY_ID");
				}
			}
		}

		protected override void OnBeforeSave(BridevelData.DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
			
			// A new work dataset is made on every save and released through disposables.
			workDataSet = new BridevelData.DataSet(DatabaseInstanceName);
			disposables.Add(workDataSet);
			
			foreach (BridevelData.Dataspace dataspace in BridevelData.Dbms.GetInstanceInfo(DatabaseInstanceName).Dataspaces)
				foreach (BridevelData.Table table in dataspace.Tables)
					if (table.Name == "VR_PAYABLE_HDR") 
					{
						schemaFound = true;
					}

			if (!schemaFound)
				throw new BridevelDataLogic.UserException(this, "VrPayable_TableNotFound", DatabaseInstanceName);

			// The entity comes from the first row of the first table. Rate lookups use each
			// voucher's own entity.
			if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
				applGlobal.EntityID = dataSet.Tables[0].Rows[0]["ENTITY_ID"].ToString();
				
			sysCurrencyID = applGlobal.SystemCurrencyID;
			sysLanguageID = applGlobal.DefLanguageID;
			// An empty or null setting falls back to USD for currency and USA for language.
			if (sysCurrencyID == null || sysCurrencyID.Length == 0)
				sysCurrencyID = "USD";
			if (sysLanguageID == null || sysLanguageID.Length == 0)
				sysLanguageID = "USA";

			// The 7.1.0 query also filters on ENTITY_ID as a third parameter, so LookupSellRate
			// binds Parameters[2] only under the same version test. Both forms return the newest
			// rate first.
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

			BridevelData.Query query = NewQuery();

			// The query is disposed even if Prepare or FillDataSet throws; only the rows copied
			// into workDataSet outlive it.
			try
			{
				query.Prepare("select ENUM_VALUE, ENUM_TEXT from VMFG.ENUM_CODES "+
					"where TABLE_NAME = ? and COLUMN_NAME = ? and LANGUAGE_ID = ?");
				query.Parameters[0] = "PAYABLE";
				query.Parameters[1] = "PAY_STATUS";
				query.Parameters[2] = sysLanguageID;
				query.FillDataSet(workDataSet, "ENUM_CODES");
			}
			finally
			{
				if (query != null)
					query.Dispose();
			}
		}
		
		protected override void OnSaveRow(string tableName, BridevelData.DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			if (!schemaFound)
				return;

			// Header rows and detail rows each get their own finalizer; rows of any other table
			// get only the base handling.
			if (tableName == "VR_PAYABLE_HDR")
				FinalizeReportingData(dataRow);
			else if (tableName == "VR_PAYABLE_DET")
				FinalizeReportingDetailData(dataRow);
		}

		protected override void OnAfterSave(BridevelData.DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
			// Marks every row of the dataset as unchanged after the base save, so the converted
			// values stay in memory as the current state.
			dataSet.AcceptChanges();
		}
		
		/// <summary>
		/// The order of steps matters: status and style are normalized first, then the currency
		/// step settles SELL_RATE, and only then are the amounts scaled by that final rate.
		/// </summary>
		private void FinalizeReportingData(BridevelData.DataRow dataRow)
		{
			if (dataRow.IsNull("VENDOR_NAME"))
				dataRow["VENDOR_NAME"] = dataRow["VMFG:VENDOR:NAME"];

			if (dataRow.ToDecimal("SELL_RATE") == 0)
				dataRow["SELL_RATE"] = 1.0m;

			if (dataRow.ToString("PAY_STATUS") == "VOID" || dataRow.ToString("PAY_STATUS") == "X")
				throw new BridevelDataLogic.UserException(this, "VrPayable_CancelledNotAllowed", dataRow.ToString("PAY_STATUS"));

			// Maps the accepted spellings to one-letter codes: HOLD, WRITEOFF and DISPUTED become
			// H, and OPEN and CLOSED become P. Any other value, an empty one included, aborts the
			// save.
			switch (dataRow.ToString("PAY_STATUS"))
			{
				case "VOID":
				case "X":
					dataRow["PAY_STATUS"] = "X";
					break;
				
				case "H":
				case "HOLD":
				case "WRITEOFF":
				case "DISPUTED":
					dataRow["PAY_STATUS"] = "H";
					break;

				case "P":
				case "OPEN":
				case "CLOSED":
					dataRow["PAY_STATUS"] = "P";
					break;
				
				default:
					throw new BridevelDataLogic.UserException(this, "VrPayable_InvalidPayStatus", dataRow.ToString("PAY_STATUS"));
			}

			// Short and long spellings become Invoice or DebitMemo, and Deposit is kept as it is;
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
				case "DebitMemo":
					dataRow["INVOICE_STYLE"] = "DebitMemo";
					break;

				case "Deposit":
					break;
				
				default:
					throw new BridevelDataLogic.UserException(this, "VrPayable_InvalidInvoiceStyle", dataRow.ToString("INVOICE_STYLE"));
			}
			
			// USER_PAY_STATUS starts as the one-letter code and is replaced by ENUM_TEXT when
			// ENUM_CODES has a matching value in the system language.
			dataRow["USER_PAY_STATUS"] = dataRow["PAY_STATUS"];
			BridevelData.DataRow payStatusEnum = ((BridevelData.DataTable)workDataSet.Tables["ENUM_CODES"]).SelectRow("ENUM_VALUE = '{0}'", null, dataRow["PAY_STATUS"]);
			if (payStatusEnum != null)
				dataRow["USER_PAY_STATUS"] = payStatusEnum.ToString("ENUM_TEXT");
			
			// After this step, CURRENCY_ID names the system currency on every header. SELL_RATE
			// holds either the looked-up rate or 1.
			if (dataRow.ToString("CURRENCY_ID") != sysCurrencyID)
			{
				LookupSellRate(dataRow);
				dataRow["CURRENCY_ID"] = sysCurrencyID;
			}
			else
				dataRow["SELL_RATE"] = 1.0m;

			// Example: a DebitMemo with TOTAL_AMOUNT -150.00 and SELL_RATE 0.8 is first made
			// 150.00, then 150.00 × 0.8 × -1 = -120.00. Invoice and Deposit amounts end up
			// positive.
			decimal memoMult = dataRow.ToString("INVOICE_STYLE") == "DebitMemo" ? -1.0m : 1.0m;
			
			if (dataRow.ToDecimal("TOTAL_AMOUNT") < 0)
				dataRow["TOTAL_AMOUNT"] = dataRow.ToDecimal("TOTAL_AMOUNT") * -1.0m;
			if (dataRow.ToDecimal("PAID_AMOUNT") < 0)
				dataRow["PAID_AMOUNT"] = dataRow.ToDecimal("PAID_AMOUNT") * -1.0m;
			if (dataRow.ToDecimal("DISCOUNT_TAKEN") < 0)
				dataRow["DISCOUNT_TAKEN"] = dataRow.ToDecimal("DISCOUNT_TAKEN") * -1.0m;
			dataRow["TOTAL_AMOUNT"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("TOTAL_AMOUNT") * dataRow.ToDecimal("SELL_RATE") * memoMult, 2);
			dataRow["PAID_AMOUNT"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("PAID_AMOUNT") * dataRow.ToDecimal("SELL_RATE") * memoMult, 2);
			dataRow["DISCOUNT_TAKEN"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("DISCOUNT_TAKEN") * dataRow.ToDecimal("SELL_RATE") * memoMult, 2);
			
			// Keeps only the date part of INVOICE_DATE and drops the time of day.
			dataRow["INVOICE_DATE"] = new System.DateTime(
				dataRow.ToDateTime("INVOICE_DATE").Year,
				dataRow.ToDateTime("INVOICE_DATE").Month,
				dataRow.ToDateTime("INVOICE_DATE").Day);
		}
		
		/// <summary>
		/// Uses the header's SELL_RATE as it stands when the detail row is saved, so the detail
		/// conversion matches the header's only if the header row was finalized first. A detail row
		/// with no parent header aborts the save.
		/// </summary>
		private void FinalizeReportingDetailData(BridevelData.DataRow dataRow)
		{
			BridevelData.DataRow hdrRow = (BridevelData.DataRow)dataRow.GetParentRow("VR_PAYABLE_DET");
			if (hdrRow == null)
				throw new BridevelDataLogic.UserException(this, "VrPayable_CannotFindHeaderRow", dataRow.ToString("ENTITY_ID"), dataRow.ToString("VOUCHER_ID"), dataRow.ToString("LINE_NO"));

			decimal memoMult = hdrRow.ToString("INVOICE_STYLE") == "DebitMemo" ? -1.0m : 1.0m;
			
			if (dataRow.ToDecimal("AMOUNT") < 0)
				dataRow["AMOUNT"] = dataRow.ToDecimal("AMOUNT") * -1.0m;

			if (dataRow.ToDecimal("QTY") < 0)
				dataRow["QTY"] = dataRow.ToDecimal("QTY") * -1.0m;

			// QTY gets only the memo sign and is not scaled by the rate. Example: a quantity of -3
			// on a DebitMemo becomes 3 and then -3.00.
			dataRow["QTY"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("QTY") * memoMult, 2);
			dataRow["AMOUNT"] = BridevelData.DataRow.DecimalRound(dataRow.ToDecimal("AMOUNT") * hdrRow.ToDecimal("SELL_RATE") * memoMult, 2);
		}
		
		/// <summary>
		/// The query is ordered by EFFECTIVE_DATE descending, so the first row read is the latest
		/// rate effective on or before the invoice date. With rates on the 1st and the 15th and an
		/// invoice dated the 10th, the rate of the 1st is used. If there is no row, the save
		/// aborts, naming the currency and date. CloseReader runs in every case so the same
		/// prepared query can be executed for the next row.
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
					throw new BridevelDataLogic.UserException(this, "VrPayable_ExchangeRateNotFound", currencyID, dt.ToShortDateString());
			}
			finally
			{
				convToSysCurrQuery.CloseReader();
			}
		}
	}
}
