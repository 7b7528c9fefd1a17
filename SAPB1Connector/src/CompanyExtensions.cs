/*
 * Extension methods on SAPCompanyProvider that connect a company through the SAPbobsCOM DI API,
 * read master data and documents into DataTables, lists or result objects, and fill and add AP
 * invoices, AR invoices and goods receipts. Most reads run SQL on a Recordset, built either by the
 * provider's query builder or as literal text. Key lookups use the SBObob bridge and GetByKey. The
 * three FillAndAddDocument overloads share private helpers that resolve sales employees, branches,
 * accounts, base documents and batch numbers. Each overload then optionally dumps the document to
 * XML, calls Add and returns the new key. Every method works on the provider's Company, so it must
 * be connected, and ConnectWithSettings is the connect path shown here.
 */
using Connector;
using Connector.Interfaces;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SAPB1Connector
{
	public static class CompanyExtensions
	{
		/// <summary>
		/// App setting key read by SaveAsXml; only a value that parses as true turns the XML dumps
		/// on.
		/// </summary>
		const string SaveXmlDump = "saveXmlDump";

		/// <summary>
		/// Characters BuildItemPart treats as separators: space, hyphen, ampersand and the digits.
		/// </summary>
		private static readonly char[] NonPartChars = " -&01234567890".ToCharArray();

		/// <summary>
		/// Reconfigures and connects the provider's Company. An open connection is closed first
		/// because server, database and credentials are applied to that same Company object.
		/// Connect returns 0 on success; any other code becomes an SAPB1Exception carrying the DI
		/// API's last error text.
		/// </summary>
		public static void ConnectWithSettings(this SAPCompanyProvider companyProvider, SAPB1ConnectionSettings settings)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			if (companyProvider.Company.Connected)
			{
				companyProvider.Company.Disconnect();
			}

			// A null ServerType falls back to MSSQL 2012; a non-null value is cast straight to the
			// enum, so it must be a valid BoDataServerTypes number.
			companyProvider.Company.DbServerType = (BoDataServerTypes)(settings.ServerType ?? (int)BoDataServerTypes.dst_MSSQL2012);
			companyProvider.Company.Server = settings.Server;
			companyProvider.Company.CompanyDB = settings.CompanyDB;
			companyProvider.Company.UserName = settings.UserLogin;
			companyProvider.Company.Password = settings.UserPassword;
			// Trusted connection is off, so the login relies on the user name and password set
			// above.
			companyProvider.Company.UseTrusted = false;
			companyProvider.Company.language = BoSuppLangs.ln_English;

			if (companyProvider.Company.Connect() != 0)
			{
				throw new SAPB1Exception("Failed to connect: " + companyProvider.Company.GetLastErrorDescription());
			}

			// Set only after a successful connect: a HANA server maps to SAPSqlType.Hana, every
			// other server type to Sql.
			companyProvider.SqlType = companyProvider.Company.DbServerType == BoDataServerTypes.dst_HANADB ? SAPSqlType.Hana : SAPSqlType.Sql;
		}

		/// <summary>
		/// Returns Code, Name and payment-term text for partners of one card type. The LEFT JOIN
		/// keeps partners that have no payment-terms group; their Term cell stays null. The type
		/// character is written into the quoted literal exactly as given.
		/// </summary>
		public static DataTable LoadBusinessPartners(this SAPCompanyProvider companyProvider, char partnerType) // c or s
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var table = new DataTable("BusinessPartners");
			table.Columns.Add("Code");
			table.Columns.Add("Name");
			table.Columns.Add("Term");

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery($"\r\nSELECT\r\n\tOCRD.\"CardCode\",\r\n\tOCRD.\"CardName\",\r\n\tOCTG.\"PymntGroup\"\t\r\nFROM\r\n\tOCRD\r\n\tLEFT JOIN OCTG\r\n\t\tON OCRD.\"GroupNum\" = OCTG.\"GroupNum\"\r\nWHERE\r\n\tOCRD.\"CardType\" = '{partnerType}'");

			// Recordset walk used by every loader here: read the current row, then MoveNext until
			// EoF. Values are added positionally, in the order of the table's columns.
			while (!rs.EoF)
			{
				table.Rows.Add(rs.Fields.Item(0).Value?.ToString(), rs.Fields.Item(1).Value?.ToString(), rs.Fields.Item(2).Value?.ToString());
				rs.MoveNext();
			}

			return table;
		}

		/// <summary>
		/// Lists items whose Deleted flag is N, with their on-hand quantity.
		/// </summary>
		public static DataTable LoadInventoryItems(this SAPCompanyProvider companyProvider)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var table = new DataTable("InventoryItems");
			table.Columns.Add("Code");
			table.Columns.Add("Name");
			table.Columns.Add("In Stock");

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("ItemCode")
				.Select("ItemName")
				.Select("OnHand")
				.From("OITM")
				.Where(b => b.Where("Deleted", WhereOp.EQ, "N"))
				.ToString());

			while (!rs.EoF)
			{
				// Convert.ToDecimal turns a null OnHand into 0; the column has the default string
				// type, so the decimal is stored in its string form.
				table.Rows.Add(rs.Fields.Item(0).Value?.ToString(), rs.Fields.Item(1).Value?.ToString(), Convert.ToDecimal(rs.Fields.Item(2).Value));
				rs.MoveNext();
			}

			return table;
		}

		/// <summary>
		/// Every row of OSTC, unfiltered, as Code and Name.
		/// </summary>
		public static DataTable LoadTaxCodes(this SAPCompanyProvider companyProvider)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var table = new DataTable("TaxCodes");
			table.Columns.Add("Code");
			table.Columns.Add("Name");

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("Code")
				.Select("Name")
				.From("OSTC")
				.ToString());

			while (!rs.EoF)
			{
				table.Rows.Add(rs.Fields.Item(0).Value?.ToString(), rs.Fields.Item(1).Value?.ToString());
				rs.MoveNext();
			}

			return table;
		}

		/// <summary>
		/// Lists branches whose Disabled flag is N; the Id column holds BPLId as text.
		/// </summary>
		public static DataTable LoadBranches(this SAPCompanyProvider companyProvider)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var table = new DataTable("Branches");
			table.Columns.Add("Id");
			table.Columns.Add("Name");
			table.Columns.Add("Reg No");

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("BPLId")
				.Select("BPLName")
				.Select("TaxIdNum")
				.From("OBPL")
				.Where(b => b.Where("Disabled", WhereOp.EQ, "N"))
				.ToString());

			while (!rs.EoF)
			{
				table.Rows.Add(rs.Fields.Item(0).Value?.ToString(), rs.Fields.Item(1).Value?.ToString(), rs.Fields.Item(2).Value?.ToString());
				rs.MoveNext();
			}

			return table;
		}

		/// <summary>
		/// Overload that uses the bridge's GetBPList instead of SQL. Only the first two fields of
		/// each row are kept, and the table is named BP_ followed by the enum name.
		/// </summary>
		public static DataTable LoadBusinessPartners(this SAPCompanyProvider companyProvider, BoCardTypes cardType)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var table = new DataTable($"BP_{cardType}");
			table.Columns.Add("Id");
			table.Columns.Add("Name");

			var bpBridge = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;
			var bps = bpBridge.GetBPList(cardType);
			// MoveFirst places the cursor on the first row before the EoF loop starts.
			bps.MoveFirst();

			while (!bps.EoF)
			{
				table.Rows.Add(bps.Fields.Item(0).Value?.ToString(), bps.Fields.Item(1).Value?.ToString());
				bps.MoveNext();
			}

			return table;
		}

		/// <summary>
		/// Account list whose GL Code is rebuilt from the segment columns, e.g. segments 100, 20
		/// and an empty third give 100-20. Accounts with a null FormatCode are left out.
		/// </summary>
		public static DataTable LoadChartOfAccounts(this SAPCompanyProvider companyProvider)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var table = new DataTable("ChartOfAccounts");
			table.Columns.Add("GL Code");
			table.Columns.Add("Name");

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(BuildOACTQuery(companyProvider.CreateQueryBuilder()).Where(x => x.NotNull("FormatCode")).ToString());

			while (!rs.EoF)
			{
				table.Rows.Add(JoinOACTSegments(rs), rs.Fields.Item(1).Value?.ToString());
				rs.MoveNext();
			}

			return table;
		}

		/// <summary>
		/// Maps an internal AcctCode to its hyphen-joined segment form. Returns null for a null or
		/// empty code, or when no account matches.
		/// </summary>
		public static string BuildAccountCatalogCodeForAccount(this SAPCompanyProvider companyProvider, string accountCode)
		{
			if (string.IsNullOrEmpty(accountCode))
				return null;

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(BuildOACTQuery(companyProvider.CreateQueryBuilder()).Where(x => x.Where("AcctCode", WhereOp.EQ, accountCode)).ToString());

			return !rs.EoF ? JoinOACTSegments(rs) : null;
		}

		/// <summary>
		/// Column order is fixed: AcctCode at 0, AcctName at 1, Segment_0 to Segment_9 at 2 to 11.
		/// JoinOACTSegments and LoadChartOfAccounts read by these positions, so adding or
		/// reordering selects here shifts them.
		/// </summary>
		private static QueryBuilder BuildOACTQuery(QueryBuilder queryBuilder)
		{
			return queryBuilder
				.Select("AcctCode")
				.Select("AcctName")
				.Select("Segment_0")
				.Select("Segment_1")
				.Select("Segment_2")
				.Select("Segment_3")
				.Select("Segment_4")
				.Select("Segment_5")
				.Select("Segment_6")
				.Select("Segment_7")
				.Select("Segment_8")
				.Select("Segment_9")
				.From("OACT");
		}

		/// <summary>
		/// Range(2, 10) yields indices 2 through 11, the ten segment columns. Null or empty
		/// segments are dropped before joining, so no doubled or trailing hyphens appear.
		/// </summary>
		private static string JoinOACTSegments(Recordset rs)
		{
			return string.Join("-", Enumerable.Range(2, 10).Select(i => rs.Fields.Item(i)?.Value?.ToString()).Where(m => !String.IsNullOrEmpty(m)));
		}
		/// <summary>
		/// Returns the BPLId of the first branch whose name matches exactly. Returns null for an
		/// empty name or when nothing matches. The value is unboxed with a direct int cast.
		/// </summary>
		public static int? FindBranchIdByName(this SAPCompanyProvider companyProvider, string name)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (string.IsNullOrEmpty(name))
				return null;

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("BPLId")
				.From("OBPL")
				.Where(b => b.Where("BPLName", WhereOp.EQ, name))
				.ToString());

			return !rs.EoF ? (int)rs.Fields.Item(0).Value : (int?)null;
		}

		/// <summary>
		/// Looks the account up by FormatCode with hyphens removed, so a segment-style code such as
		/// 100-20 is searched as 10020. The first matching key is then loaded with GetByKey. Null
		/// is returned when either the search or the load finds nothing. Any exception, including
		/// DI API failures, is wrapped in an SAPB1Exception that names the code as passed in.
		/// </summary>
		public static ChartOfAccounts FindChartOfAccountsByFormatCode(this SAPCompanyProvider companyProvider, string formatCode)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (string.IsNullOrEmpty(formatCode))
				return null;

			try
			{
				var bpBridge = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;
				var rs = bpBridge.GetObjectKeyBySingleValue(BoObjectTypes.oChartOfAccounts, "FormatCode", formatCode.Replace("-", ""), BoQueryConditions.bqc_Equal);

				if (!rs.EoF)
				{
					var chart = companyProvider.Company.GetBusinessObject(BoObjectTypes.oChartOfAccounts) as ChartOfAccounts;

					if (chart.GetByKey(rs.Fields.Item(0).Value?.ToString()))
						return chart;
				}

				return null;
			}
			catch (Exception ex)
			{
				throw new SAPB1Exception($"Failed to find chart of account by code '{formatCode}'", ex);
			}
		}

		/// <summary>
		/// Copies an AP invoice model onto a DI API Documents object, one document line per item,
		/// then adds it. Missing posting and due dates default to today. Failed branch, goods
		/// receipt or PO lookups throw SAPB1Exception before Add, so nothing is saved in those
		/// cases. Returns the new document's key.
		/// </summary>
		public static string FillAndAddDocument(this SAPCompanyProvider companyProvider, Documents invoiceDocument, SAPB1APInvoice invoice)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (invoiceDocument == null)
				throw new ArgumentNullException(nameof(invoiceDocument));

			if (invoice == null)
				throw new ArgumentNullException(nameof(invoice));

			invoiceDocument.CardCode = invoice.VendorId;
			invoiceDocument.NumAtCard = invoice.InvoiceNumber;
			invoiceDocument.DocDate = invoice.PostingDate ?? DateTime.Now.Date;
			invoiceDocument.DocDueDate = invoice.DueDate ?? DateTime.Now.Date;

			// The document type is picked from the items: all with ItemCode gives an item
			// document, else all with GLAccountId gives a service document, else it throws. One
			// line with only an item code plus one with only an account therefore fails. An empty
			// item list satisfies All and becomes an item document.
			invoiceDocument.DocType = invoice.Items.All(m => !String.IsNullOrEmpty(m.ItemCode)) ? BoDocumentTypes.dDocument_Items :
								invoice.Items.All(m => !String.IsNullOrEmpty(m.GLAccountId)) ? BoDocumentTypes.dDocument_Service :
								throw new SAPB1Exception("GLAccount or ItemCode should be specified only for all items");

			invoiceDocument.HandWritten = BoYesNoEnum.tNO;
			invoiceDocument.Comments = invoice.Description;

			if (!string.IsNullOrEmpty(invoice.BuyerPerson))
			{
				// A name with no matching sales employee gives -1 here.
				invoiceDocument.SalesPersonCode = FindSalesEmployeeCode(companyProvider, invoice.BuyerPerson) ?? -1;
			}

			invoiceDocument.DiscountPercent = Convert.ToDouble(invoice.DiscountPercent ?? 0);

			// Totals, prices, quantities and line totals are sent as absolute values, so a
			// negative amount in the model is posted as positive.
			if (invoice.Total.HasValue)
				invoiceDocument.DocTotal = Math.Abs(Convert.ToDouble(invoice.Total.Value));

			// An explicit BranchId wins. Otherwise a BranchName must resolve to a branch, or the
			// call throws. With neither, the document's branch is not touched.
			if (invoice.BranchId != null)
				invoiceDocument.BPL_IDAssignedToInvoice = invoice.BranchId.Value;
			else
			if (!string.IsNullOrEmpty(invoice.BranchName))
			{
				invoiceDocument.BPL_IDAssignedToInvoice = FindBranchIdByName(companyProvider, invoice.BranchName) ?? throw new SAPB1Exception($"Branch '{invoice.BranchName}' not found.");
			}

			// Each pass selects line i and ends with Lines.Add, which creates the slot the next
			// SetCurrentLine(i + 1) selects; a new document already has its first line. Skipping
			// the Add on some path would misalign every later item.
			for (int i = 0; i < invoice.Items.Count(); i++)
			{
				var item = invoice.Items[i];
				invoiceDocument.Lines.SetCurrentLine(i);

				// Only the fields that fit the document type chosen above are copied. A service
				// document ignores ItemCode, and an item document ignores the GL account and
				// description.
				if (invoiceDocument.DocType == BoDocumentTypes.dDocument_Items)
				{
					if (!string.IsNullOrEmpty(item.ItemCode))
					{
						invoiceDocument.Lines.ItemCode = item.ItemCode;
					}
				}
				else
				if (!string.IsNullOrEmpty(item.GLAccountId))
				{
					// The GL id is first tried as a FormatCode; if no account is found, the id
					// itself is used as the account code.
					invoiceDocument.Lines.AccountCode = FindChartOfAccountsByFormatCode(companyProvider, item.GLAccountId)?.Code ?? item.GLAccountId;
					invoiceDocument.Lines.ItemDescription = item.ItemDescription;
				}


				if (item.Price.HasValue)
				{
					invoiceDocument.Lines.Price = Math.Abs(Convert.ToDouble(item.Price.Value));

					// U_Price_Ft and U_Qty_Ft are mirrored only when the line's user fields
					// contain them; otherwise the copy is skipped without error.
					if (FindUserFieldIndex(invoiceDocument.Lines.UserFields, "U_Price_Ft", out int index))
						invoiceDocument.Lines.UserFields.Fields.Item(index).Value = invoiceDocument.Lines.Price;
				}

				if (item.Qty.HasValue)
				{
					invoiceDocument.Lines.Quantity = Math.Abs(Convert.ToDouble(item.Qty.Value));

					if (FindUserFieldIndex(invoiceDocument.Lines.UserFields, "U_Qty_Ft", out int index))
						invoiceDocument.Lines.UserFields.Fields.Item(index).Value = invoiceDocument.Lines.Quantity;
				}

				if (item.Total.HasValue)
				{
					invoiceDocument.Lines.LineTotal = Math.Abs(Convert.ToDouble(item.Total.Value));
				}

				if (item.WarehouseCode != null)
				{
					invoiceDocument.Lines.WarehouseCode = item.WarehouseCode;
				}

				// A missing tax code is sent as "0".
				invoiceDocument.Lines.TaxCode = item.TaxCode ?? "0";

				// A goods-receipt base takes priority over a PO base. Model line numbers are
				// 1-based and SAP's are 0-based, so BaseGRLineNo 3 becomes BaseLine 2. Without a
				// line number, BaseEntry and BaseType are still set.
				if (item.BaseGRDocNum != null)
				{
					int grDocId = FindGoodsReceiptDocId(companyProvider, item.BaseGRDocNum.Value) ?? throw new SAPB1Exception($"Cannot find GR with DocNum '{item.BaseGRDocNum.Value}'.");
					invoiceDocument.Lines.BaseEntry = grDocId;

					if (item.BaseGRLineNo != null)
						invoiceDocument.Lines.BaseLine = item.BaseGRLineNo.Value - 1;

					invoiceDocument.Lines.BaseType = (int)BoObjectTypes.oPurchaseDeliveryNotes;
				}
				else
				if (item.BasePONumber != null || item.BasePODocNum != null)
				{
					// With SkipPOLineLinking the PO reference is ignored and the line is posted
					// unlinked.
					if (!item.SkipPOLineLinking)
					{
						if(item.POLineNo == null)
							throw new SAPB1Exception($"PO line number should be specified for item '{item.ItemDescription ?? "<empty description>"}'.");

						var findRequest = new SAPB1FindDocumentRequest { NumAtCard = item.BasePONumber, DocNum = item.BasePODocNum };
						// FindPurchaseOrders prefers NumAtCard over DocNum and returns the newest
						// DocEntry first, so First() links the most recent matching PO.
						var foundDoc = companyProvider.FindPurchaseOrders(findRequest);

						if (foundDoc.Any())
						{
							invoiceDocument.Lines.BaseEntry = foundDoc.First();
							invoiceDocument.Lines.BaseLine = item.POLineNo.Value - 1;
							invoiceDocument.Lines.BaseType = (int)BoObjectTypes.oPurchaseOrders;
						}
						else
						{
							throw new SAPB1Exception($"Cannot find specified Base PO '{findRequest.GetSearchNumberForLog()}'.");
						}
					}
				}

				// One batch per line, carrying the whole line quantity, written into batch slot 0.
				if (!string.IsNullOrEmpty(item.BatchNumber))
				{
					invoiceDocument.Lines.BatchNumbers.SetCurrentLine(0);
					invoiceDocument.Lines.BatchNumbers.BatchNumber = item.BatchNumber;
					invoiceDocument.Lines.BatchNumbers.Quantity = invoiceDocument.Lines.Quantity;
					invoiceDocument.Lines.BatchNumbers.Add();
				}

				invoiceDocument.Lines.Add();
			}

			// The dump, when enabled, is written before Add, so it also exists for documents the
			// DI API rejects.
			SaveAsXml(invoiceDocument, "APINV");

			if (invoiceDocument.Add() != 0)
				throw new SAPB1Exception($"Add document error: " + companyProvider.Company.GetLastErrorDescription());

			// GetNewObjectCode returns the key of the object this Company added last.
			companyProvider.Company.GetNewObjectCode(out string newDocEntry);

			return newDocEntry;
		}

		/// <summary>
		/// Linear search by exact, case-sensitive field name. On true, index is the position of the
		/// match; on false it equals the field count. A null UserFields or Fields collection counts
		/// as zero fields.
		/// </summary>
		private static bool FindUserFieldIndex(UserFields userFields, string fieldName, out int index)
		{
			int fieldsCount = userFields?.Fields?.Count ?? 0;

			for (index = 0; index < fieldsCount; index++)
			{
				if (userFields.Fields.Item(index)?.Name == fieldName)
					return true;
			}

			return false;
		}

		/// <summary>
		/// The four public duplicate checks differ only in the header table searched, and none of
		/// them passes a card name.
		/// </summary>
		public static int? FindDupticateAPInvoice(this SAPCompanyProvider companyProvider, DateTime checkMinDate, string vendorId, string invoiceNumber, DateTime? postingDate, decimal? docTotal)
		{
			return FindDupticateDocument(companyProvider, "OPCH", checkMinDate, vendorId, null, invoiceNumber, postingDate, docTotal);
		}

		public static int? FindDupticateAPCreditMemo(this SAPCompanyProvider companyProvider, DateTime checkMinDate, string vendorId, string invoiceNumber, DateTime? postingDate, decimal? docTotal)
		{
			return FindDupticateDocument(companyProvider, "ORPC", checkMinDate, vendorId, null, invoiceNumber, postingDate, docTotal);
		}

		public static int? FindDupticateARInvoice(this SAPCompanyProvider companyProvider, DateTime checkMinDate, string customerId, string customerRefNo, DateTime? postingDate, decimal? docTotal)
		{
			return FindDupticateDocument(companyProvider, "OINV", checkMinDate, customerId, null, customerRefNo, postingDate, docTotal);
		}

		public static int? FindDupticateARCreditMemo(this SAPCompanyProvider companyProvider, DateTime checkMinDate, string customerId, string customerRefNo, DateTime? postingDate, decimal? docTotal)
		{
			return FindDupticateDocument(companyProvider, "ORIN", checkMinDate, customerId, null, customerRefNo, postingDate, docTotal);
		}

		/// <summary>
		/// Returns the DocEntry of the first document in the given table that matches the filters,
		/// or null. The card filter uses cardCode if given, else cardName, else any non-empty
		/// CardCode. NumAtCard is filtered only when non-empty, and DocTotal only when given.
		/// </summary>
		private static int? FindDupticateDocument(this SAPCompanyProvider companyProvider, string table, DateTime checkMinDate, string cardCode, string cardName, string numAtCard, DateTime? postingDate, decimal? docTotal)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
					.Select("DocEntry")
					.From(table)
					.Where(
						b =>
						{
							if (cardCode != null)
							{
								b.Where("CardCode", WhereOp.EQ, cardCode);
							}
							else
							if (cardName != null)
							{
								b.Where("CardName", WhereOp.EQ, cardName);
							}
							else
							{
								b.Where("CardCode", WhereOp.NE, "");
							}

							if (!string.IsNullOrEmpty(numAtCard))
							{
								b.And("NumAtCard", WhereOp.EQ, numAtCard);
							}

							if (docTotal != null)
							{
								b.And("DocTotal", WhereOp.EQ, docTotal.Value);
							}

							// Dates are compared as invariant yyyy-MM-dd text. A known posting
							// date must match exactly; without one, the search covers DocDate on
							// or after checkMinDate.
							if (postingDate != null)
							{
								b.And("DocDate", WhereOp.EQ, postingDate.Value.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo));
							}
							else
							{
								b.And("DocDate", WhereOp.GE, checkMinDate.ToString("yyyy-MM-dd", DateTimeFormatInfo.InvariantInfo));
							}
						})
					.ToString());

			// Convert.ToInt32 is used here, unlike the direct casts elsewhere, so any numeric
			// field type converts.
			return !rs.EoF ? Convert.ToInt32(rs.Fields.Item(0).Value) : (int?)null;
		}

		/// <summary>
		/// Resolves an item name to one Items object. The bridge search collects every matching
		/// ItemCode. Exactly one match is loaded through FindInventoryItemsByCode; no match or
		/// several matches throw. A null or empty name returns null.
		/// </summary>
		public static Items FindInventoryItemsByName(this SAPCompanyProvider companyProvider, string name)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (string.IsNullOrEmpty(name))
				return null;

			try
			{
				var bpBridge = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoBridge) as SBObob;
				var rs = bpBridge.GetObjectKeyBySingleValue(BoObjectTypes.oItems, "ItemName", name, BoQueryConditions.bqc_Equal);
				rs.MoveFirst();

				var items = new List<string>();

				while (!rs.EoF)
				{
					items.Add(rs.Fields.Item(0).Value?.ToString());
					rs.MoveNext();
				}

				return items.Count == 1
					? FindInventoryItemsByCode(companyProvider, items.First())
					: items.Count > 1
					? throw new SAPB1Exception($"Cannot find item code. Item name '{name}' is not unique.")
					: throw new SAPB1Exception($"Inventory item with name '{name}' not found");
			}
			catch (SAPB1Exception)
			{
				// The not-found and not-unique SAPB1Exceptions pass through unchanged; only other
				// failures are wrapped.
				throw;
			}
			catch (Exception ex)
			{
				throw new SAPB1Exception($"Failed to find inventory by name '{name}'", ex);
			}
		}

		/// <summary>
		/// Loads one item by code with GetByKey; a null or empty code returns null. The not-found
		/// SAPB1Exception thrown inside the try is caught by this method's own catch and wrapped.
		/// Callers therefore get the outer message, with the not-found one as the inner exception.
		/// </summary>
		public static Items FindInventoryItemsByCode(this SAPCompanyProvider companyProvider, string itemCode)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			try
			{
				if (string.IsNullOrEmpty(itemCode))
					return null;

				var items = companyProvider.Company.GetBusinessObject(BoObjectTypes.oItems) as Items;

				if (items.GetByKey(itemCode))
					return items;

				throw new SAPB1Exception($"Inventory item with code '{itemCode}' not found");
			}
			catch (Exception ex)
			{
				throw new SAPB1Exception($"Failed to find inventory by code '{itemCode}'", ex);
			}
		}

		/// <summary>
		/// Unit-of-measure code and name chosen for one purchase-order line.
		/// </summary>
		public class UoMInfo
		{
			public string UomCode { get; set; }
			public string UnitMsr { get; set; }
		}

		/// <summary>
		/// Maps each line of the purchase order with DocEntry id to its unit of measure. Keys are
		/// SAP's 0-based LineNum, which FillResultDocument matches against Lines.LineNum.
		/// </summary>
		public static Dictionary<int, UoMInfo> LoadPurchaseOrderLinesUoMCodes(this SAPCompanyProvider companyProvider, int id)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("LineNum")
				.Select("UseBaseUn")
				.Select("UomCode")
				.Select("UomCode2")
				.Select("unitMsr")
				.Select("unitMsr2")
				.From("POR1")
				.Where(b => b.Where("DocEntry", WhereOp.EQ, id))
				.ToString());

			var result = new Dictionary<int, UoMInfo>();

			while(!rs.EoF)
			{
				var lineNum = Convert.ToInt32(rs.Fields.Item(0).Value);
				var useBaseUn = rs.Fields.Item(1).Value?.ToString();

				// When UseBaseUn is T, the second pair (UomCode2, unitMsr2) is used; any other
				// value, null included, picks the first pair.
				var uomCode = useBaseUn != "T" ? rs.Fields.Item(2).Value : rs.Fields.Item(3).Value;
				var unitMsr = useBaseUn != "T" ? rs.Fields.Item(4).Value : rs.Fields.Item(5).Value;

				result[lineNum] = new UoMInfo
				{
					UomCode = uomCode?.ToString(),
					UnitMsr = unitMsr?.ToString()
				};

				rs.MoveNext();
			}

			return result;
		}

		/// <summary>
		/// Fills a goods-receipt document from the model, adds it and returns the new key. Unlike
		/// the AP overload it sets no card code and applies no Math.Abs to unit price or quantity.
		/// It can also resolve item codes by name.
		/// </summary>
		public static string FillAndAddDocument(this SAPCompanyProvider companyProvider, Documents document, SAPB1GoodsReceipt goodsReceipt)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (document == null)
				throw new ArgumentNullException(nameof(document));

			if (goodsReceipt == null)
				throw new ArgumentNullException(nameof(goodsReceipt));

			document.DocDate = goodsReceipt.PostingDate ?? DateTime.Now.Date;

			if (goodsReceipt.TaxDate != null)
				document.TaxDate = goodsReceipt.TaxDate.Value;

			document.Reference2 = goodsReceipt.ReferenceDoc;
			document.JournalMemo = goodsReceipt.JournalRemarks;
			document.Comments = goodsReceipt.Remarks;

			if (!string.IsNullOrEmpty(goodsReceipt.BuyerPerson))
			{
				document.SalesPersonCode = FindSalesEmployeeCode(companyProvider, goodsReceipt.BuyerPerson) ?? -1;
			}

			for (int i = 0; i < goodsReceipt.Items.Count(); i++)
			{
				var item = goodsReceipt.Items[i];
				document.Lines.SetCurrentLine(i);

				// An explicit ItemCode wins over ItemName. A name that is missing or not unique
				// throws from FindInventoryItemsByName.
				if (item.ItemCode != null)
				{
					document.Lines.ItemCode = item.ItemCode;
				}
				else
				if (item.ItemName != null)
				{
					document.Lines.ItemCode = companyProvider.FindInventoryItemsByName(item.ItemName)?.ItemCode;
				}

				if (item.UnitPrice.HasValue)
					document.Lines.UnitPrice = Convert.ToDouble(item.UnitPrice.Value);

				if (item.Qty.HasValue)
					document.Lines.Quantity = Convert.ToDouble(item.Qty.Value);

				// The _Ft user fields take their own model values here and are stored as absolute
				// values.
				if (item.UnitPrice_Ft.HasValue && FindUserFieldIndex(document.Lines.UserFields, "U_Price_Ft", out int index1))
					document.Lines.UserFields.Fields.Item(index1).Value = Math.Abs(Convert.ToDouble(item.UnitPrice_Ft.Value));

				if (item.Qty_Ft.HasValue && FindUserFieldIndex(document.Lines.UserFields, "U_Qty_Ft", out int index2))
					document.Lines.UserFields.Fields.Item(index2).Value = Math.Abs(Convert.ToDouble(item.Qty_Ft.Value));

				if (item.WarehouseCode != null)
				{
					document.Lines.WarehouseCode = item.WarehouseCode;
				}

				// The batch template gets the header's PurchaseOrderNo and the item loaded by
				// ItemCode. When the line was resolved only by name, ItemCode is null, so no item
				// is loaded and {ITEMPART} becomes empty.
				if (!string.IsNullOrEmpty(item.BatchNumberTemplate))
				{
					var batchNumber = FillBatchNumberTemplate(item.BatchNumberTemplate, FindInventoryItemsByCode(companyProvider, item.ItemCode), goodsReceipt.PurchaseOrderNo, item.WorkOrder);

					document.Lines.BatchNumbers.SetCurrentLine(0);
					document.Lines.BatchNumbers.BatchNumber = batchNumber;
					document.Lines.BatchNumbers.Quantity = document.Lines.Quantity;
					document.Lines.BatchNumbers.Add();
				}

				// The line's PurchaseOrderNo goes into the project code.
				if (!string.IsNullOrEmpty(item.PurchaseOrderNo))
				{
					document.Lines.ProjectCode = item.PurchaseOrderNo;
				}

				if (!string.IsNullOrEmpty(item.VendorName))
				{
					// U_Vendor receives at most the first 20 characters of the vendor name.
					if (FindUserFieldIndex(document.Lines.UserFields, "U_Vendor", out int index3))
						document.Lines.UserFields.Fields.Item(index3).Value = Substring(item.VendorName, 20);
				}

				document.Lines.Add();
			}

			SaveAsXml(document, "GR");

			if (document.Add() != 0)
				throw new SAPB1Exception($"Add document error: " + companyProvider.Company.GetLastErrorDescription());

			companyProvider.Company.GetNewObjectCode(out string newDocEntry);

			return newDocEntry;
		}

		/// <summary>
		/// Fills an AR invoice whose DocType is always items. The due date is set only when given,
		/// and Comments only when a description is present.
		/// </summary>
		public static string FillAndAddDocument(this SAPCompanyProvider companyProvider, Documents invoiceDocument, SAPB1ARInvoice invoice)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (invoiceDocument == null)
				throw new ArgumentNullException(nameof(invoiceDocument));

			if (invoice == null)
				throw new ArgumentNullException(nameof(invoice));

			invoiceDocument.CardCode = invoice.CustomerId;
			invoiceDocument.NumAtCard = invoice.CustomerRefNo;
			invoiceDocument.DocDate = invoice.PostingDate ?? DateTime.Now.Date;

			if (invoice.DueDate != null)
				invoiceDocument.DocDueDate = invoice.DueDate.Value;

			invoiceDocument.DocType = BoDocumentTypes.dDocument_Items;
			invoiceDocument.HandWritten = BoYesNoEnum.tNO;

			if (!string.IsNullOrEmpty(invoice.SalesPerson))
			{
				invoiceDocument.SalesPersonCode = FindSalesEmployeeCode(companyProvider, invoice.SalesPerson) ?? -1;
			}

			if (invoice.Description != null)
			{
				invoiceDocument.Comments = invoice.Description;
			}

			invoiceDocument.DiscountPercent = Convert.ToDouble(invoice.DiscountPercent ?? 0);

			if (invoice.Total.HasValue)
				invoiceDocument.DocTotal = Math.Abs(Convert.ToDouble(invoice.Total.Value));

			for (int i = 0; i < invoice.Items.Count(); i++)
			{
				var item = invoice.Items[i];
				invoiceDocument.Lines.SetCurrentLine(i);

				// Same ItemCode-then-ItemName resolution as in the goods receipt.
				if (item.ItemCode != null)
				{
					invoiceDocument.Lines.ItemCode = item.ItemCode;
				}
				else
				if (item.ItemName != null)
				{
					invoiceDocument.Lines.ItemCode = companyProvider.FindInventoryItemsByName(item.ItemName)?.ItemCode;
				}

				if (item.WarehouseCode != null)
				{
					invoiceDocument.Lines.WarehouseCode = item.WarehouseCode;
				}

				if (item.Qty.HasValue)
					invoiceDocument.Lines.Quantity = Math.Abs(Convert.ToDouble(item.Qty.Value));

				if (item.Price.HasValue)
					invoiceDocument.Lines.UnitPrice = Math.Abs(Convert.ToDouble(item.Price.Value));

				if (item.Qty_Ft.HasValue && FindUserFieldIndex(invoiceDocument.Lines.UserFields, "U_Qty_Ft", out int index1))
					invoiceDocument.Lines.UserFields.Fields.Item(index1).Value = Math.Abs(Convert.ToDouble(item.Qty_Ft.Value));

				if (item.Price_Ft.HasValue && FindUserFieldIndex(invoiceDocument.Lines.UserFields, "U_Price_Ft", out int index2))
					invoiceDocument.Lines.UserFields.Fields.Item(index2).Value = Math.Abs(Convert.ToDouble(item.Price_Ft.Value));

				invoiceDocument.Lines.TaxCode = item.TaxCode ?? "0";

				if (item.PurchaseOrderNo != null)
				{
					invoiceDocument.Lines.ProjectCode = item.PurchaseOrderNo;
				}

				if (!string.IsNullOrEmpty(item.BatchNumberTemplate))
				{
					SAPbobsCOM.Items items = companyProvider.FindInventoryItemsByCode(item.ItemCode);
					// The line's PurchaseOrderNo is preferred for {PO#}, falling back to the
					// invoice header's.
					var batchNumber = FillBatchNumberTemplate(item.BatchNumberTemplate, items, item.PurchaseOrderNo ?? invoice.PurchaseOrderNo, item.WorkOrder);

					invoiceDocument.Lines.BatchNumbers.SetCurrentLine(0);
					invoiceDocument.Lines.BatchNumbers.BatchNumber = batchNumber;
					invoiceDocument.Lines.BatchNumbers.Quantity = invoiceDocument.Lines.Quantity;
					invoiceDocument.Lines.BatchNumbers.Add();
				}

				invoiceDocument.Lines.Add();
			}

			SaveAsXml(invoiceDocument, "ARINV");

			if (invoiceDocument.Add() != 0)
				throw new SAPB1Exception($"Add document error: " + companyProvider.Company.GetLastErrorDescription());

			companyProvider.Company.GetNewObjectCode(out string newDocEntry);

			return newDocEntry;
		}

		/// <summary>
		/// Returns purchase-order DocEntries, newest first. NumAtCard takes precedence: when it is
		/// set, DocNum is ignored.
		/// </summary>
		public static IList<int> FindPurchaseOrders(this SAPCompanyProvider companyProvider, SAPB1FindDocumentRequest request)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (request == null)
				throw new ArgumentNullException(nameof(request));

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("DocEntry")
				.From("OPOR")
				.Where(b =>
				{
					if (request.NumAtCard != null)
						b.Where("NumAtCard", WhereOp.EQ, request.NumAtCard);
					else
					if (request.DocNum != null)
						b.Where("DocNum", WhereOp.EQ, request.DocNum.Value);

				})
				.OrderByDesc("DocEntry")
				.ToString());

			var poIds = new List<int>();

			while (!rs.EoF)
			{
				poIds.Add((int)rs.Fields.Item(0).Value);
				rs.MoveNext();
			}

			return poIds;
		}

		/// <summary>
		/// Translates a goods-receipt DocNum to its DocEntry key, or returns null when none
		/// matches.
		/// </summary>
		public static int? FindGoodsReceiptDocId(this SAPCompanyProvider companyProvider, int docNum)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(
				companyProvider.CreateQueryBuilder()
					.Select("DocEntry")
					.From("OPDN")
					.Where(b => b.Where("DocNum", WhereOp.EQ, docNum))
					.ToString());

			return !rs.EoF ? (int)rs.Fields.Item(0).Value : (int?)null;
		}

		/// <summary>
		/// Returns the distinct goods-receipt DocEntries whose lines are based on the purchase
		/// order matched by DocNum, or by NumAtCard when DocNum is null.
		/// </summary>
		public static IList<int> FindGRsForPurchaseOrder(this SAPCompanyProvider companyProvider, SAPB1FindDocumentRequest request)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (request == null)
				throw new ArgumentNullException(nameof(request));

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;

			string query =
@"
SELECT DISTINCT
	PDN1.""DocEntry""
FROM
	OPOR
	JOIN PDN1
		ON OPOR.""DocEntry"" = PDN1.""BaseEntry""
WHERE
	PDN1.""BaseType"" = 22 AND OPOR.";

			// DocNum is inserted as a number. NumAtCard is quoted with its single quotes doubled,
			// so A'B becomes 'A''B', and a null NumAtCard yields an empty literal.
			query += request.DocNum != null ? $"\"DocNum\" = {request.DocNum.Value}" : "\"NumAtCard\" = '" + request.NumAtCard?.Replace("'", "''") + "'";

			rs.DoQuery(query);

			var poIds = new List<int>();

			while (!rs.EoF)
			{
				poIds.Add((int)rs.Fields.Item(0).Value);
				rs.MoveNext();
			}

			return poIds;
		}

		/// <summary>
		/// Reads the given fields of a table into string arrays, one per row, in field order.
		/// </summary>
		public static IList<string[]> LoadTable(this SAPCompanyProvider companyProvider, string table, string[] fields)
		{
			if (companyProvider == null)
				throw new ArgumentNullException(nameof(companyProvider));

			if (String.IsNullOrEmpty(table))
				throw new ArgumentException(nameof(table));

			if (fields == null)
				throw new ArgumentException(nameof(fields));

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			var queryBuilder = companyProvider.CreateQueryBuilder();

			foreach (string field in fields)
			{
				queryBuilder.Select(field);
			}

			queryBuilder.From(table);
			rs.DoQuery(queryBuilder.ToString());

			var result = new List<string[]>();

			while (!rs.EoF)
			{
				int fieldsCount = rs.Fields.Count;
				var values = new string[fieldsCount];

				for (int i = 0; i < fieldsCount; i++)
				{
					values[i] = rs.Fields.Item(i).Value.ToString();
				}

				result.Add(values);
				rs.MoveNext();
			}

			return result;
		}

		/// <summary>
		/// Copies a loaded Documents object into the SAPB1_PurchaseOrder model, header first, then
		/// one model line per document line. UoM data is fetched only for purchase orders and open
		/// invoice quantity only for delivery notes; other document types skip those parts.
		/// </summary>
		public static void FillResultDocument(this SAPCompanyProvider companyProvider, SAPB1_PurchaseOrder purchaseOrder, Documents document)
		{
			purchaseOrder.Id = document.DocEntry;
			purchaseOrder.DocNum = document.DocNum;
			purchaseOrder.VendorId = document.CardCode;
			purchaseOrder.VendorName = document.CardName;
			purchaseOrder.PurchaseOrderNo = document.NumAtCard;
			purchaseOrder.CreationDate = document.CreationDate;
			purchaseOrder.DocumentDate = document.DocDate;
			purchaseOrder.DueDate = document.DocDueDate;
			purchaseOrder.Remarks = document.Comments;
			purchaseOrder.DiscountPercent = Convert.ToDecimal(document.DiscountPercent);
			purchaseOrder.TotalDiscount = Convert.ToDecimal(document.TotalDiscount);
			purchaseOrder.Total = Convert.ToDecimal(document.DocTotal);
			purchaseOrder.Status = ConvertStatus(document.DocumentStatus);
			purchaseOrder.Cancelled = ConvertYesNoEnum(document.Cancelled);

			// Branch fields are copied only for a positive branch id.
			if (document.BPL_IDAssignedToInvoice > 0)
			{
				purchaseOrder.BranchId = document.BPL_IDAssignedToInvoice;
				purchaseOrder.BranchName = document.BPLName;
			}

			var lineContext = document.DocObjectCode == BoObjectTypes.oPurchaseOrders
				? companyProvider.LoadPurchaseOrderLinesUoMCodes(document.DocEntry)
				: new Dictionary<int, UoMInfo>();

			for (int i = 0; i < document.Lines.Count; i++)
			{
				document.Lines.SetCurrentLine(i);
				// LineNo is 1-based (LineNum 0 becomes 1), the reverse of the - 1 used when
				// linking base lines. Status drops the five-character enum prefix, so bost_Open
				// becomes Open.
				var line = new SAPB1_PurchaseOrderLine
				{
					LineNo = document.Lines.LineNum + 1,
					Status = document.Lines.LineStatus.ToString().Substring(5),
					ItemCode = document.Lines.ItemCode,
					ItemDescription = document.Lines.ItemDescription,
					WarehouseCode = document.Lines.WarehouseCode,
					Quantity = Convert.ToDecimal(document.Lines.Quantity),
					Price = Convert.ToDecimal(document.Lines.Price),
					Total = Convert.ToDecimal(document.Lines.LineTotal),
					TaxCode = document.Lines.TaxCode,
					TaxTotal = Convert.ToDecimal(document.Lines.TaxTotal),
					PurchaseOrderNo = document.Lines.ProjectCode,
					RemainingOpenQuantity = Convert.ToDecimal(document.Lines.RemainingOpenQuantity),
					AccountCode = companyProvider.BuildAccountCatalogCodeForAccount(document.Lines.AccountCode),
					UnitsOfMeasurment= Convert.ToDecimal(document.Lines.UnitsOfMeasurment),
				};

				if (lineContext.TryGetValue(document.Lines.LineNum, out UoMInfo uomInfo))
				{
					line.UoMCode = uomInfo.UomCode;
					line.Unit = uomInfo.UnitMsr;
				}

				// Each batch with a number or a non-zero quantity is appended to Batches. The
				// line's BatchNumber and BatchQuantity end up holding the last batch read, even
				// when that batch was not appended.
				if (document.Lines.BatchNumbers?.Count > 0)
				{
					for (int batchNumberIndex = 0; batchNumberIndex < document.Lines.BatchNumbers?.Count; batchNumberIndex++)
					{
						document.Lines.BatchNumbers.SetCurrentLine(batchNumberIndex);
						line.BatchNumber = document.Lines.BatchNumbers.BatchNumber;
						line.BatchQuantity = Convert.ToDecimal(document.Lines.BatchNumbers.Quantity);

						if (!string.IsNullOrEmpty(line.BatchNumber) || line.BatchQuantity != 0)
						{
							line.Batches.Add(new SAPB1_PurchaseOrderBatchInfo { BatchNumber = line.BatchNumber, BatchQuantity = line.BatchQuantity });
						}
					}
				}

				if (document.DocObjectCode == BoObjectTypes.oPurchaseDeliveryNotes)
				{
					companyProvider.FillPurchaseDeliveryNotesLineInfo(line, document.Lines.DocEntry, document.Lines.LineNum);
				}

				purchaseOrder.Lines.Add(line);
			}
		}

		/// <summary>
		/// Maps the four known document statuses to fixed words; any other value gives Unknown.
		/// </summary>
		private static string ConvertStatus(BoStatus documentStatus)
		{
			switch (documentStatus)
			{
				case BoStatus.bost_Open: return "Open";
				case BoStatus.bost_Close: return "Close";
				case BoStatus.bost_Paid: return "Paid";
				case BoStatus.bost_Delivered: return "Delivered";
				default: return "Unknown";
			}
		}

		private static bool ConvertYesNoEnum(BoYesNoEnum boYesNoEnum)
		{
			return boYesNoEnum == BoYesNoEnum.tYES;
		}

		/// <summary>
		/// Reads OpenInvQty for one delivery-note line; a missing row or a null value leaves
		/// InventoryOpenQuantity as it was.
		/// </summary>
		private static void FillPurchaseDeliveryNotesLineInfo(this SAPCompanyProvider companyProvider, SAPB1_PurchaseOrderLine line, int docEntry, int lineNum)
		{
			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("DocEntry")
				.Select("LineNum")
				.Select("OpenInvQty")
				.From("PDN1")
				.Where(b => { b.Where("DocEntry", WhereOp.EQ, docEntry); b.And("LineNum", WhereOp.EQ, lineNum); })
				.ToString());

			if (!rs.EoF)
			{
				if (rs.Fields.Item(2).Value != null)
				{
					line.InventoryOpenQuantity = Convert.ToDecimal(rs.Fields.Item(2).Value);
				}
			}
		}

		/// <summary>
		/// Returns the first SlpCode whose name matches exactly, or null when none matches. A blank
		/// name returns -1 directly, the same value the callers use for not found.
		/// </summary>
		private static int? FindSalesEmployeeCode(this SAPCompanyProvider companyProvider, string name)
		{
			if(string.IsNullOrWhiteSpace(name))
				return -1;			

			var rs = companyProvider.Company.GetBusinessObject(BoObjectTypes.BoRecordset) as Recordset;
			rs.DoQuery(companyProvider.CreateQueryBuilder()
				.Select("SlpCode")
				.Select("SlpName")
				.From("OSLP")
				.Where(b => b.Where("SlpName", WhereOp.EQ, name))
				.ToString());

			return !rs.EoF && rs.Fields.Item(0).Value != null ? Convert.ToInt32(rs.Fields.Item(0).Value) : (int?)null;
		}

		/// <summary>
		/// Replaces the {PO#}, {ITEMPART} and {WO#} tokens in that order. For example,
		/// {PO#}-{ITEMPART} with PO 4500 and item code AB-XYZ123 gives 4500-XYZ.
		/// </summary>
		private static string FillBatchNumberTemplate(string batchNumberTemplate, Items item, string purchaseOrderNo, string workOrder)
		{
			batchNumberTemplate = FillTemplateValue(batchNumberTemplate, "{PO#}", () => purchaseOrderNo ?? "");
			batchNumberTemplate = FillTemplateValue(batchNumberTemplate, "{ITEMPART}", () => BuildItemPart(item?.ItemCode, item?.ItemName));
			batchNumberTemplate = FillTemplateValue(batchNumberTemplate, "{WO#}", () => workOrder ?? "");

			return batchNumberTemplate;
		}

		/// <summary>
		/// Replaces only the first case-insensitive occurrence of the token; later repeats stay as
		/// they are. The value function runs only when the token is found, so BuildItemPart is
		/// skipped for templates without {ITEMPART}. A null value is concatenated as empty.
		/// </summary>
		private static string FillTemplateValue(string text, string template, Func<string> action)
		{
			if (text == null)
				return null;

			int index = text.IndexOf(template, StringComparison.InvariantCultureIgnoreCase);

			if (index >= 0)
			{
				int startOffsetIndex = index + template.Length;
				return text.Substring(0, index) + action() + text.Substring(startOffsetIndex);
			}

			return text;
		}

		/// <summary>
		/// Builds a short tag from the end of the code: trailing separators are skipped, then
		/// characters up to the next separator are kept, at most three counted from the end.
		/// AB-XYZ123 reversed is 321ZYX-BA; skipping 321 and taking ZYX gives XYZ, and ABCDE 01
		/// gives CDE. If that is empty, the name's last two letters are used, e.g. Steel Bolt gives
		/// lt; otherwise null.
		/// </summary>
		private static string BuildItemPart(string code, string name)
		{
			if (code != null)
			{
				var codeValue = new string(
					code.Reverse()
						.SkipWhile(m => NonPartChars.Contains(m)) // skip whitespaces and '01234567890-&'
						.TakeWhile(m => NonPartChars.Contains(m) != true) // take until whitespace or '01234567890-&'
						.Take(3) // only first 3
						.Reverse()
						.ToArray());

				if (!String.IsNullOrEmpty(codeValue))
					return codeValue;
			}

			if (name != null)
			{
				var nameValue = new string(
					name.Reverse()
						.Where(m => Char.IsLetter(m))
						.Take(2) // only first 2
						.Reverse()
						.ToArray());

				if (!String.IsNullOrEmpty(nameValue))
					return nameValue;
			}

			return null;
		}

		/// <summary>
		/// Truncates to maxLength characters; shorter text is returned whole and null stays null.
		/// </summary>
		private static string Substring(string text, int maxLength)
		{
			return text?.Substring(0, Math.Min(text.Length, maxLength));
		}

		/// <summary>
		/// Writes the document's DI API XML to a timestamped file in a folder under the temp path,
		/// but only when the saveXmlDump setting parses as true. A missing or invalid setting
		/// leaves the flag false. Any I/O or SaveXML error is swallowed, so a dump never stops the
		/// document from being added.
		/// </summary>
		private static void SaveAsXml(Documents document, string suffix)
		{
			bool.TryParse(System.Configuration.ConfigurationManager.AppSettings[SaveXmlDump], out bool saveXmlDump);

			if (saveXmlDump != true)
				return;

			try
			{
				string outputDir = Path.Combine(Path.GetTempPath(), "TalroRio-SAPB1");
				if (!Directory.Exists(outputDir))
					Directory.CreateDirectory(outputDir);


				string fileName = Path.Combine(outputDir, $"{DateTime.Now:yyyyMMddHHmmss}-{suffix}.xml");

				// Two dumps with the same suffix in the same second share a name; the older file
				// is deleted so SaveXML writes a fresh one.
				if (File.Exists(fileName))
					File.Delete(fileName);

				document.SaveXML(ref fileName);
			}
			catch
			{
			}
		}
	}
}
