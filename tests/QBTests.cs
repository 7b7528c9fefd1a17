/*
 * Exercises the 32-bit QuickBooks helper end to end and the query builders it relies on. The
 * constructor writes a fresh XML company file into a unique temporary folder, and Dispose deletes
 * it, so no test sees another's data. Each end-to-end test opens a helper proxy and calls
 * connector methods against that file. It asserts on the returned results and sometimes on the
 * saved file after the helper is closed. The later tests call QBQueryBuilder and
 * QBPartitionManager directly and inspect the qbXML or keys they produce, with no helper running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Connector.Client;
using Connector.Interfaces;
using Connector.Tools;
using QBx86Connector;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The QuickBooks helper (QBx86Connector.exe beside Connector.dll) started through ConnectorFactory, over the
	/// request-processor stand-in: each test gets its own company file (an XML company with a few list entries).
	/// </summary>
	public class QBTests : IDisposable
	{
		/// <summary>
		/// A new GUID per test class instance gives every test its own folder and company file, so
		/// tests that add transactions cannot see each other's records.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "qbtests_" + Guid.NewGuid().ToString("N"));
		readonly string companyFile;

		public QBTests()
		{
			Directory.CreateDirectory(folder);
			companyFile = Path.Combine(folder, "Lorlerex Test Co.qbw");
			// Builds one list record with ListID, EditSequence, Name and FullName, then any extra
			// child elements. Only V-2 is written with IsActive false, which lets catalog tests
			// see an inactive vendor.
			XElement Entry(string type, string id, string name, params object[] more) =>
				new XElement(type + "Ret", new XElement("ListID", id), new XElement("EditSequence", "1"), new XElement("Name", name),
					new XElement("FullName", name), new XElement("IsActive", id == "V-2" ? "false" : "true"), more);
			// The root holds two vendors, one account numbered 6100, one customer, a service item,
			// a non-inventory item, an employee and a wage payroll item. The tests below refer to
			// them by these IDs.
			new XElement("QBCompany",
				Entry("Vendor", "V-1", "Acme Supply", new XElement("VendorAddress", new XElement("Addr1", "1 Main St"), new XElement("City", "Springfield"))),
				Entry("Vendor", "V-2", "Old Vendor"),
				Entry("Account", "A-1", "Office Supplies", new XElement("AccountType", "Expense"), new XElement("AccountNumber", "6100")),
				Entry("Customer", "C-1", "Big Client"),
				Entry("ItemService", "I-1", "Consulting"),
				Entry("ItemNonInventory", "I-2", "Paper"),
				Entry("Employee", "E-1", "Jane Doe"),
				Entry("PayrollItemWage", "W-1", "Hourly")).Save(companyFile);
		}

		public void Dispose()
		{
			// A cleanup failure, for example a file still held open, is swallowed so it cannot
			// fail a test that already passed.
			try { Directory.Delete(folder, true); } catch { }
		}

		/// <summary>
		/// Each call starts a separate x86 helper behind a proxy. Tests dispose it with a using
		/// block, and file checks placed after that block run once the helper is released.
		/// </summary>
		static ConnectorProxy<IQBProviderAsync> Helper() => ConnectorFactory.CreateProxy<IQBProviderAsync>(PlatformBitness.x86);

		/// <summary>
		/// Shared bill for vendor V-1 with a fixed date. It has one expense line of the given
		/// amount and one item line of 2 × 5, so its total is amount + 10.
		/// </summary>
		static QBBillAdd Bill(string refNumber, decimal amount) => new QBBillAdd
		{
			VendorId = "V-1",
			VendorName = "Acme Supply",
			Date = new DateTime(2024, 3, 1),
			RefNumber = refNumber,
			Expenses = { new QBBillExpenseLine { AccountName = "Office Supplies", Amount = amount, Description = "paper" } },
			Items = { new QBBillItemLine { ItemId = "I-2", Quantity = 2, Cost = 5m } }
		};

		[Fact]
		public void AddBill_IsFoundByTheDuplicateCheck()
		{
			using (var helper = Helper())
			{
				// The helper echoes the reference number and returns a new TxnID, which later
				// calls use to find the stored bill.
				var added = helper.Connector.AddBill(Bill("B-100", 40m), companyFile);
				Assert.Null(added.Error);
				Assert.Equal("B-100", added.RefNumber);
				Assert.False(string.IsNullOrEmpty(added.TxnID));

				// The same vendor, reference and total as the stored bill count as a duplicate.
				// The null argument is passed where a further search parameter is expected.
				Assert.True(helper.Connector.CheckBillDuplicateExists(Bill("B-100", 40m), null, companyFile).DuplicateFound);
				// another total (40 + 2 × 5 = 50 was stored) or another reference number is no duplicate
				Assert.False(helper.Connector.CheckBillDuplicateExists(Bill("B-100", 41m), null, companyFile).DuplicateFound);
				// A reference with no match is a clean miss: no error and no duplicate.
				var other = helper.Connector.CheckBillDuplicateExists(Bill("B-101", 40m), null, companyFile);
				Assert.Null(other.Error);
				Assert.False(other.DuplicateFound);
			}
		}

		[Fact]
		public void AddVendorCredit_IsFoundByTheDuplicateCheck()
		{
			using (var helper = Helper())
			{
				// The credit is given as a negative expense amount, referenced by account ID, with
				// no date or vendor ID.
				var credit = new QBBillAdd { VendorName = "Acme Supply", RefNumber = "CR-1", Expenses = { new QBBillExpenseLine { AccountId = "A-1", Amount = -12.5m } } };
				Assert.Null(helper.Connector.AddVendorCredit(credit, companyFile).Error);
				Assert.True(helper.Connector.CheckVendorCreditDuplicateExists(credit, null, companyFile).DuplicateFound);
			}
		}

		[Fact]
		public void AddInvoice_IsFoundByTheDuplicateCheck()
		{
			var invoice = new QBInvoiceAdd
			{
				CustomerId = "C-1",
				CustomerName = "Big Client",
				TxnDate = new DateTime(2024, 4, 2),
				RefNumber = "INV-7",
				Items = { new QBInvoiceAddItem { ItemId = "I-1", Quantity = 3, Rate = 100m }, new QBInvoiceAddItem { ItemName = "Paper", Amount = 7.25m } }
			};
			using (var helper = Helper())
			{
				var added = helper.Connector.AddInvoice(invoice, companyFile);
				Assert.Null(added.Error);
				Assert.Equal("INV-7", added.RefNumber);
				// The returned date equals the one sent, which matters because the duplicate check
				// below depends on it.
				Assert.Equal(new DateTime(2024, 4, 2), added.TxnDate);

				Assert.True(helper.Connector.CheckInvoiceDuplicateExists(invoice, null, companyFile).DuplicateFound);
				// Changing only the date makes the same invoice no longer a duplicate, so the
				// transaction date is part of the match.
				invoice.TxnDate = new DateTime(2024, 4, 3);
				Assert.False(helper.Connector.CheckInvoiceDuplicateExists(invoice, null, companyFile).DuplicateFound);
			}
		}

		[Fact]
		public void AddPurchaseOrder_IsImportedByItsNumber()
		{
			var po = new QBPurchaseOrder
			{
				VendorID = "V-1",
				RefNumber = "PO-55",
				Memo = "for the run",
				ShipToAddress = "2 Dock Rd",
				ShipToCity = "Shelbyville",
				Items = { new QBPurchaseOrderItem { ID = "I-2", Quantity = 10, Rate = 1.5m }, new QBPurchaseOrderItem { Name = "Consulting", Quantity = 1, Rate = 200m } }
			};
			using (var helper = Helper())
			{
				var added = helper.Connector.AddPurchaseOrder(po, companyFile);
				Assert.Null(added.Error);
				Assert.Equal("PO-55", added.RefNumber);

				// A purchase order is looked up by its reference number, not by a TxnID.
				var imported = helper.Connector.ImportPurchaseOrder("PO-55", companyFile);
				Assert.Null(imported.Error);
				Assert.False(imported.PurchaseOrderNotFound);
				// The vendor was sent only by ID (V-1) and comes back with its name resolved. In
				// the same way, item I-2 comes back as "Paper".
				Assert.Equal("Acme Supply", imported.PurchaseOrder.VendorName);
				Assert.Equal("2 Dock Rd", imported.PurchaseOrder.ShipToAddress);
				Assert.Equal(new[] { "Paper", "Consulting" }, imported.PurchaseOrder.Items.Select(m => m.Name));
				// 10 × 1.5 + 1 × 200 = 215: the lines total is the sum of quantity × rate.
				Assert.Equal(215m, imported.PurchaseOrder.LinesTotalAmount);

				// status 500 from QuickBooks reads as "no such purchase order"
				var missing = helper.Connector.ImportPurchaseOrder("PO-404", companyFile);
				Assert.Null(missing.Error);
				Assert.True(missing.PurchaseOrderNotFound);
			}
		}

		[Fact]
		public void BillLinkedToPurchaseOrder_Is2WayMatchedAgainstItsReceivedQuantity()
		{
			using (var helper = Helper())
			{
				// The order holds 4 units of I-2 at 2. Importing it gives the transaction ID and
				// the line ID that the linked bills refer to.
				Assert.Null(helper.Connector.AddPurchaseOrder(new QBPurchaseOrder { VendorID = "V-1", RefNumber = "PO-9", Items = { new QBPurchaseOrderItem { ID = "I-2", Quantity = 4, Rate = 2m } } }, companyFile).Error);
				var po = helper.Connector.ImportPurchaseOrder("PO-9", companyFile).PurchaseOrder;
				// Every bill built here links to that order and its first line, and differs only
				// in the quantity billed.
				QBBillAdd LinkedBill(decimal quantity) => new QBBillAdd
				{
					VendorId = "V-1", RefNumber = "B-9", POTransactionReference = po.Transaction,
					Items = { new QBBillItemLine { ItemId = "I-2", Quantity = quantity, Cost = 2m, LinkToTxn = po.Items[0].LineID } }
				};

				// Before any bill is stored, billing all 4 units is within the ordered quantity,
				// so validation returns no message.
				Assert.Null(helper.Connector.ValidateBill2WayMatching(LinkedBill(4), companyFile, null).ValidateErrorMessage);
				Assert.Null(helper.Connector.AddBill(LinkedBill(3), companyFile).Error);
				// 3 of 4 are received now: one is left
				var tooMany = helper.Connector.ValidateBill2WayMatching(LinkedBill(2), companyFile, null);
				Assert.Contains("No available quantity for purchase order item 'Paper'", tooMany.ValidateErrorMessage);
				Assert.Contains("available quantity 1", tooMany.ValidateErrorMessage);
				// With SkipCheckAvailableQuantity the same over-billing passes. The options object
				// goes last here, after the company file.
				Assert.Null(helper.Connector.ValidateBill2WayMatching(LinkedBill(2), companyFile, new ValidateBillOptions { SkipCheckAvailableQuantity = true }).ValidateErrorMessage);
			}
		}

		[Fact]
		public void AddTimesheets_AreFoundByTheExistsCheck()
		{
			var timesheet = new QBTimesheetAdd
			{
				EmployeeId = "E-1", CustomerId = "C-1", ItemServiceId = "I-1", PayrollItemWageId = "W-1", IsBillable = true,
				StartDate = new DateTime(2024, 5, 6), EndDate = new DateTime(2024, 5, 12),
				DateDurations = new[] { new DateDuration { Date = new DateTime(2024, 5, 6), Duration = 7.5m }, new DateDuration { Date = new DateTime(2024, 5, 7), Duration = 0 } }
			};
			using (var helper = Helper())
			{
				// Before anything is added, the batch is not found. This shows the check does not
				// simply report true.
				Assert.False(helper.Connector.CheckTimesheetExists(new[] { timesheet }, companyFile).DuplicateFound);
				var added = helper.Connector.AddTimesheets(new[] { timesheet }, companyFile);
				Assert.Null(added.Error);
				Assert.False(string.IsNullOrEmpty(added.TxnID));
				Assert.True(helper.Connector.CheckTimesheetExists(new[] { timesheet }, companyFile).DuplicateFound);
			}
			// The 7.5-hour day is stored as the ISO 8601 duration PT7H30M. Only the first
			// TimeTrackingRet is read, because the zero-duration day produces no entry.
			Assert.Equal("PT7H30M", XDocument.Load(companyFile).Root.Element("TimeTrackingRet").Element("Duration").Value);
		}

		[Fact]
		public void AddEstimate_IsImportedAndItsMemoModified()
		{
			var estimate = new QBEstimateAdd
			{
				CustomerId = "C-1", TxnDate = new DateTime(2024, 6, 1), RefNumber = "EST-3", Memo = "first",
				CustomFields = { new QBCustomField { Name = "Project code", Value = "P-17" } },
				Lines = { new QBEstimateLineAdd { ItemId = "I-1", Quantity = 2, Cost = 80m }, new QBEstimateLineAdd() }
			};
			using (var helper = Helper())
			{
				var added = helper.Connector.AddEstimate(estimate, companyFile);
				Assert.Null(added.Error);
				Assert.Equal("EST-3", added.RefNumber);

				// Estimates are imported by customer ID and transaction date.
				var imported = helper.Connector.ImportEstimate("C-1", new DateTime(2024, 6, 1), companyFile);
				Assert.Null(imported.Error);
				var line = Assert.Single(Assert.Single(imported.Estimates).Lines);
				Assert.Equal("I-1", line.ItemId);
				Assert.Equal(2m, line.Quantity);

				// Modify finds the estimate by reference number and keeps its TxnID. An unknown
				// number yields a fixed not-found message rather than an error code.
				var modified = helper.Connector.ModifyEstimate(new QBEstimateMod { RefNumber = "EST-3", Memo = "second" }, companyFile);
				Assert.Null(modified.Error);
				Assert.Equal(added.TxnID, modified.TxnID);
				var notFound = helper.Connector.ModifyEstimate(new QBEstimateMod { RefNumber = "EST-4", Memo = "x" }, companyFile);
				Assert.Equal("Estimate with number 'EST-4' not found in QuickBooks.", notFound.ErrorMessage);
			}
			var stored = XDocument.Load(companyFile).Root.Element("EstimateRet");
			Assert.Equal("second", stored.Element("Memo").Value);
			// The custom field is saved as a DataExtRet value on the stored estimate.
			Assert.Equal("P-17", stored.Element("DataExtRet").Element("DataExtValue").Value);
		}

		[Fact]
		public void LoadCatalog_Vendors_PartitionedByCompany()
		{
			using (var helper = Helper())
			{
				var plain = helper.Connector.LoadCatalog(QBCatalogType.Vendor, null, companyFile);
				Assert.Null(plain.Error);
				var table = plain.Data.ToDataTable();
				// The inactive vendor V-2 is still listed, and the rows keep the order of the
				// file.
				Assert.Equal(new[] { "V-1", "V-2" }, table.Rows.Cast<DataRow>().Select(r => r["Id"]));
				// The vendor's address is flattened into columns, so City is readable from the
				// row.
				Assert.Equal("Springfield", table.Rows[0]["City"]);

				// When a company name is passed, each ID gets an "@" suffix built from that name,
				// and the name fills a CompanyName column.
				var partitioned = helper.Connector.LoadCatalog(QBCatalogType.Vendor, "Lorlerex Test Co.", companyFile).Data.ToDataTable();
				Assert.Equal("V-1@LORLEREXTESTCO", partitioned.Rows[0]["Id"]);
				Assert.Equal("Lorlerex Test Co.", partitioned.Rows[0]["CompanyName"]);

				// accounts: the account number stands for the id when not partitioned
				Assert.Equal("6100", helper.Connector.LoadCatalog(QBCatalogType.Account, null, companyFile).Data.ToDataTable().Rows[0]["GL Code"]);
			}
		}

		[Fact]
		public void CheckBillPaidStatus_ReadsThePaymentsOfTheBill()
		{
			using (var helper = Helper())
			{
				// The stored bill totals 90 + 2 × 5 = 100.
				var added = helper.Connector.AddBill(Bill("B-200", 90m), companyFile);
				Assert.Null(added.Error);

				// QuickBooks' user pays 60 of the 100 with a check, then the rest
				Pay(added.TxnID, 60m, "1001");
				// The same bill is requested twice in one batch, once by its TxnID and once by its
				// field values, with RequestId telling the answers apart.
				var requests = new[]
				{
					new QBBillPaidStatusRequest { RequestId = "by-id", Bill = new QBBillAdd { TxnID = added.TxnID } },
					new QBBillPaidStatusRequest { RequestId = "by-values", Bill = Bill("B-200", 90m) }
				};
				var partly = helper.Connector.CheckBillPaidStatus(requests, companyFile);
				Assert.Null(partly.Error);
				Assert.All(partly.BillPaidStatuses, s => Assert.False(s.IsPaid));
				// 100 − 60 paid = 40 still due on the bill found by its values.
				Assert.Equal(40m, partly.BillPaidStatuses.Single(s => s.RequestId == "by-values").AmountDue);

				Pay(added.TxnID, 40m, "1002");
				var paid = helper.Connector.CheckBillPaidStatus(requests, companyFile).BillPaidStatuses.Single(s => s.RequestId == "by-id");
				Assert.True(paid.IsPaid);
				// Payments come back in the order they were made, each with its check number and
				// the qbXML type of the payment.
				Assert.Equal(new[] { "1001", "1002" }, paid.Payments.Select(p => p.RefNumber));
				Assert.Equal("BillPaymentCheck", paid.Payments[0].PaymentType);

				// a batch whose every ID QuickBooks does not know is still searched by the bills' values
				var stale = Bill("B-200", 90m);
				stale.TxnID = "T-UNKNOWN";
				var byValues = helper.Connector.CheckBillPaidStatus(new[] { new QBBillPaidStatusRequest { RequestId = "stale-id", Bill = stale } }, companyFile);
				Assert.Null(byValues.Error);
				// The unknown TxnID falls back to a match by values, which finds B-200, now fully
				// paid.
				Assert.True(byValues.BillPaidStatuses.Single().IsPaid);
			}
		}

		/// <summary>
		/// Records a bill payment by check the way QuickBooks itself would, through a separate
		/// request-processor session rather than the helper. The steps follow the required order:
		/// open the connection, begin the session, process the request, end the session, close the
		/// connection.
		/// </summary>
		void Pay(string billTxnId, decimal amount, string checkNumber)
		{
			var processor = new QBXMLRP2Lib.RequestProcessor2Class();
			// The empty first argument and "test" are the application ID and name, and localQBD
			// selects a desktop connection.
			processor.OpenConnection2("", "test", QBXMLRP2Lib.QBXMLRPConnectionType.localQBD);
			var ticket = processor.BeginSession(companyFile, QBXMLRP2Lib.QBFileMode.qbFileOpenDoNotCare);
			// The bank account is the expense account A-1, referenced by name. The amount is
			// formatted with the invariant culture so the decimal separator is always a dot.
			var response = processor.ProcessRequest(ticket,
				"<?qbxml version=\"13.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\"><BillPaymentCheckAddRq><BillPaymentCheckAdd>" +
				"<PayeeEntityRef><ListID>V-1</ListID></PayeeEntityRef><BankAccountRef><FullName>Office Supplies</FullName></BankAccountRef>" +
				$"<TxnDate>2024-03-20</TxnDate><RefNumber>{checkNumber}</RefNumber><AppliedToTxnAdd><TxnID>{billTxnId}</TxnID>" +
				$"<PaymentAmount>{amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}</PaymentAmount></AppliedToTxnAdd>" +
				"</BillPaymentCheckAdd></BillPaymentCheckAddRq></QBXMLMsgsRq></QBXML>");
			// statusCode 0 is the qbXML success status. Any other code fails the test here.
			Assert.Contains("statusCode=\"0\"", response);
			processor.EndSession(ticket);
			processor.CloseConnection();
		}

		/// <summary>
		/// QuickBooks refuses a reference to a vendor it does not know (3140): the helper logs the catalog lookup,
		/// tries once more and reports the status.
		/// </summary>
		[Fact]
		public void AddBill_UnknownVendor_ReportsTheQuickBooksStatus()
		{
			using (var helper = Helper())
			{
				var bill = Bill("B-300", 1m);
				bill.VendorId = "V-404";
				var result = helper.Connector.AddBill(bill, companyFile);

				Assert.Equal(QBProcessorError.ExceptionWithMessage, result.Error);
				Assert.StartsWith("Error 3140: There is an invalid reference to QuickBooks Vendor \"V-404\"", result.ErrorMessage);
				// The refused add leaves no bill in the company file.
				Assert.Null(XDocument.Load(companyFile).Root.Element("BillRet"));
			}
		}

		// The rules behind the requests

		[Fact]
		public void BillAddXml_SendsNonEmptyLinesAndReferencesByIdBeforeName()
		{
			// 10.005 rounds to 10.01 in the request, so the midpoint rounds up rather than to
			// even.
			var bill = Bill("B-1", 10.005m);
			// An expense line with no values is appended to show that empty lines are left out.
			bill.Expenses.Add(new QBBillExpenseLine());
			bill.Items[0].LinkToTxn = "L-1";
			bill.POTransactionReference = "PO-T";
			var add = XDocument.Parse(QBQueryBuilder.BuildBillAddXml(bill)).Root.Element("QBXMLMsgsRq").Element("BillAddRq").Element("BillAdd");

			Assert.Equal("V-1", add.Element("VendorRef").Element("ListID").Value);
			// When a vendor ID is present, only ListID is sent and FullName is left out.
			Assert.Null(add.Element("VendorRef").Element("FullName"));
			Assert.Equal("2024-03-01", add.Element("TxnDate").Value);
			var expense = Assert.Single(add.Elements("ExpenseLineAdd"));
			Assert.Equal("Office Supplies", expense.Element("AccountRef").Element("FullName").Value);
			Assert.Equal("10.01", expense.Element("Amount").Value);
			var item = add.Element("ItemLineAdd");
			Assert.Equal("5", item.Element("Cost").Value);
			// LinkToTxn carries the purchase-order transaction first, then the line ID set on the
			// item.
			Assert.Equal(new[] { "PO-T", "L-1" }, item.Element("LinkToTxn").Elements().Select(e => e.Value));
		}

		[Fact]
		public void CreditXml_SendsAmountsPositiveAndNoTerms()
		{
			// Terms and DueDate are set to show that a vendor credit omits them, and the negative
			// amount is sent as its absolute value.
			var credit = new QBBillAdd { VendorName = "Acme Supply", Terms = "Net 30", DueDate = DateTime.Today, Expenses = { new QBBillExpenseLine { AccountId = "A-1", Amount = -12.5m } } };
			var add = XDocument.Parse(QBQueryBuilder.BuildVendorCreditAddXml(credit)).Descendants("VendorCreditAdd").Single();
			Assert.Equal("12.50", add.Element("ExpenseLineAdd").Element("Amount").Value);
			Assert.Null(add.Element("TermsRef"));
			Assert.Null(add.Element("DueDate"));

			// The credit memo builder likewise turns quantity −2 into 2, and it cuts the rate to
			// five decimals: 3.333333 becomes 3.33333.
			var memo = XDocument.Parse(QBQueryBuilder.BuildCreditMemoAddXml(new QBInvoiceAdd { CustomerName = "Big Client", Items = { new QBInvoiceAddItem { ItemId = "I-1", Quantity = -2, Rate = 3.333333m } } }));
			Assert.Equal("2", memo.Descendants("CreditMemoLineAdd").Single().Element("Quantity").Value);
			Assert.Equal("3.33333", memo.Descendants("CreditMemoLineAdd").Single().Element("Rate").Value);
		}

		[Fact]
		public void DuplicateInfo_TotalsTheLinesWhenNoTotalIsGiven()
		{
			// With no total given, the duplicate info sums the lines: 40 + 2 × 5 = 50. A set
			// TotalAmount is used as it is.
			Assert.Equal(50m, QBQueryBuilder.BuildCheckDuplicateInfo(Bill("B", 40m)).TotalAmount);
			var withTotal = Bill("B", 40m);
			withTotal.TotalAmount = 12m;
			Assert.Equal(12m, QBQueryBuilder.BuildCheckDuplicateInfo(withTotal).TotalAmount);
			// 3 × 0.333 + 1 = 1.999, which is reported as 2, so the summed total is rounded to two
			// decimals.
			var invoice = new QBInvoiceAdd { Items = { new QBInvoiceAddItem { Quantity = 3, Rate = 0.333m }, new QBInvoiceAddItem { Amount = 1m } } };
			Assert.Equal(2m, QBQueryBuilder.BuildCheckDuplicateInfo(invoice).TotalAmount);

			// a bill looked up by a TxnID that was not found is matched by its values
			Assert.Equal("T-1", QBQueryBuilder.BuildCheckBillPaidInfo(new QBBillAdd { TxnID = "T-1" }, false).TxnID);
			Assert.Null(QBQueryBuilder.BuildCheckBillPaidInfo(new QBBillAdd { TxnID = "T-1" }, true).TxnID);
			// A bill with no purchase-order reference yields no validation info.
			Assert.Null(QBQueryBuilder.BuildBillValidateInfo(Bill("B", 1m)));
		}

		[Fact]
		public void DuplicateSearchXml_FiltersByNameReferenceAndChangeTime()
		{
			// The modified-since date is written to the second with no time zone. Line items are
			// always requested.
			var rq = XDocument.Parse(QBQueryBuilder.BuildInvoiceDuplicateSearchXml("Big Client", "INV-7", new DateTime(2024, 1, 2, 3, 4, 5))).Descendants("InvoiceQueryRq").Single();
			Assert.Equal("Big Client", rq.Element("EntityFilter").Element("FullName").Value);
			Assert.Equal("INV-7", rq.Element("RefNumberFilter").Element("RefNumber").Value);
			Assert.Equal("2024-01-02T03:04:05", rq.Element("ModifiedDateRangeFilter").Element("FromModifiedDate").Value);
			Assert.Equal("true", rq.Element("IncludeLineItems").Value);

			// With every filter null, IncludeLineItems is the only child of the query.
			var noFilters = XDocument.Parse(QBQueryBuilder.BuildBillDuplicateSearchXml(null, null, null)).Descendants("BillQueryRq").Single();
			Assert.Equal(new[] { "IncludeLineItems" }, noFilters.Elements().Select(e => e.Name.LocalName));
		}

		[Fact]
		public void TimesheetXml_OneEntryPerDayWithTime()
		{
			// Three days are sent, but the second has no duration and is skipped.
			var xml = XDocument.Parse(QBQueryBuilder.BuildTimesheetAddXml(new[] { new QBTimesheetAdd { EmployeeId = "E-1", DateDurations = new[] {
				new DateDuration { Date = new DateTime(2024, 1, 1), Duration = 1.25m }, new DateDuration { Date = new DateTime(2024, 1, 2) }, new DateDuration { Date = new DateTime(2024, 1, 3), Duration = 8 } } } }));
			var requests = xml.Descendants("TimeTrackingAddRq").ToArray();
			// requestIDs count the days actually sent, 1 and 2, not the days given. 1.25 hours
			// becomes PT1H15M and 8 hours becomes PT8H0M.
			Assert.Equal(new[] { "1", "2" }, requests.Select(r => r.Attribute("requestID").Value));
			Assert.Equal(new[] { "PT1H15M", "PT8H0M" }, requests.Select(r => r.Descendants("Duration").Single().Value));
		}

		[Fact]
		public void PartitionSuffix_KeepsLettersAndDigitsOfTheCompanyName()
		{
			// The key is the ID, "@", then the company name uppercased with spaces and punctuation
			// removed.
			Assert.Equal("80000001-1@ACMEINC", QBPartitionManager.BuildCatalogKeyForPartition("80000001-1", "Acme, Inc."));
			// Names that differ only in case, spaces or punctuation give the same suffix.
			Assert.Equal(QBPartitionManager.BuildCatalogKeyPartitionSuffix("ACME Inc"), QBPartitionManager.BuildCatalogKeyPartitionSuffix("acme inc."));
			// Digits are kept, so names that differ only by a digit stay apart.
			Assert.NotEqual(QBPartitionManager.BuildCatalogKeyPartitionSuffix("Acme 1"), QBPartitionManager.BuildCatalogKeyPartitionSuffix("Acme 2"));
		}
	}
}
