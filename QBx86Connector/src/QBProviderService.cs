using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Connector;
using Connector.Data;
using Connector.Interfaces;
using Connector.Server;
using Connector.Tools;
using System.Runtime.ExceptionServices;

namespace QBx86Connector
{
    /// <summary>
    /// Every public operation runs in the same order: ProcessWithResult, then
    /// EnsureProcessorForDataFile, then one or more ProcessRequest calls on Processor. Skipping the
    /// open step is not an option, because Processor may be null at that point.
    /// EnsureProcessorForDataFile clears it after a failed open, and ProcessWithResult closes the
    /// session and connection after any failed request.
    /// </summary>
    internal class QBProviderService : IQBProvider
    {
        /// <summary>
        /// The pause between open attempts in EnsureProcessorForDataFile. It follows a busy port
        /// and each forced QuickBooks restart, so each later attempt starts at least 30 seconds
        /// after the one before, plus whatever time closing QuickBooks took.
        /// </summary>
        private static readonly TimeSpan NextAttemptTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Only a leading sign and a decimal point are allowed, and each call passes the invariant
        /// number format. "-12.50" parses, while "1,234.50", " 12" with a leading space and "1E3"
        /// all fail and leave the target value unset or null.
        /// </summary>
        private const NumberStyles DecimalParseStyle = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

        /// <summary>
        /// Name of the extra column that partitioned catalog tables carry. Every row of such a
        /// table holds the partitionName passed to LoadCatalog in this column.
        /// </summary>
        private const string PartitionColumnName = "CompanyName";

        /// <summary>
        /// The worker owns the current QBProcessor. This service reads and replaces it only through
        /// the Processor property, never through a copy of its own.
        /// </summary>
        private readonly QBConnectorWorker worker;
        /// <summary>
        /// Per-request log buffer. It stays null until the first ProcessWithResult call, so
        /// ProcessingMessage does nothing before then, and every later call replaces it with a new,
        /// empty buffer.
        /// </summary>
        private StringBuilder processingMessages;
        /// <summary>
        /// Paths of screenshots taken during the current request. ProcessWithResult resets the list
        /// at the start and, at the end, either hands the paths to the result (on error) or deletes
        /// the files (on success).
        /// </summary>
        private List<string> captureScreenFiles = new List<string>();
        /// <summary>
        /// Process name given to Process.GetProcessesByName, which matches names without the .exe
        /// extension.
        /// </summary>
        private const string QBProcessName = "QBW32";
        /// <summary>
        /// The limit applies per try. With the default single retry, one request can keep its
        /// caller waiting about ten minutes, plus the abort waits and the QuickBooks restart in
        /// between.
        /// </summary>
        private const int ProcessOperationTimeout = 300000;
        /// <summary>
        /// Milliseconds to wait, after Thread.Abort, for the timed-out worker thread to finish
        /// before giving up on it and logging a warning.
        /// </summary>
        private const int JoinAbortedThreadTimeout = 5000;

        /// <summary>
        /// A null worker is rejected at once, because every Processor read and write goes through
        /// it.
        /// </summary>
        public QBProviderService(QBConnectorWorker worker)
        {
            this.worker = worker ?? throw new ArgumentNullException(nameof(worker));
        }

        #region IQBProvider

        /// <summary>
        /// Reports the file name the processor holds after opening. This can differ from fileName
        /// in letter case, because ProcessOpenConnectionAndSession compares names ignoring case and
        /// keeps an already open session.
        /// </summary>
        public OpenCompanyFileResult OpenCompanyFile(string fileName)
        {
            return ProcessWithResult<OpenCompanyFileResult>("OpenCompanyFile",
                result =>
                {
                    // Opening a file on request asks for the single-attempt path with screen
                    // capture, so wrong file or permission errors come back quickly.
                    EnsureProcessorForDataFile(fileName, captureScreens: true, singleAttempt: true);
                    result.CompanyFileOpened = true;
                    result.CompanyFile = Processor.CurrentCompanyFileName;
                });
        }

        /// <summary>
        /// Opens nothing. When no processor exists, the result carries a null file name and no
        /// error, because ProcessWithResult's fallback also finds no processor.
        /// </summary>
        public CloseCompanyFileResult CloseCompanyFile()
        {
            return ProcessWithResult<CloseCompanyFileResult>("CloseCompanyFile",
                result =>
                {
                    // The file name is read before the session ends. Only the session is closed;
                    // the connection stays open for reuse.
                    result.CompanyFile = Processor?.CurrentCompanyFileName;

                    if (Processor?.IsSessionStarted == true)
                    {
                        Processor.EndSession();
                    }
                });
        }

        /// <summary>
        /// Unlike CloseCompanyFile, this also closes the connection and then makes sure no QBW32
        /// process is left running in this Windows session.
        /// </summary>
        public CloseQuickBooksAppResult CloseQuickBooksApp()
        {
            return ProcessWithResult<CloseQuickBooksAppResult>("CloseQuickBooksApp",
                result =>
                {
                    // With no processor there is no session to end, but the wait and close below
                    // still run, so any QBW32 process in this session is still waited on and, if
                    // needed, closed.
                    if (Processor != null)
                    {
                        Processor.EndSession();
                        Processor.CloseConnection();
                    }

                    // QuickBooks gets 20 seconds to exit by itself after the session closes. After
                    // that it is closed forcibly.
                    if (!WaitForExitQuickBooksApp(TimeSpan.FromSeconds(20)))
                    {
                        // CloseRunningQuickBooksApp waits up to 20 seconds of its own before
                        // killing. After the first wait has timed out, the process therefore gets
                        // up to about 40 seconds in all before it is closed by force.
                        CloseRunningQuickBooksApp(true);
                    }
                });
        }

        /// <summary>
        /// Every parser receives the same partitionName, so the same rule holds for each catalog:
        /// null gives the unpartitioned layout, and a name adds the CompanyName column and
        /// partition-prefixed keys.
        /// </summary>
        public LoadCatalogResult LoadCatalog(QBCatalogType catalogType, string partitionName, string fileName)
        {
            return ProcessWithResult<LoadCatalogResult>("LoadCatalog",
                result =>
                {
                    // Catalog loads skip screen capture on connection failures.
                    EnsureProcessorForDataFile(fileName, captureScreens: false);
                    // CompanyFileOpened is set before any query is sent, so it stays true even
                    // when the load below fails with an error.
                    result.CompanyFileOpened = true;
                    // Each case pairs one query builder with its parser. A new catalog type needs
                    // both of these plus a case here, or it falls to the default branch and fails.
                    switch (catalogType)
                    {
                        case QBCatalogType.Vendor:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildVendorQueryXml(),
                                xml => ParseVendor(xml, partitionName));
                            break;
                        case QBCatalogType.Account:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildAccountQueryXml(),
                                xml => ParseAccount(xml, partitionName));
                            break;
                        case QBCatalogType.Customer:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildCustomerQueryXml(),
                                xml => ParseCustomer(xml, partitionName));
                            break;
                        case QBCatalogType.Project:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildProjectQueryXml(),
                                xml => ParseProject(xml, partitionName));
                            break;
                        case QBCatalogType.Terms:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildTermsQueryXml(),
                                xml => ParseTerms(xml, partitionName));
                            break;
                        case QBCatalogType.CustomerMessage:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildCustomerMessageQueryXml(),
                                xml => ParseCustomerMessage(xml, partitionName));
                            break;
                        case QBCatalogType.Class:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildClassQueryXml(),
                                xml => ParseClass(xml, partitionName));
                            break;
                        case QBCatalogType.SalesTaxCode:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildSalesTaxCodeQueryXml(),
                                xml => ParseSalesTaxCode(xml, partitionName));
                            break;
                        case QBCatalogType.SalesRep:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildSalesRepQueryXml(),
                                xml => ParseSalesRep(xml, partitionName));
                            break;
                        case QBCatalogType.Items:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildItemsQueryXml(),
                                xml => ParseItems(xml, partitionName));
                            break;
                        // Sales tax needs two queries whose rows are merged, so this case does not
                        // go through the single-query LoadCatalog helper.
                        case QBCatalogType.SalesTax:
                            result.Data = LoadSalesTaxItemsAndGroupCatalog(partitionName);
                            break;
                        case QBCatalogType.Employee:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildEmployeeQueryXml(),
                                xml => ParseEmployee(xml, partitionName));
                            break;
                        case QBCatalogType.PayrollItemWage:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildPayrollItemWageQueryXml(),
                                xml => ParsePayrollItemWage(xml, partitionName));
                            break;
                        case QBCatalogType.ItemService:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildItemServiceQueryXml(),
                                xml => ParseItemService(xml, partitionName));
                            break;
                        case QBCatalogType.UnitOfMeasure:
                            result.Data = LoadCatalog(QBQueryBuilder.BuildUnitOfMeasureSetQueryXml(),
                                xml => ParseUnitOfMeasure(xml, partitionName));
                            break;

                        // The exception carries the Unknown error. ProcessWithResult reports it in
                        // the result without a retry, because LoadCatalog passes no retry
                        // condition.
                        default:
                            throw new QBProcessorException(QBProcessorError.Unknown,
                                $"invalid catalog type {catalogType}");
                    }
                });
        }

        /// <summary>
        /// Sends one catalog query and converts the rows built by parser. parser receives the
        /// response element even when the status was a tolerated Info one.
        /// </summary>
        private ServerDataTable LoadCatalog(string requestXml, Func<XElement, DataTable> parser)
        {
            // The ArgumentNullException is not a QBProcessorException, so ProcessWithResult turns
            // it into an Unknown error carrying its message.
            if (requestXml == null)
            {
                throw new ArgumentNullException(nameof(requestXml));
            }

            // A non-zero status with Info severity is not an error here. Parsing continues on the
            // returned element, and the parser simply finds no or fewer rows.
            string resultXml = Processor.ProcessRequest(requestXml);
            if (!ParseResultXML(resultXml, out XElement resultElement, out int? statusCode,
                out StatusSeverity statusSeverity, out string statusMessage))
            {
                if (statusSeverity != StatusSeverity.Info)
                {
                    LogDetails("load catalog", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage,
                        $"Error {statusCode}: {statusMessage}", statusCode, statusMessage);
                }
            }

            // When ParseResultXML returned false with an Info severity, resultElement is still the
            // status element, because ParseResultXML assigns it before it compares the status code
            // with 0.
            DataTable dataTable = parser(resultElement);
            return ServerDataTable.FromDataTable(dataTable);
        }

        /// <summary>
        /// Sales tax items and sales tax groups come from two separate queries but go into one
        /// table with the same columns. The Type column tells them apart. Both queries follow the
        /// same Info-severity tolerance as LoadCatalog.
        /// </summary>
        private ServerDataTable LoadSalesTaxItemsAndGroupCatalog(string partitionName)
        {
            // The sales tax item query runs first. If it fails with a severity other than Info,
            // the group query is never sent and no table is built.
            string requestXml = QBQueryBuilder.BuildItemSalesTaxQueryXml();
            string resultXml = Processor.ProcessRequest(requestXml);
            if (!ParseResultXML(resultXml, out XElement resultElement, out int? statusCode, out StatusSeverity statusSeverity, out string statusMessage))
            {
                if (statusSeverity != StatusSeverity.Info)
                {
                    LogDetails("load catalog", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage,
                        $"Error {statusCode}: {statusMessage}", statusCode, statusMessage);
                }
            }

            string requestXml2 = QBQueryBuilder.BuildItemSalesTaxGroupQueryXml();
            string resultXml2 = Processor.ProcessRequest(requestXml2);
            // The status variables from the first query are reused and overwritten here, so any
            // error thrown below reports the group query's code and message.
            if (!ParseResultXML(resultXml2, out XElement resultElement2, out statusCode, out statusSeverity, out statusMessage))
            {
                if (statusSeverity != StatusSeverity.Info)
                {
                    LogDetails("load catalog", requestXml2, resultXml2);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage,
                        $"Error {statusCode}: {statusMessage}", statusCode, statusMessage);
                }
            }

            DataTable result = new DataTable("CATALOG");
            result.Columns.Add(new DataColumn("Id", typeof(string)));
            result.Columns.Add(new DataColumn("Name", typeof(string)));
            result.Columns.Add(new DataColumn("Tax Rate", typeof(string)));
            result.Columns.Add(new DataColumn("Type", typeof(string)));
            result.Columns.Add(new DataColumn("Description", typeof(string)));
            // Partitioned tables add a CompanyName column and prefix Id through
            // BuildCatalogKeyForPartition, so the same ListID from different company files stays
            // distinct. Row values must be added in the same order as the columns.
            if (partitionName != null)
            {
                result.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }

            // Each row's Type comes from the query that produced it, not from anything in the
            // element, so all item rows come before all group rows.
            var itemSalesTaxType = "Sales Tax Item";
            // Descendants finds the Ret elements at any depth below the response element, not only
            // among its direct children.
            foreach (var e in resultElement.Descendants("ItemSalesTaxRet"))
            {
                var id = e.Element("ListID")?.Value;
                // A missing or unparseable IsActive counts as inactive, because ToBoolean defaults
                // to false. Such entries are dropped.
                var isActive = ToBoolean(e.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    var name = e.Element("Name")?.Value;
                    var taxRate = e.Element("TaxRate")?.Value;
                    var itemDesc = e.Element("ItemDesc")?.Value;
                    if (partitionName == null)
                    {
                        result.Rows.Add(id, name, taxRate, itemSalesTaxType, itemDesc);
                    }
                    else
                    {
                        // Partitioned rows put partitionName last, which matches the CompanyName
                        // column added after Description.
                        result.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, taxRate, itemSalesTaxType, itemDesc, partitionName);
                    }
                }
            }

            var itemSalesTaxGroupType = "Sales Tax Group";
            // resultElement2 holds only the group query's response, so items and groups never mix
            // between the two loops.
            foreach (var e in resultElement2.Descendants("ItemSalesTaxGroupRet"))
            {
                var id = e.Element("ListID")?.Value;
                var isActive = ToBoolean(e.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    var name = e.Element("Name")?.Value;
                    var itemDesc = e.Element("ItemDesc")?.Value;
                    if (partitionName == null)
                    {
                        // Groups have no single rate, so Tax Rate is an empty string rather than
                        // null.
                        result.Rows.Add(id, name, "", itemSalesTaxGroupType, itemDesc);
                    }
                    else
                    {
                        result.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, "", itemSalesTaxGroupType, itemDesc, partitionName);
                    }
                }
            }

            return ServerDataTable.FromDataTable(result);
        }

        /// <summary>
        /// Vendor catalog. Unlike the other catalogs, rows are not filtered on ListID or IsActive,
        /// so inactive vendors and vendors without an ID are included.
        /// </summary>
        private DataTable ParseVendor(XElement doc, string partitionName)
        {
            // The table name "CATALOG" is the same for every catalog parser in this class.
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Vendor", typeof(string)));
            // The partition column is added third, after Id and Vendor. The partitioned Rows.Add
            // below must therefore put partitionName in third position.
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            dataTable.Columns.Add(new DataColumn("Addr1", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr2", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr3", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr4", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr5", typeof(string)));
            dataTable.Columns.Add(new DataColumn("City", typeof(string)));
            dataTable.Columns.Add(new DataColumn("State", typeof(string)));
            dataTable.Columns.Add(new DataColumn("PostalCode", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Payment Terms", typeof(string)));
            // Every VendorRet yields a row. Name is not given a default, so a vendor without a
            // Name gets a null Vendor cell.
            foreach (XElement current in doc.Descendants("VendorRet"))
            {
                string id = current.Element("ListID")?.Value;
                string name = current.Element("Name")?.Value;
                XElement vendorAddress = current.Element("VendorAddress");
                string addr1 = vendorAddress?.Element("Addr1")?.Value ?? string.Empty;
                string addr2 = vendorAddress?.Element("Addr2")?.Value ?? string.Empty;
                string addr3 = vendorAddress?.Element("Addr3")?.Value ?? string.Empty;
                string addr4 = vendorAddress?.Element("Addr4")?.Value ?? string.Empty;
                string addr5 = vendorAddress?.Element("Addr5")?.Value ?? string.Empty;
                string city = vendorAddress?.Element("City")?.Value ?? string.Empty;
                string state = vendorAddress?.Element("State")?.Value ?? string.Empty;
                // Any missing address part becomes an empty string, so the address columns are
                // never null.
                string postalCode = ((vendorAddress != null) ? vendorAddress.Element("PostalCode")?.Value : null) ?? string.Empty;
                // Payment terms come from the referenced terms' FullName. A vendor with no
                // TermsRef gets an empty string.
                string terms = current.Element("TermsRef")?.Element("FullName")?.Value ?? string.Empty;
                if (partitionName == null)
                {
                    dataTable.Rows.Add(id, name, addr1, addr2, addr3, addr4, addr5, city, state, postalCode, terms);
                }
                else
                {
                    dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, partitionName, addr1, addr2, addr3, addr4, addr5, city, state, postalCode, terms);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Column layouts differ between modes. Unpartitioned rows have no separate Id, and the
        /// account number is used as GL Code.
        /// </summary>
        private DataTable ParseAccount(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            if (partitionName == null)
            {
                dataTable.Columns.Add(new DataColumn("GL Code", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Description", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Type", typeof(string)));
            }
            else
            {
                dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
                dataTable.Columns.Add(new DataColumn("GL Code", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Description", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Type", typeof(string)));
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            // IsActive is not read here, so active and inactive accounts are both listed.
            foreach (XElement current in doc.Descendants("AccountRet"))
            {
                string id = current.Element("ListID")?.Value;
                string fullName = current.Element("FullName")?.Value;
                string description = current.Element("Desc")?.Value;
                string accountType = current.Element("AccountType")?.Value;
                // AccountNumber can be absent from the response. Null and empty are treated alike
                // by the IsNullOrEmpty check below.
                string accountNumber = current.Element("AccountNumber")?.Value;
                if (partitionName == null)
                {
                    // The account number serves as the key when present; the ListID is used
                    // otherwise. For example, account number "4000" gives key "4000", and an empty
                    // number gives the ListID.
                    dataTable.Rows.Add(string.IsNullOrEmpty(accountNumber) ? id : accountNumber, fullName, description, accountType);
                }
                else
                {
                    // Partitioned rows always key by ListID and keep the account number in its own
                    // GL Code column, even when it is empty.
                    dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), fullName, accountNumber, description, accountType, partitionName);
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Builds the customer table from CustomerRet elements that have a ListID, with the bill-to
        /// address split into lines and the terms name. IsActive is not read, so inactive customers
        /// are listed too.
        /// </summary>
        private DataTable ParseCustomer(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Full name", typeof(string)));
            // The partition column comes after "Full name", so the partitioned row puts
            // partitionName in fourth position.
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            dataTable.Columns.Add(new DataColumn("Addr1", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr2", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr3", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr4", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr5", typeof(string)));
            dataTable.Columns.Add(new DataColumn("City", typeof(string)));
            dataTable.Columns.Add(new DataColumn("State", typeof(string)));
            dataTable.Columns.Add(new DataColumn("PostalCode", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Payment Terms", typeof(string)));
            foreach (XElement current in doc.Descendants("CustomerRet"))
            {
                string id = current.Element("ListID")?.Value;
                // Entries without a ListID are skipped. Unlike vendors, customers need an ID to
                // appear in the table.
                if (id != null)
                {
                    // Name and Full name default to empty strings, like every other field in this
                    // loop, so only a customer with a ListID produces a row and no cell in that
                    // row is null.
                    string name = current.Element("Name")?.Value ?? string.Empty;
                    string fullName = current.Element("FullName")?.Value ?? string.Empty;
                    XElement billAddress = current.Element("BillAddress");
                    string addr1 = billAddress?.Element("Addr1")?.Value ?? string.Empty;
                    string addr2 = billAddress?.Element("Addr2")?.Value ?? string.Empty;
                    string addr3 = billAddress?.Element("Addr3")?.Value ?? string.Empty;
                    string addr4 = billAddress?.Element("Addr4")?.Value ?? string.Empty;
                    string addr5 = billAddress?.Element("Addr5")?.Value ?? string.Empty;
                    string city = billAddress?.Element("City")?.Value ?? string.Empty;
                    string state = billAddress?.Element("State")?.Value ?? string.Empty;
                    string postalCode = ((billAddress != null) ? billAddress.Element("PostalCode")?.Value : null) ?? string.Empty;
                    string terms = current.Element("TermsRef")?.Element("FullName")?.Value ?? string.Empty;
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(id, name, fullName, addr1, addr2, addr3, addr4, addr5, city, state, postalCode, terms);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, fullName, partitionName, addr1, addr2, addr3, addr4, addr5, city, state, postalCode, terms);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Projects are read from CustomerRet elements, the same element name as customers. Unlike
        /// the customer catalog, they take their address from ShipAddress instead of BillAddress.
        /// </summary>
        private DataTable ParseProject(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Full name", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            dataTable.Columns.Add(new DataColumn("Addr1", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr2", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr3", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr4", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Addr5", typeof(string)));
            dataTable.Columns.Add(new DataColumn("City", typeof(string)));
            dataTable.Columns.Add(new DataColumn("State", typeof(string)));
            dataTable.Columns.Add(new DataColumn("PostalCode", typeof(string)));
            // Every CustomerRet with a ListID is taken as a project. Which records count as
            // projects is decided only by the query from BuildProjectQueryXml.
            foreach (XElement current in doc.Descendants("CustomerRet"))
            {
                string id = current.Element("ListID")?.Value;
                if (id != null)
                {
                    string name = current.Element("Name")?.Value ?? string.Empty;
                    string fullName = current.Element("FullName")?.Value ?? string.Empty;
                    XElement shipAddress = current.Element("ShipAddress");
                    string addr1 = shipAddress?.Element("Addr1")?.Value ?? string.Empty;
                    string addr2 = shipAddress?.Element("Addr2")?.Value ?? string.Empty;
                    string addr3 = shipAddress?.Element("Addr3")?.Value ?? string.Empty;
                    string addr4 = shipAddress?.Element("Addr4")?.Value ?? string.Empty;
                    string addr5 = shipAddress?.Element("Addr5")?.Value ?? string.Empty;
                    string city = shipAddress?.Element("City")?.Value ?? string.Empty;
                    string state = shipAddress?.Element("State")?.Value ?? string.Empty;
                    string postalCode = ((shipAddress != null) ? shipAddress.Element("PostalCode")?.Value : null) ?? string.Empty;
                    // Project rows have no Payment Terms column, unlike customer rows, so their
                    // unpartitioned rows have eleven values instead of twelve.
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(id, name, fullName, addr1, addr2, addr3, addr4, addr5, city, state, postalCode);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, fullName, partitionName, addr1, addr2, addr3, addr4, addr5, city, state, postalCode);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Standard and date-driven terms are merged into one list, standard terms first. Entries
        /// with an empty name are skipped. Unpartitioned tables hold only the name, with no Id.
        /// </summary>
        private DataTable ParseTerms(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            if (partitionName == null)
            {
                dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            }
            else
            {
                dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            // Terms are not filtered on IsActive. Only an empty or missing Name removes an entry.
            foreach (XElement current in doc.Descendants("StandardTermsRet"))
            {
                string id = current.Element("ListID")?.Value;
                string name = current.Element("Name")?.Value ?? string.Empty;
                if (!string.IsNullOrEmpty(name))
                {
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(name);
                    }
                    else
                    {
                        // In partitioned mode a term with an empty name is still skipped, even
                        // when it has a ListID.
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, partitionName);
                    }
                }
            }
            // A standard term and a date-driven term with the same name both appear. Duplicates
            // are not removed.
            foreach (XElement dateDrivenTerms in doc.Descendants("DateDrivenTermsRet"))
            {
                string id = dateDrivenTerms.Element("ListID")?.Value;
                string name = dateDrivenTerms.Element("Name")?.Value ?? string.Empty;
                if (!string.IsNullOrEmpty(name))
                {
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(name);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Unpartitioned tables hold only the message text. Messages with an empty name are
        /// skipped.
        /// </summary>
        private DataTable ParseCustomerMessage(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            if (partitionName == null)
            {
                dataTable.Columns.Add(new DataColumn("Message", typeof(string)));
            }
            else
            {
                dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Message", typeof(string)));
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            // IsActive is not read here, so inactive messages are listed as long as they have a
            // name.
            foreach (XElement current in doc.Descendants("CustomerMsgRet"))
            {
                string id = current.Element("ListID")?.Value;
                string message = current.Element("Name")?.Value ?? string.Empty;
                if (!string.IsNullOrEmpty(message))
                {
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(message);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), message, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Lists classes that have a ListID and are active, keyed by ListID and showing FullName.
        /// The FullName cell defaults to an empty string.
        /// </summary>
        private DataTable ParseClass(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Full name", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("ClassRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                // Both the ID and an IsActive value that parses to true are required.
                // bool.TryParse accepts "true" in any letter case and with surrounding spaces.
                if (id != null && isActive)
                {
                    string fullName = current.Element("FullName")?.Value ?? string.Empty;
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(id, fullName);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), fullName, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Lists sales tax codes that have a ListID and are active, turning IsTaxable into a
        /// readable label. Unpartitioned rows have no Id column, so Name is their only key.
        /// </summary>
        private DataTable ParseSalesTaxCode(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            if (partitionName == null)
            {
                dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Description", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Is Taxable", typeof(string)));
            }
            else
            {
                dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Description", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Is Taxable", typeof(string)));
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("SalesTaxCodeRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    string name = current.Element("Name")?.Value ?? string.Empty;
                    string description = current.Element("Desc")?.Value ?? string.Empty;
                    bool value;
                    // "true" becomes Taxable and "false" becomes Non-Taxable. A missing or
                    // unparseable value gives an empty string rather than a guess.
                    string taxable = bool.TryParse(current.Element("IsTaxable")?.Value ?? string.Empty, out value) ? (value ? "Taxable" : "Non-Taxable") : "";
                    if (partitionName == null)
                    {
                        // Unpartitioned rows carry no ListID. Two codes with the same name would
                        // give two rows that cannot be told apart.
                        dataTable.Rows.Add(name, description, taxable);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, description, taxable, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// A sales rep's full name comes from the referenced entity and may be null if that
        /// reference is absent.
        /// </summary>
        private DataTable ParseSalesRep(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            if (partitionName == null)
            {
                dataTable.Columns.Add(new DataColumn("Initial", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Full name", typeof(string)));
            }
            else
            {
                dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Initial", typeof(string)));
                dataTable.Columns.Add(new DataColumn("Full name", typeof(string)));
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("SalesRepRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    // Initial defaults to an empty string, but the full name is left null when
                    // SalesRepEntityRef or its FullName is missing.
                    string initial = current.Element("Initial")?.Value ?? string.Empty;
                    string fullName = current.Element("SalesRepEntityRef")?.Element("FullName")?.Value;
                    if (partitionName == null)
                    {
                        // Unpartitioned rows key by Initial, because they have no Id column.
                        dataTable.Rows.Add(initial, fullName);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), initial, fullName, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Builds one table of every supported item kind with its display type. IsActive is not
        /// read, so inactive items are included, unlike the sales tax and service catalogs.
        /// </summary>
        private DataTable ParseItems(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Description", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Type", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            // Walks every descendant, not just the top-level Ret elements. Any element with a
            // ListID child, such as a nested ItemRef, is a candidate. ParseItemNode accepts only
            // the known item Ret names, so the nested references are dropped.
            foreach (XElement e in doc.Descendants())
            {
                string id = e.Element("ListID")?.Value;
                if (id != null)
                {
                    string itemType;
                    string fullName;
                    string description;
                    // An element that ParseItemNode rejects is dropped silently. Supporting a new
                    // item kind needs a new case there.
                    if (ParseItemNode(e, out itemType, out fullName, out description))
                    {
                        if (partitionName == null)
                        {
                            dataTable.Rows.Add(id, fullName, description, itemType);
                        }
                        else
                        {
                            dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), fullName, description, itemType, partitionName);
                        }
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Maps an item Ret element to a display type, name and description. It returns false for
        /// any other element name. Fixed asset, subtotal, payment, sales tax and group items use
        /// Name; the remaining types use FullName.
        /// </summary>
        private bool ParseItemNode(XElement node, out string itemType, out string fullName, out string description)
        {
            // All three outputs start as null, so the false path returns with them still null and
            // the compiler's rule that out parameters must be assigned is met.
            description = fullName = itemType = null;

            // LocalName ignores any XML namespace on the element, so only the bare element name
            // decides the case.
            switch (node.Name.LocalName)
            {
                case "ItemServiceRet":
                    itemType = "Service";
                    fullName = node.Element("FullName")?.Value ?? string.Empty;
                    // Service, non-inventory and other-charge items take their description from
                    // GetItemSalesPurchaseDescription. Inventory, assembly and fixed-asset items
                    // use GetItemDescription. The remaining kinds read ItemDesc directly.
                    description = GetItemSalesPurchaseDescription(node);
                    return true;
                case "ItemNonInventoryRet":
                    itemType = "Non-Inventory Part";
                    fullName = node.Element("FullName")?.Value ?? string.Empty;
                    description = GetItemSalesPurchaseDescription(node);
                    return true;
                case "ItemOtherChargeRet":
                    itemType = "Other Charge";
                    fullName = node.Element("FullName")?.Value ?? string.Empty;
                    description = GetItemSalesPurchaseDescription(node);
                    return true;
                case "ItemInventoryRet":
                    itemType = "Inventory Part";
                    fullName = node.Element("FullName")?.Value ?? string.Empty;
                    description = GetItemDescription(node);
                    return true;
                case "ItemInventoryAssemblyRet":
                    itemType = "Inventory Assembly";
                    fullName = node.Element("FullName")?.Value ?? string.Empty;
                    description = GetItemDescription(node);
                    return true;
                case "ItemFixedAssetRet":
                    itemType = "Fixed Asset";
                    fullName = node.Element("Name")?.Value ?? string.Empty;
                    description = GetItemDescription(node);
                    return true;
                case "ItemSubtotalRet":
                    itemType = "Subtotal";
                    fullName = node.Element("Name")?.Value ?? string.Empty;
                    description = node.Element("ItemDesc")?.Value ?? string.Empty;
                    return true;
                case "ItemDiscountRet":
                    itemType = "Discount";
                    fullName = node.Element("FullName")?.Value ?? string.Empty;
                    description = node.Element("ItemDesc")?.Value ?? string.Empty;
                    return true;
                case "ItemPaymentRet":
                    itemType = "Payment";
                    fullName = node.Element("Name")?.Value ?? string.Empty;
                    description = node.Element("ItemDesc")?.Value ?? string.Empty;
                    return true;
                case "ItemSalesTaxRet":
                    itemType = "Sales Tax Item";
                    fullName = node.Element("Name")?.Value ?? string.Empty;
                    description = node.Element("ItemDesc")?.Value ?? string.Empty;
                    return true;
                case "ItemSalesTaxGroupRet":
                    itemType = "Sales Tax Group";
                    fullName = node.Element("Name")?.Value ?? string.Empty;
                    description = node.Element("ItemDesc")?.Value ?? string.Empty;
                    return true;
                case "ItemGroupRet":
                    itemType = "Group";
                    fullName = node.Element("Name")?.Value ?? string.Empty;
                    description = node.Element("ItemDesc")?.Value ?? string.Empty;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// When SalesAndPurchase is present it overrides SalesOrPurchase, and there the purchase
        /// description wins over the sales one. The result is never null.
        /// </summary>
        private string GetItemSalesPurchaseDescription(XElement node)
        {
            string description = null;
            XElement salesOrPurchase = node.Element("SalesOrPurchase");
            if (salesOrPurchase != null)
            {
                description = salesOrPurchase.Element("Desc")?.Value;
            }

            XElement salesAndPurchase = node.Element("SalesAndPurchase");
            if (salesAndPurchase != null)
            {
                // An empty or missing PurchaseDesc here also replaces a Desc found above unless
                // SalesDesc supplies one. For example, Desc "A" under SalesOrPurchase together
                // with an empty SalesAndPurchase block gives an empty string.
                description = salesAndPurchase.Element("PurchaseDesc")?.Value;
                if (string.IsNullOrEmpty(description))
                {
                    description = salesAndPurchase.Element("SalesDesc")?.Value;
                }
            }

            return description ?? string.Empty;
        }

        /// <summary>
        /// The purchase description is preferred; the sales description is used only when the
        /// purchase one is null or empty.
        /// </summary>
        private string GetItemDescription(XElement node)
        {
            // PurchaseDesc and SalesDesc are read directly under the item element, not inside a
            // SalesOrPurchase or SalesAndPurchase block.
            string description = node.Element("PurchaseDesc")?.Value;
            if (string.IsNullOrEmpty(description))
            {
                description = node.Element("SalesDesc")?.Value;
            }

            return description ?? string.Empty;
        }

        /// <summary>
        /// Lists employees that have a ListID and are active. Name is not given a default and may
        /// be null.
        /// </summary>
        private DataTable ParseEmployee(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("EmployeeRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    string name = current.Element("Name")?.Value;
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(id, name);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Lists wage payroll items that have a ListID and are active. Name is not given a default
        /// and may be null.
        /// </summary>
        private DataTable ParsePayrollItemWage(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("PayrollItemWageRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    string name = current.Element("Name")?.Value;
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(id, name);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Reads only service items, with both Name and FullName. Unlike ParseItems, it leaves out
        /// inactive services and gives no type column.
        /// </summary>
        private DataTable ParseItemService(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            dataTable.Columns.Add(new DataColumn("FullName", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("ItemServiceRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                if (id != null && isActive)
                {
                    string name = current.Element("Name")?.Value;
                    string fullName = current.Element("FullName")?.Value;
                    if (partitionName == null)
                    {
                        dataTable.Rows.Add(id, name, fullName);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), name, fullName, partitionName);
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Emits one row per unit-of-measure set for its base unit, with an empty BaseUnit column.
        /// It then emits one row per related unit, whose Id is the set ListID plus "/" plus the
        /// unit name and whose BaseUnit holds the base unit's name. For example, a set "U1" with
        /// base "Each" and related unit "Box" yields rows "U1" and "U1/Box" (BaseUnit "Each").
        /// </summary>
        private DataTable ParseUnitOfMeasure(XElement doc, string partitionName)
        {
            DataTable dataTable = new DataTable("CATALOG");
            dataTable.Columns.Add(new DataColumn("Id", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Name", typeof(string)));
            dataTable.Columns.Add(new DataColumn("Abbreviation", typeof(string)));
            dataTable.Columns.Add(new DataColumn("BaseUnit", typeof(string)));
            if (partitionName != null)
            {
                dataTable.Columns.Add(new DataColumn(PartitionColumnName, typeof(string)));
            }
            foreach (XElement current in doc.Descendants("UnitOfMeasureSetRet"))
            {
                string id = current.Element("ListID")?.Value;
                bool isActive = ToBoolean(current.Element("IsActive")?.Value);
                // An inactive set is skipped together with all of its related units.
                if (id != null && isActive)
                {
                    XElement baseUnit = current.Element("BaseUnit");
                    string baseUnitName = baseUnit?.Element("Name")?.Value;
                    string baseUnitAbbreviation = baseUnit?.Element("Abbreviation")?.Value;
                    if (partitionName == null)
                    {
                        // The base-unit row has an empty string, not null, in BaseUnit. That empty
                        // value is what marks it as the base row.
                        dataTable.Rows.Add(id, baseUnitName, baseUnitAbbreviation, string.Empty);
                    }
                    else
                    {
                        dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(id, partitionName), baseUnitName, baseUnitAbbreviation, string.Empty, partitionName);
                    }
                    foreach (XElement relatedUnit in current.Elements("RelatedUnit"))
                    {
                        string relatedUnitName = relatedUnit.Element("Name")?.Value;
                        // Related units without a name are skipped, because the name is part of
                        // their Id.
                        if (relatedUnitName != null)
                        {
                            string relatedUnitId = id + "/" + relatedUnitName;
                            if (partitionName == null)
                            {
                                dataTable.Rows.Add(relatedUnitId, relatedUnitName, relatedUnit.Element("Abbreviation")?.Value, baseUnitName);
                            }
                            else
                            {
                                // In partitioned mode the composite "set/unit" Id is built first
                                // and then passed to BuildCatalogKeyForPartition as a single key.
                                dataTable.Rows.Add(QBPartitionManager.BuildCatalogKeyForPartition(relatedUnitId, partitionName), relatedUnitName, relatedUnit.Element("Abbreviation")?.Value, baseUnitName, partitionName);
                            }
                        }
                    }
                }
            }
            return dataTable;
        }

        /// <summary>
        /// Looks up one purchase order by its number and returns it parsed, or sets
        /// PurchaseOrderNotFound. No retry condition is passed, so any QBProcessorException is
        /// reported on the first try.
        /// </summary>
        public ImportPurchaseOrderResult ImportPurchaseOrder(string poNumber, string fileName)
        {
            return ProcessWithResult<ImportPurchaseOrderResult>("ImportPurchaseOrder", (ImportPurchaseOrderResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string requestXml = QBQueryBuilder.BuildPurchaseOrderQueryByPONumberXml(poNumber);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    // Status 500 is treated as "no purchase order with that number". It is
                    // reported through PurchaseOrderNotFound instead of as an error.
                    if (statusCodeParsed == 500)
                    {
                        result.PurchaseOrderNotFound = true;
                        return;
                    }
                    LogDetails("import purchase order", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                // PurchaseOrderNotFound stays false when the order exists but is manually closed.
                // PurchaseOrder is then null even though the query succeeded.
                result.PurchaseOrder = ParsePurchaseOrder(resultElement);
            });
        }

        /// <summary>
        /// Returns null when the response holds no purchase order, or when the order is manually
        /// closed. Callers must handle null even after a successful query. Only the first
        /// PurchaseOrderRet is used.
        /// </summary>
        private QBPurchaseOrder ParsePurchaseOrder(XElement resultElement)
        {
            var purchaseOrderRetElement = resultElement.Descendants("PurchaseOrderRet").FirstOrDefault();
            if (purchaseOrderRetElement == null)
            {
                return null;
            }

            // Only an explicit true closes the order. A missing or unparseable flag gives null,
            // and the order is kept.
            bool? isManuallyClosed = ParseNullableBoolean(purchaseOrderRetElement.Element("IsManuallyClosed")?.Value);
            if (isManuallyClosed == true)
            {
                return null;
            }

            // Each field is null when its element is missing or does not parse. Nothing is given a
            // default here.
            var order = new QBPurchaseOrder()
            {
                TimeCreated = ParseNullableDateTime(purchaseOrderRetElement.Element("TimeCreated")?.Value),
                TimeModified = ParseNullableDateTime(purchaseOrderRetElement.Element("TimeModified")?.Value),
                VendorID = purchaseOrderRetElement.Element("VendorRef")?.Element("ListID")?.Value,
                VendorName = purchaseOrderRetElement.Element("VendorRef")?.Element("FullName")?.Value,
                DueDate = ParseNullableDateTime(purchaseOrderRetElement.Element("DueDate")?.Value),
                ExpectedDate = ParseNullableDateTime(purchaseOrderRetElement.Element("ExpectedDate")?.Value),
                TotalAmount = ParseNullableDecimal(purchaseOrderRetElement.Element("TotalAmount")?.Value),
                Memo = purchaseOrderRetElement.Element("Memo")?.Value,
                Transaction = purchaseOrderRetElement.Element("TxnID")?.Value,
                VendorMessage = purchaseOrderRetElement.Element("VendorMsg")?.Value,

                ShipToCity = purchaseOrderRetElement.Element("ShipAddress")?.Element("City")?.Value,
                ShipToState = purchaseOrderRetElement.Element("ShipAddress")?.Element("State")?.Value,
                ShipToPostalCode = purchaseOrderRetElement.Element("ShipAddress")?.Element("PostalCode")?.Value,
                ShipToCountry = purchaseOrderRetElement.Element("ShipAddress")?.Element("Country")?.Value,
                ShipToNote = purchaseOrderRetElement.Element("ShipAddress")?.Element("Note")?.Value,
                DropShipToName = purchaseOrderRetElement.Element("ShipToEntityRef")?.Element("FullName")?.Value,

                TermsID = purchaseOrderRetElement.Element("TermsRef")?.Element("ListID")?.Value,
                TermsName = purchaseOrderRetElement.Element("TermsRef")?.Element("FullName")?.Value

            };

            // Only address lines that are present are joined, one per line. When there are none,
            // ShipToAddress is null rather than empty.
            var addressLines = new[] {
                purchaseOrderRetElement.Element("ShipAddress")?.Element("Addr1")?.Value,
                purchaseOrderRetElement.Element("ShipAddress")?.Element("Addr2")?.Value,
                purchaseOrderRetElement.Element("ShipAddress")?.Element("Addr3")?.Value,
                purchaseOrderRetElement.Element("ShipAddress")?.Element("Addr4")?.Value,
                purchaseOrderRetElement.Element("ShipAddress")?.Element("Addr5")?.Value
            }.Where(m => m != null).ToArray();
            order.ShipToAddress = addressLines.Length == 0 ? null : string.Join(Environment.NewLine, addressLines);

            // Descendants finds line elements at any depth below PurchaseOrderRet, not only its
            // direct children.
            foreach (var lineElement in purchaseOrderRetElement.Descendants("PurchaseOrderLineRet"))
            {
                var item = new QBPurchaseOrderItem()
                {
                    LineID = lineElement.Element("TxnLineID")?.Value,
                    ID = lineElement.Element("ItemRef")?.Element("ListID")?.Value,
                    Name = lineElement.Element("ItemRef")?.Element("FullName")?.Value,
                    Description = lineElement.Element("Desc")?.Value,
                    Rate = ParseNullableDecimal(lineElement.Element("Rate")?.Value),
                    Amount = ParseNullableDecimal(lineElement.Element("Amount")?.Value),
                    Quantity = ParseNullableDecimal(lineElement.Element("Quantity")?.Value),
                    ReceivedQuantity = ParseNullableDecimal(lineElement.Element("ReceivedQuantity")?.Value),
                    UnbilledQuantity = ParseNullableDecimal(lineElement.Element("UnbilledQuantity")?.Value),
                    CustomerID = lineElement.Element("CustomerRef")?.Element("ListID")?.Value,
                    CustomerName = lineElement.Element("CustomerRef")?.Element("FullName")?.Value,
                    ClassID = lineElement.Element("ClassRef")?.Element("ListID")?.Value,
                    ClassName = lineElement.Element("ClassRef")?.Element("FullName")?.Value,
                    UnitOfMeasure = lineElement.Element("UnitOfMeasure")?.Value,
                    ManufacturerPartNumber = lineElement.Element("ManufacturerPartNumber")?.Value,
                    ServiceDate = ParseNullableDateTime(lineElement.Element("ServiceDate")?.Value),
                    SalesTaxCodeName = lineElement.Element("SalesTaxCodeRef")?.Element("FullName")?.Value,
                    Other1 = lineElement.Element("Other1")?.Value,
                    Other2 = lineElement.Element("Other2")?.Value,
                    InventorySiteLocationName = lineElement.Element("InventorySiteLocationRef")?.Element("FullName")?.Value,
                    IsBilled = ParseNullableBoolean(lineElement.Element("IsBilled")?.Value),
                    OverrideUOMSetName = lineElement.Element("OverrideUOMSetRef")?.Element("FullName")?.Value,
                };

                bool? isLineManuallyClosed = ParseNullableBoolean(lineElement.Element("IsManuallyClosed")?.Value);
                // Lines that will never be billed are dropped: those manually closed, fully
                // received, or with zero quantity. For example, Quantity 5 with ReceivedQuantity 5
                // is dropped. Quantity 5 with no ReceivedQuantity is kept, because null does not
                // equal 5.
                if (isLineManuallyClosed == true
                    || (item.Quantity != null && item.Quantity == item.ReceivedQuantity)
                    || item.Quantity == 0)
                {
                    continue;
                }

                order.Items.Add(item);
            }

            // The total covers only the kept lines, so it can be less than TotalAmount. Lines
            // without an amount add nothing.
            order.LinesTotalAmount = order.Items.Where(m => m.Amount != null).Sum(m => m.Amount.Value);
            return order;
        }

        /// <summary>
        /// Returns every estimate that the query built from customerId and txnDate finds, or sets
        /// EstimateNotFound on status 500.
        /// </summary>
        public ImportEstimateResult ImportEstimate(string customerId, DateTime? txnDate, string fileName)
        {
            return ProcessWithResult<ImportEstimateResult>("ImportEstimate", (ImportEstimateResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string requestXml = QBQueryBuilder.BuildEstimateQueryXml(customerId, txnDate);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    // Status 500 means no estimate matched; it is reported through
                    // EstimateNotFound.
                    if (statusCodeParsed == 500)
                    {
                        result.EstimateNotFound = true;
                        return;
                    }
                    LogDetails("Import estimate", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                // A status of 0 with no EstimateRet elements gives an empty list, and
                // EstimateNotFound stays false.
                result.Estimates = ParseEstimates(resultElement);
            });
        }

        /// <summary>
        /// Collects every estimate in the response. Lines without an ItemRef ListID, such as
        /// descriptive lines, are skipped.
        /// </summary>
        private List<QBEstimate> ParseEstimates(XElement resultElement)
        {
            var estimates = new List<QBEstimate>();
            foreach (var estimateElement in resultElement.Descendants("EstimateRet"))
            {
                var estimate = new QBEstimate
                {
                    RefNumber = estimateElement.Element("RefNumber")?.Value,
                    TxnDate = ParseNullableDateTime(estimateElement.Element("TxnDate")?.Value),
                    Lines = new List<QBEstimateLine>()
                };

                // Descendants is scoped to this estimate's element, so lines never leak from one
                // estimate into another.
                foreach (var lineElement in estimateElement.Descendants("EstimateLineRet"))
                {
                    var itemId = lineElement.Element("ItemRef")?.Element("ListID")?.Value;
                    if (string.IsNullOrWhiteSpace(itemId))
                    {
                        continue;
                    }

                    var line = new QBEstimateLine
                    {
                        ItemId = itemId,
                        Quantity = ParseNullableDecimal(lineElement.Element("Quantity")?.Value),
                        UnitOfMeasure = lineElement.Element("UnitOfMeasure")?.Value
                    };

                    estimate.Lines.Add(line);
                }

                estimates.Add(estimate);
            }

            return estimates;
        }

        /// <summary>
        /// No retry condition is passed, so a failed add is reported at once with the status code
        /// and message taken from the response.
        /// </summary>
        public PurchaseOrderAddResult AddPurchaseOrder(QBPurchaseOrder purchaseOrder, string fileName)
        {
            return ProcessWithResult<PurchaseOrderAddResult>("AddPurchaseOrder", (PurchaseOrderAddResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string addRequestXml = QBQueryBuilder.BuildPurchaseOrderAddXml(purchaseOrder);
                string resultXml = Processor.ProcessRequest(addRequestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParsePurchaseOrderAddResult(resultElement, "PurchaseOrderRet", result);
            });
        }

        /// <summary>
        /// Reads TxnNumber and RefNumber from the first Ret element with the given name. When none
        /// is present, both stay unset and no error is raised.
        /// </summary>
        private void ParsePurchaseOrderAddResult(XElement element, string elementName, PurchaseOrderAddResult result)
        {
            var purchaseOrderRetElement = element.Descendants(elementName).FirstOrDefault();
            if (purchaseOrderRetElement != null)
            {
                result.TxnNumber = purchaseOrderRetElement.Descendants("TxnNumber").FirstOrDefault()?.Value;
                result.RefNumber = purchaseOrderRetElement.Descendants("RefNumber").FirstOrDefault()?.Value;
            }
        }

        /// <summary>
        /// Posts a vendor credit built from the same QBBillAdd input as a bill. The result is
        /// shaped like a bill result.
        /// </summary>
        public BillAddResult AddVendorCredit(QBBillAdd bill, string fileName)
        {
            return ProcessWithResult<BillAddResult>("AddVendorCredit", (BillAddResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string addRequestXml = QBQueryBuilder.BuildVendorCreditAddXml(bill);
                string resultXml = Processor.ProcessRequest(addRequestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add vendor credit", addRequestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                // VendorCreditRet is read into the same BillAddResult shape as a bill.
                ParseBillResult(resultElement, "VendorCreditRet", result);
            }, ex =>
            {
                // ProcessWithResult checks the try count before it calls this condition, so the
                // condition runs only after the first failure. The lookup query in
                // LogMissedCatalogEntries is sent while the failed session is still open, before
                // the connection is closed for the retry.
                if (IsNotFoundStatusCode(ex.StatusCode))
                {
                    LogMissedCatalogEntries(bill, ex);
                    // The condition returns true whatever LogMissedCatalogEntries found, so one of
                    // these two status codes always leads to a second try.
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Same flow as AddVendorCredit, with a bill add request and a BillRet response, and the
        /// same retry on the two not-found status codes.
        /// </summary>
        public BillAddResult AddBill(QBBillAdd bill, string fileName)
        {
            return ProcessWithResult<BillAddResult>("AddBill", (BillAddResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string addRequestXml = QBQueryBuilder.BuildBillAddXml(bill);
                string resultXml = Processor.ProcessRequest(addRequestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add bill", addRequestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParseBillResult(resultElement, "BillRet", result);
            }, ex =>
            {
                if (IsNotFoundStatusCode(ex.StatusCode))
                {
                    LogMissedCatalogEntries(bill, ex);
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Copies RefNumber, TxnID and TxnNumber from the first matching Ret element. Each one is
        /// searched among all descendants, so the first match anywhere below the element is used.
        /// </summary>
        private void ParseBillResult(XElement element, string elementName, BillAddResult result)
        {
            var billRetElement = element.Descendants(elementName).FirstOrDefault();
            if (billRetElement != null)
            {
                result.RefNumber = billRetElement.Descendants("RefNumber").FirstOrDefault()?.Value;
                result.TxnID = billRetElement.Descendants("TxnID").FirstOrDefault()?.Value;
                result.TxnNumber = billRetElement.Descendants("TxnNumber").FirstOrDefault()?.Value;
            }
        }

        /// <summary>
        /// Finds which catalog reference the error refers to by substring search in the status
        /// message. It logs a lookup for the first match only: vendor by ID, then vendor by name,
        /// then per line customer and class, each by ID before name. The return value reports
        /// whether anything matched.
        /// </summary>
        private bool LogMissedCatalogEntries(QBBillAdd bill, QBProcessorException ex)
        {
            // Contains is an ordinal, case-sensitive search. A value that differs from the message
            // text only in letter case is not matched.
            if (!string.IsNullOrEmpty(bill.VendorId))
            {
                if (ex.StatusMessage?.Contains(bill.VendorId) == true)
                {
                    LogVendorCatalogEntry(bill.VendorId);
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(bill.VendorName))
            {
                if (ex.StatusMessage?.Contains(bill.VendorName) == true)
                {
                    LogVendorCatalogEntryByName(bill.VendorName);
                    return true;
                }
            }
            // Any stops at the first line that matches, so at most one lookup query is sent per
            // call, whatever the number of lines.
            if (bill.Items?.Any(item =>
            {
                if (!string.IsNullOrEmpty(item.CustomerId))
                {
                    if (ex.StatusMessage?.Contains(item.CustomerId) == true)
                    {
                        LogCustomerCatalogEntry(item.CustomerId);
                        return true;
                    }
                }
                if (!string.IsNullOrEmpty(item.CustomerFullName))
                {
                    if (ex.StatusMessage?.Contains(item.CustomerFullName) == true)
                    {
                        LogCustomerCatalogEntryByName(item.CustomerFullName);
                        return true;
                    }
                }
                if (!string.IsNullOrEmpty(item.ClassId))
                {
                    if (ex.StatusMessage?.Contains(item.ClassId) == true)
                    {
                        LogClassCatalogEntry(item.ClassId);
                        return true;
                    }
                }
                if (!string.IsNullOrEmpty(item.ClassFullName))
                {
                    if (ex.StatusMessage?.Contains(item.ClassFullName) == true)
                    {
                        LogClassCatalogEntryByName(item.ClassFullName);
                        return true;
                    }
                }
                return false;
            }) == true)
            { return true; }

            return false;
        }

        /// <summary>
        /// Searches bills by the vendor and reference number that BuildCheckDuplicateInfo derives,
        /// then checks each hit with IsDuplicate against the bill total. The first match ends the
        /// search.
        /// </summary>
        public CheckDuplicateResult CheckBillDuplicateExists(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName)
        {
            return ProcessWithResult<CheckDuplicateResult>("CheckBillDuplicateExists",
                result =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;
                    var info = QBQueryBuilder.BuildCheckDuplicateInfo(bill);
                    var requestXml = QBQueryBuilder.BuildBillDuplicateSearchXml(info.VendorName, info.RefNumber, sinceModifiedDate);
                    var resultXml = Processor.ProcessRequest(requestXml);
                    // The parser is lazy. The XML is parsed, and any bad status is thrown, only
                    // inside the foreach below, which still runs within the action, so
                    // ProcessWithResult catches it.
                    var items = ParseBillSearchResult(resultXml);
                    foreach (var item in items)
                    {
                        // The bill total is compared as it stands. The vendor credit check
                        // compares its absolute value instead.
                        if (IsDuplicate(item, info.VendorName, info.RefNumber, info.TotalAmount))
                        {
                            result.DuplicateFound = true;
                            return;
                        }
                    }
                });
        }

        /// <summary>
        /// Same search and comparison as the bill check, but against vendor credit records.
        /// </summary>
        public CheckDuplicateResult CheckVendorCreditDuplicateExists(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName)
        {
            return ProcessWithResult<CheckDuplicateResult>("CheckVendorCreditDuplicateExists",
                result =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;
                    var info = QBQueryBuilder.BuildCheckDuplicateInfo(bill);
                    var requestXml = QBQueryBuilder.BuildVendorCreditDuplicateSearchXml(info.VendorName, info.RefNumber, sinceModifiedDate);
                    var resultXml = Processor.ProcessRequest(requestXml);
                    var items = ParseBillSearchResult(resultXml);
                    foreach (var item in items)
                    {
                        // The credit total is compared as an absolute value against the summed
                        // line amounts. For example, a total of -120.00 matches lines of 100.00
                        // and 20.00.
                        if (IsDuplicate(item, info.VendorName, info.RefNumber, Math.Abs(info.TotalAmount)))
                        {
                            result.DuplicateFound = true;
                            return;
                        }
                    }
                });
        }

        /// <summary>
        /// This is a lazy iterator. Nothing is parsed and no exception is thrown until the caller
        /// enumerates the result. Empty or null XML yields nothing. A non-zero status throws,
        /// unless ignoreNotFoundWarning allows status 500. A root other than QBXML throws.
        /// </summary>
        private static IEnumerable<BillSearchInfo> ParseBillSearchResult(string xmlResult, bool ignoreNotFoundWarning = false)
        {
            if (!string.IsNullOrEmpty(xmlResult))
            {
                // XElement.Parse throws on malformed XML. In a lazy iterator that also happens
                // only when the caller starts to enumerate.
                var responseElement = XElement.Parse(xmlResult, LoadOptions.None);
                if (responseElement?.Name?.LocalName == "QBXML")
                {
                    // The status attributes sit on the first child of the first child of the root.
                    // That element's children are the returned records.
                    var statusElements = responseElement.Elements()?.FirstOrDefault()?.Elements()?.FirstOrDefault();
                    // A QBXML root without such a grandchild yields nothing and raises no error.
                    if (statusElements != null)
                    {
                        // A missing or unparseable statusCode takes the else branch below, where
                        // statusCode is 0, because TryParse sets its output to 0 on failure.
                        if (int.TryParse(statusElements.Attribute("statusCode")?.Value, out var statusCode)
                            && (statusCode == 0 || (ignoreNotFoundWarning && statusCode == 500)))
                        {
                            // Each child of the status element is taken as one record, whatever
                            // its element name.
                            foreach (var item in statusElements.Elements())
                            {
                                var info = new BillSearchInfo();
                                info.TxnID = item.Element("TxnID")?.Value;

                                var vendorRef = item.Element("VendorRef");
                                if (vendorRef != null)
                                {
                                    info.VendorID = vendorRef.Element("ListID")?.Value;
                                    info.VendorName = vendorRef.Element("FullName")?.Value;
                                }

                                // The date is parsed with the invariant culture. When it does not
                                // parse, TxnDate stays null.
                                if (DateTime.TryParse(item.Element("TxnDate")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
                                {
                                    info.TxnDate = value;
                                }

                                info.RefNumber = item.Element("RefNumber")?.Value;
                                // IsPaid stays null when the element is missing or is not a valid
                                // boolean.
                                if (bool.TryParse(item.Element("IsPaid")?.Value, out var isPaid))
                                {
                                    info.IsPaid = isPaid;
                                }
                                // Amounts are parsed with the invariant culture, allowing only a
                                // sign and a decimal point. "1,234.50" therefore fails, and the
                                // value stays null.
                                if (decimal.TryParse(item.Element("AmountDue")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal amountDue))
                                {
                                    info.AmountDue = amountDue;
                                }

                                // Only direct ExpenseLineRet children are read. Lines nested
                                // deeper are not counted in the totals.
                                foreach (var expenseItem in item.Elements("ExpenseLineRet"))
                                {
                                    var expenseItemInfo = new BillSearchItemInfo();
                                    expenseItemInfo.Name = expenseItem.Element("AccountRef")?.Element("FullName")?.Value;
                                    if (decimal.TryParse(expenseItem.Element("Amount")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal amount))
                                    {
                                        expenseItemInfo.Amount = amount;
                                    }

                                    info.Expenses.Add(expenseItemInfo);
                                }

                                foreach (var itemLine in item.Elements("ItemLineRet"))
                                {
                                    var itemLineInfo = new BillSearchItemInfo();
                                    itemLineInfo.Name = itemLine.Element("ItemRef")?.Element("FullName")?.Value;
                                    if (decimal.TryParse(itemLine.Element("Amount")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal amount))
                                    {
                                        itemLineInfo.Amount = amount;
                                    }

                                    info.Items.Add(itemLineInfo);
                                }

                                foreach (var linkedTxn in item.Elements("LinkedTxn"))
                                {
                                    var linkTypeValue = linkedTxn.Element("LinkType")?.Value;
                                    // Only linked transactions of link type AMTTYPE are recorded
                                    // as payments. Others are ignored.
                                    if (linkTypeValue == "AMTTYPE")
                                    {
                                        var paymentInfo = new BillLinkedPaymentInfo();
                                        paymentInfo.PaymentType = linkedTxn.Element("TxnType")?.Value;
                                        if (DateTime.TryParse(linkedTxn.Element("TxnDate")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime paymentDate))
                                        {
                                            paymentInfo.PaymentDate = paymentDate;
                                            // Each parsed payment date is written to the event log
                                            // as information, together with the source text, the
                                            // parsed value, its Kind and its Ticks.
                                            EventLogger.WriteInformation(string.Format("Parsed TxnDate from check: source '{0}', result '{1}', kind: '{2}', raw: '{3}'.",
                                                linkedTxn.Element("TxnDate")?.Value, paymentDate, paymentDate.Kind, paymentDate.Ticks));
                                        }
                                        paymentInfo.RefNumber = linkedTxn.Element("RefNumber")?.Value;
                                        if (decimal.TryParse(linkedTxn.Element("Amount")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal amount))
                                        {
                                            paymentInfo.Amount = amount;
                                        }

                                        info.LinkedPayments.Add(paymentInfo);
                                    }
                                }

                                // Records are yielded one at a time. A caller that stops early, as
                                // the duplicate checks do, never parses the rest.
                                yield return info;
                            }
                        }
                        else
                        {
                            throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusElements.Attribute("statusCode")?.Value}: {statusElements.Attribute("statusMessage")?.Value}",
                                statusCode, statusElements.Attribute("statusMessage")?.Value);
                        }
                    }
                }
                else
                {
                    throw new Exception("failed xml root element");
                }
            }
        }

        /// <summary>
        /// A null vendorName, refNumber or amount means "do not compare". With all three null,
        /// every found bill counts as a duplicate. Names and reference numbers compare
        /// case-insensitively. The amount must equal the sum of expense and item line amounts
        /// exactly, with lines that lack an amount adding nothing.
        /// </summary>
        private static bool IsDuplicate(BillSearchInfo info, string vendorName, string refNumber, decimal? amount)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (vendorName != null && !string.Equals(info.VendorName, vendorName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (refNumber != null && !string.Equals(info.RefNumber, refNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (amount != null)
            {
                // Expense and item lines are summed together. For example, expense lines of 100.00
                // and 20.00 plus one item line with no amount give 120.00.
                decimal itemsTotalAmount = info.Expenses.Where(m => m.Amount != null).Sum(m => m.Amount.Value) + info.Items.Where(m => m.Amount != null).Sum(m => m.Amount.Value);
                if (amount.Value != itemsTotalAmount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Works in two phases. Bills with a TxnID are first looked up in one batch by ID. Then
        /// every request without a TxnID, or whose TxnID was not found, is searched one by one by
        /// vendor, reference number, date and amount. Each request yields at most one status entry.
        /// </summary>
        public CheckBillPaidStatusResult CheckBillPaidStatus(QBBillPaidStatusRequest[] billPaidStatusRequests, string fileName)
        {
            // Declared outside the action so that it survives into the retry. The first try that
            // finds none of the TxnIDs throws to force a retry, and the second try goes on with
            // whatever it finds.
            bool notFoundRetryDone = false;
            return ProcessWithResult<CheckBillPaidStatusResult>("CheckBillPaidStatus",
                result =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;

                    List<CheckBillPaidStatus> data = new List<CheckBillPaidStatus>();
                    // Case-insensitive, so later membership checks through IsBillByTxnIDNotFound
                    // ignore letter case.
                    HashSet<string> notFoundTxnIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Requests whose bill has a non-blank TxnID go to the batch lookup. A null
                    // Bill counts as having no TxnID.
                    QBBillPaidStatusRequest[] billByTxnIDRequests = billPaidStatusRequests.Where(m => IsBillTxnIDProvided(m)).ToArray();
                    if (billByTxnIDRequests.Any())
                    {
                        // Duplicate TxnIDs are removed before the batch query, but every request
                        // that shares a TxnID still gets its own status entry below.
                        string requestXmlByTxnIDs = QBQueryBuilder.BuildBillPaidLookupXml(billByTxnIDRequests.Select(m => m.Bill.TxnID).Distinct().ToArray());
                        string resultXmlByTxnIDs = Processor.ProcessRequest(requestXmlByTxnIDs);
                        // ignoreNotFoundWarning accepts status 500, so a batch where nothing
                        // matched yields an empty dictionary instead of an exception.
                        var byTxnIDRequestsInfo = ParseBillSearchResult(resultXmlByTxnIDs, true).ToDictionary(m => m.TxnID, m => m);
                        if (byTxnIDRequestsInfo.Count == 0 && !notFoundRetryDone)
                        {
                            notFoundRetryDone = true;
                            // Status code -1 with Unknown is exactly what the retry condition at
                            // the end of this method accepts. A batch in which no bill is found is
                            // therefore retried once on a fresh connection.
                            throw new QBProcessorException(QBProcessorError.Unknown, $"Requested Bill(s) not found in QB", -1, null);
                        }
                        // On the retry an empty batch result no longer throws. Every TxnID request
                        // then lands in notFoundTxnIDs and is searched one by one in the second
                        // phase.
                        foreach (var request in billByTxnIDRequests)
                        {
                            CheckBillPaidStatus itemInfo = new CheckBillPaidStatus()
                            {
                                RequestId = request.RequestId,
                            };
                            // The dictionary uses the default string comparer, so this lookup is
                            // case-sensitive on TxnID.
                            if (byTxnIDRequestsInfo.TryGetValue(request.Bill.TxnID, out BillSearchInfo itemByTxnIDInfo))
                            {
                                FillPaymentInfo(itemInfo, itemByTxnIDInfo);
                                data.Add(itemInfo);
                            }
                            else
                            {
                                notFoundTxnIDs.Add(request.Bill.TxnID);
                            }
                        }
                    }
                    // This covers requests without a TxnID and those whose TxnID the batch lookup
                    // did not return.
                    foreach (var request in billPaidStatusRequests.Where(m => IsBillByTxnIDNotFound(m, notFoundTxnIDs) || !IsBillTxnIDProvided(m)))
                    {
                        bool itemFound = false;
                        List<string> itemLogDetails = new List<string>();

                        // The second argument tells the info builder that this request's TxnID was
                        // not found, so the search can proceed without it.
                        var info = QBQueryBuilder.BuildCheckBillPaidInfo(request.Bill, IsBillByTxnIDNotFound(request, notFoundTxnIDs));
                        itemLogDetails.Add($"QB: search bill paid status for vendor '{info.VendorId}/{info.VendorName}', refNumber '{info.RefNumber}', txnDate {info.TxnDate}, amount {info.TotalAmount}, txnId {info.TxnID}");

                        // IsBillMatch below decides by info.TxnID alone when it is non-empty.
                        // Otherwise it uses vendor, reference number, date and amount.
                        string requestXml = QBQueryBuilder.BuildBillPaidSearchXml(info.TxnID, info.VendorId, info.VendorName, info.RefNumber, info.TxnDate);
                        itemLogDetails.Add(requestXml);

                        string resultXml = Processor.ProcessRequest(requestXml);
                        // Parsed without ignoreNotFoundWarning, so a status 500 here throws on
                        // enumeration. It fails the whole call with ExceptionWithMessage, which
                        // the retry condition does not accept.
                        var items = ParseBillSearchResult(resultXml);
                        var itemInfo = new CheckBillPaidStatus()
                        {
                            RequestId = request.RequestId,
                        };

                        foreach (var item in items)
                        {
                            if (IsBillMatch(item, info.TxnID, info.VendorId, info.VendorName, info.RefNumber, info.TxnDate, info.TotalAmount))
                            {
                                itemLogDetails.Add("QB: matched bill item: " + ConnectorWorker.SerializeObject(item));

                                // On a second or later match the payment details are cleared,
                                // because they cannot be attributed to one bill, and the matches
                                // are only counted. For example, three matching bills give
                                // MultipleBillsCount 3 with IsPaid, AmountDue and Payments all
                                // null.
                                if (itemFound)
                                {
                                    itemInfo.IsMultipleBillsFound = true;
                                    itemInfo.MultipleBillsCount = (itemInfo.MultipleBillsCount ?? 1) + 1;
                                    itemInfo.IsPaid = null;
                                    itemInfo.AmountDue = null;
                                    itemInfo.Payments = null;
                                }
                                else
                                {
                                    itemFound = true;
                                    FillPaymentInfo(itemInfo, item);
                                }
                            }
                        }

                        // The list always holds at least the search line and the request XML at
                        // this point, so every entry carries log details, whether or not a bill
                        // matched.
                        itemInfo.LogDetails = itemLogDetails.Any() ? itemLogDetails.ToArray() : null;

                        // An entry is added even when nothing matched. FillPaymentInfo is then
                        // never called for it, so its payment fields keep their initial values.
                        data.Add(itemInfo);
                    }

                    result.BillPaidStatuses = data.ToArray();
                },
                (ex) => ex.Error == QBProcessorError.Unknown && ex.StatusCode == -1);
        }

        /// <summary>
        /// A missing IsPaid is reported as false. Payments are appended, so the list is created
        /// only once per status entry.
        /// </summary>
        private static void FillPaymentInfo(CheckBillPaidStatus billPaidStatus, BillSearchInfo item)
        {
            billPaidStatus.IsPaid = item.IsPaid == true;
            billPaidStatus.AmountDue = item.AmountDue;
            if (billPaidStatus.Payments == null)
            {
                billPaidStatus.Payments = new List<BillLinkedPaymentInfo>();
            }
            billPaidStatus.Payments.AddRange(item.LinkedPayments);
        }

        /// <summary>
        /// A null Bill and a blank or whitespace-only TxnID both count as not provided.
        /// </summary>
        private static bool IsBillTxnIDProvided(QBBillPaidStatusRequest request)
        {
            return !string.IsNullOrWhiteSpace(request.Bill?.TxnID);
        }

        /// <summary>
        /// True only for a request that went into the batch phase and whose TxnID, compared
        /// ignoring case, was not returned.
        /// </summary>
        private static bool IsBillByTxnIDNotFound(QBBillPaidStatusRequest request, HashSet<string> notFoundTxnIDs)
        {
            return IsBillTxnIDProvided(request) && notFoundTxnIDs.Contains(request.Bill.TxnID);
        }

        /// <summary>
        /// When a TxnID is given it alone decides the match. Otherwise the vendor ID is compared if
        /// present, and the vendor name only when there is no ID. Reference number, date (calendar
        /// day only) and summed line amount are compared when supplied. A requested date never
        /// matches a bill with no TxnDate.
        /// </summary>
        private static bool IsBillMatch(BillSearchInfo info, string txnId, string vendorId, string vendorName, string refNumber, DateTime? txnDate, decimal? amount)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            if (!string.IsNullOrEmpty(txnId))
            {
                // TxnIDs compare ignoring case. In this case vendor, reference number, date and
                // amount are not checked at all.
                return string.Equals(info.TxnID, txnId, StringComparison.InvariantCultureIgnoreCase);
            }
            if (!string.IsNullOrEmpty(vendorId))
            {
                if (!string.Equals(info.VendorID, vendorId, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }
            else if (vendorName != null && !string.Equals(info.VendorName, vendorName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (refNumber != null && !string.Equals(info.RefNumber, refNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            // Only the calendar day counts. For example, a requested time of 3 PM matches a bill
            // dated midnight of the same day, while a bill with no parseable date never matches.
            if (txnDate != null && txnDate.Value.Date != info.TxnDate?.Date)
            {
                return false;
            }
            if (amount != null)
            {
                decimal itemsTotalAmount = info.Expenses.Where(m => m.Amount != null).Sum(m => m.Amount.Value) + info.Items.Where(m => m.Amount != null).Sum(m => m.Amount.Value);
                if (amount.Value != itemsTotalAmount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks each bill line against the purchase order line it refers to, using the bill's
        /// validation info. Query failures come back as errors. Mismatches come back only in
        /// ValidateErrorMessage.
        /// </summary>
        public ValidateBillResult ValidateBill2WayMatching(QBBillAdd bill, string fileName, ValidateBillOptions options)
        {
            return ProcessWithResult<ValidateBillResult>("ValidateBill2WayMatching",
                result =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;
                    var info = QBQueryBuilder.BuildBillValidateInfo(bill);
                    // No validation info means there is nothing to check, and the result is left
                    // without an error.
                    if (info != null)
                    {
                        // The purchase order is fetched by the TxnID carried in the validation
                        // info.
                        string requestXml = QBQueryBuilder.BuildPurchaseOrderQueryByTxnIdXml(info.TxnID);
                        string resultXml = Processor.ProcessRequest(requestXml);
                        if (!ParseResultXML(resultXml, out XElement resultElement, out int? statusCode, out StatusSeverity statusSeverity, out string statusMessage))
                        {
                            // Status 500 means the referenced purchase order does not exist. It is
                            // reported through ValidateErrorMessage rather than as an error.
                            if (statusCode == 500)
                            {
                                result.ValidateErrorMessage = "Purchase order not found";
                                return;
                            }

                            LogDetails("validate bill 2-way matching", requestXml, resultXml);
                            throw new QBProcessorException(QBProcessorError.ExceptionWithMessage,
                                $"Error {statusCode}: {statusMessage}");
                        }

                        ValidateBill2WayMatching(result, resultElement, info, options);
                    }
                });
        }

        /// <summary>
        /// Never throws. Every problem ends up in result.ValidateErrorMessage, and a failure on one
        /// line does not stop the remaining lines from being checked. Messages from all failing
        /// lines are joined with newlines.
        /// </summary>
        private void ValidateBill2WayMatching(ValidateBillResult result, XElement resultElement,
            QBBillValidateInfo billValidateInfo, ValidateBillOptions options)
        {
            try
            {
                // Only the first purchase order in the response is used.
                XElement purchaseOrderRetElement = resultElement.Descendants("PurchaseOrderRet").FirstOrDefault();
                if (purchaseOrderRetElement == null)
                {
                    // This exception is caught at the end of the method and becomes the validation
                    // message.
                    throw new Exception("Purchase order not found");
                }

                List<PurchaseOrderLine> purchaseOrderLines = new List<PurchaseOrderLine>();
                foreach (var lineElement in purchaseOrderRetElement.Descendants("PurchaseOrderLineRet"))
                {
                    var line = new PurchaseOrderLine();
                    line.TxnLineID = lineElement.Element("TxnLineID")?.Value;
                    line.Name = lineElement.Element("ItemRef")?.Element("FullName")?.Value;
                    // An unparseable quantity stays null, and AvailableQuantity treats null as 0.
                    if (decimal.TryParse(lineElement.Element("Quantity")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal lineQuantity))
                    {
                        line.Quantity = lineQuantity;
                    }
                    if (decimal.TryParse(lineElement.Element("ReceivedQuantity")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal lineReceivedQuantity))
                    {
                        line.ReceivedQuantity = lineReceivedQuantity;
                    }
                    // A missing or invalid closed flag leaves the line open, because
                    // IsManuallyClosed keeps its default of false.
                    if (bool.TryParse(lineElement.Element("IsManuallyClosed")?.Value, out bool isManuallyClosed))
                    {
                        line.IsManuallyClosed = isManuallyClosed;
                    }

                    purchaseOrderLines.Add(line);
                }

                List<Exception> errors = new List<Exception>();
                // A null Items list validates nothing and leaves the message unset.
                foreach (var item in billValidateInfo.Items ?? Enumerable.Empty<QBBillItemValidateInfo>())
                {
                    try
                    {
                        // Lines are matched by TxnLineID ignoring case. FirstOrDefault takes the
                        // first line with that ID.
                        var purchaseOrderLine = purchaseOrderLines.FirstOrDefault(m => string.Equals(m.TxnLineID, item.TxnLineID, StringComparison.InvariantCultureIgnoreCase));
                        if (purchaseOrderLine == null)
                        {
                            throw new Exception($"Purchase order item not found (LineID '{item.TxnLineID}').");
                        }
                        if (purchaseOrderLine.IsManuallyClosed)
                        {
                            throw new Exception($"Purchase order item '{purchaseOrderLine.Name}' is closed (LineID '{item.TxnLineID}').");
                        }
                        // When SkipCheckAvailableQuantity is set, only a line's existence and its
                        // closed flag are checked.
                        if (options?.SkipCheckAvailableQuantity != true)
                        {
                            // For example, a required quantity of 4 against Quantity 10 and
                            // ReceivedQuantity 7 fails, because 4 is more than the 3 available.
                            if (item.RequiredQuantity > purchaseOrderLine.AvailableQuantity)
                            {
                                throw new Exception($"No available quantity for purchase order item '{purchaseOrderLine.Name}' (LineID '{item.TxnLineID}', available quantity {QBQueryBuilder.ToQBQuanType(purchaseOrderLine.AvailableQuantity)}).");
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        errors.Add(err);
                    }
                }
                if (errors.Any())
                {
                    // Messages keep the order of the bill's lines and are joined into one
                    // exception, which the outer catch turns into the validation message.
                    throw new Exception(string.Join(Environment.NewLine, errors.Select(m => m.Message)));
                }
            }
            catch (Exception err)
            {
                // Anything thrown in this method ends up here as the message, including unexpected
                // parsing errors.
                result.ValidateErrorMessage = err.Message;
            }
        }

        /// <summary>
        /// Parsed view of one purchase order line, used only by the 2-way matching check.
        /// </summary>
        private class PurchaseOrderLine
        {
            public string TxnLineID { get; set; }
            public string Name { get; set; }
            public decimal? Quantity { get; set; }
            public decimal? ReceivedQuantity { get; set; }
            public bool IsManuallyClosed { get; set; }
            public decimal AvailableQuantity
            {
                get
                {
                    // Clamped at zero, so over-received lines never report negative availability.
                    // For example, Quantity 10 with ReceivedQuantity 12 gives 0, and a null
                    // quantity counts as 0.
                    return Math.Max((Quantity ?? 0) - (ReceivedQuantity ?? 0), 0);
                }
            }
        }

        /// <summary>
        /// Posts a credit memo built from a QBInvoiceAdd. It is retried once on the same not-found
        /// status codes as the bill operations, after logging the customer lookup.
        /// </summary>
        public InvoiceAddResult AddCreditMemo(QBInvoiceAdd invoice, string fileName)
        {
            return ProcessWithResult<InvoiceAddResult>("AddCreditMemo", (InvoiceAddResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string addRequestXml = QBQueryBuilder.BuildCreditMemoAddXml(invoice);
                string resultXml = Processor.ProcessRequest(addRequestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add credit memo", addRequestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParseInvoiceResult(resultElement, "CreditMemoRet", result);
            }, ex =>
            {
                if (IsNotFoundStatusCode(ex.StatusCode))
                {
                    LogMissedCatalogEntries(invoice, ex);
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Posts an invoice. It follows the same flow and retry rule as AddCreditMemo, with an
        /// InvoiceRet response.
        /// </summary>
        public InvoiceAddResult AddInvoice(QBInvoiceAdd invoice, string fileName)
        {
            return ProcessWithResult<InvoiceAddResult>("AddInvoice", (InvoiceAddResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string addRequestXml = QBQueryBuilder.BuildInvoiceAddXml(invoice);
                string resultXml = Processor.ProcessRequest(addRequestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add invoice", addRequestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParseInvoiceResult(resultElement, "InvoiceRet", result);
            }, ex =>
            {
                if (IsNotFoundStatusCode(ex.StatusCode))
                {
                    LogMissedCatalogEntries(invoice, ex);
                    return true;
                }

                return false;
            });
        }

        /// <summary>
        /// Invoices and credit memos are matched against the customer only, by ID before name. Only
        /// the first match is logged.
        /// </summary>
        private bool LogMissedCatalogEntries(QBInvoiceAdd invoice, QBProcessorException ex)
        {
            if (!string.IsNullOrEmpty(invoice.CustomerId))
            {
                if (ex.StatusMessage?.Contains(invoice.CustomerId) == true)
                {
                    LogCustomerCatalogEntry(invoice.CustomerId);
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(invoice.CustomerName))
            {
                if (ex.StatusMessage?.Contains(invoice.CustomerName) == true)
                {
                    LogCustomerCatalogEntryByName(invoice.CustomerName);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the bill checks, the invoice and credit memo checks also compare the transaction
        /// date, by calendar day.
        /// </summary>
        public CheckDuplicateResult CheckCreditMemoDuplicateExists(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName)
        {
            return ProcessWithResult<CheckDuplicateResult>("CheckCreditMemoDuplicateExists",
                result =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;
                    var info = QBQueryBuilder.BuildCheckDuplicateInfo(invoice);
                    var requestXml = QBQueryBuilder.BuildCreditMemoDuplicateSearchXml(info.CustomerName, info.RefNumber, sinceModifiedDate);
                    var resultXml = Processor.ProcessRequest(requestXml);
                    // CreditMemoLineRet selects the credit memo line elements inside each returned
                    // record.
                    var items = ParseInvoiceSearchResult(resultXml, "CreditMemoLineRet");
                    foreach (var item in items)
                    {
                        // Credit memo totals are compared as absolute values against the summed
                        // line amounts, as for vendor credits.
                        if (IsDuplicate(item, info.CustomerName, info.RefNumber, info.TxnDate, Math.Abs(info.TotalAmount)))
                        {
                            result.DuplicateFound = true;
                            return;
                        }
                    }
                });
        }

        /// <summary>
        /// Searches invoices by customer name and reference number, then compares date and total
        /// with IsDuplicate. The first match ends the search.
        /// </summary>
        public CheckDuplicateResult CheckInvoiceDuplicateExists(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName)
        {
            return ProcessWithResult<CheckDuplicateResult>("CheckInvoiceDuplicateExists",
                result =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;
                    var info = QBQueryBuilder.BuildCheckDuplicateInfo(invoice);
                    var requestXml = QBQueryBuilder.BuildInvoiceDuplicateSearchXml(info.CustomerName, info.RefNumber, sinceModifiedDate);
                    var resultXml = Processor.ProcessRequest(requestXml);
                    var items = ParseInvoiceSearchResult(resultXml, "InvoiceLineRet");
                    foreach (var item in items)
                    {
                        if (IsDuplicate(item, info.CustomerName, info.RefNumber, info.TxnDate, info.TotalAmount))
                        {
                            result.DuplicateFound = true;
                            return;
                        }
                    }
                });
        }

        /// <summary>
        /// A lazy iterator, like ParseBillSearchResult, but it never tolerates status 500: any
        /// non-zero status throws on enumeration. lineElementName picks invoice or credit memo
        /// lines.
        /// </summary>
        private static IEnumerable<InvoiceSearchInfo> ParseInvoiceSearchResult(string xmlResult, string lineElementName)
        {
            if (!string.IsNullOrEmpty(xmlResult))
            {
                var responseElement = XElement.Parse(xmlResult, LoadOptions.None);
                if (responseElement?.Name?.LocalName == "QBXML")
                {
                    var statusElements = responseElement.Elements()?.FirstOrDefault()?.Elements()?.FirstOrDefault();
                    if (statusElements != null)
                    {
                        // A missing or unparseable statusCode takes the else branch and throws
                        // with code 0, because TryParse sets its output to 0 on failure.
                        if (int.TryParse(statusElements.Attribute("statusCode")?.Value, out var statusCode) && statusCode == 0)
                        {
                            foreach (var item in statusElements.Elements())
                            {
                                var info = new InvoiceSearchInfo();

                                var customerRef = item.Element("CustomerRef");
                                if (customerRef != null)
                                {
                                    info.CustomerID = customerRef.Element("ListID")?.Value;
                                    info.CustomerName = customerRef.Element("FullName")?.Value;
                                }

                                if (DateTime.TryParse(item.Element("TxnDate")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
                                {
                                    info.TxnDate = value;
                                }

                                info.RefNumber = item.Element("RefNumber")?.Value;

                                // Only direct children with lineElementName are read, so lines
                                // nested deeper do not count toward the total.
                                foreach (var invoiceItem in item.Elements(lineElementName))
                                {
                                    var invoiceItemInfo = new InvoiceSearchItemInfo();
                                    invoiceItemInfo.Name = invoiceItem.Element("ItemRef")?.Element("FullName")?.Value;
                                    if (decimal.TryParse(invoiceItem.Element("Amount")?.Value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal amount))
                                    {
                                        invoiceItemInfo.Amount = amount;
                                    }

                                    info.Items.Add(invoiceItemInfo);
                                }

                                // Records are yielded one at a time, so the duplicate check stops
                                // parsing at its first match.
                                yield return info;
                            }
                        }
                        else
                        {
                            throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusElements.Attribute("statusCode")?.Value}: {statusElements.Attribute("statusMessage")?.Value}",
                                statusCode, statusElements.Attribute("statusMessage")?.Value);
                        }
                    }
                }
                else
                {
                    throw new Exception("failed xml root element");
                }
            }
        }

        /// <summary>
        /// One invoice or credit memo found by a duplicate search. The Items list is created in the
        /// constructor and has no setter, so it is never null.
        /// </summary>
        private class InvoiceSearchInfo
        {
            public string CustomerID { get; set; }
            public string CustomerName { get; set; }
            public DateTime? TxnDate { get; set; }
            public string RefNumber { get; set; }
            public List<InvoiceSearchItemInfo> Items { get; }
            public InvoiceSearchInfo()
            {
                Items = new List<InvoiceSearchItemInfo>();
            }
        }

        /// <summary>
        /// One invoice or credit memo line. Amount stays null when its text did not parse.
        /// </summary>
        private class InvoiceSearchItemInfo
        {
            public string Name { get; set; }
            public decimal? Amount { get; set; }
        }

        /// <summary>
        /// Null arguments skip their comparison, and the date is compared by calendar day. The
        /// amount is compared with the nullable sum of line amounts, which skips lines without an
        /// amount and is 0 for no lines.
        /// </summary>
        private static bool IsDuplicate(InvoiceSearchInfo info, string customerName, string refNumber, DateTime? txnDate, decimal? amount)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (customerName != null && !string.Equals(info.CustomerName, customerName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (refNumber != null && !string.Equals(info.RefNumber, refNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            if (txnDate != null && txnDate.Value.Date != info.TxnDate?.Date)
            {
                return false;
            }
            if (amount != null)
            {
                // For example, lines of 50.00, no amount and 25.00 give 75.00.
                var itemsTotalAmount = info.Items.Sum(m => m.Amount);
                if (amount.Value != itemsTotalAmount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies RefNumber, dates and terms name from the first matching Ret element. When none is
        /// found, the result keeps its defaults.
        /// </summary>
        private void ParseInvoiceResult(XElement element, string elementName, InvoiceAddResult result)
        {
            var invoiceRetElement = element.Descendants(elementName).FirstOrDefault();
            if (invoiceRetElement != null)
            {
                result.RefNumber = invoiceRetElement.Descendants("RefNumber").FirstOrDefault()?.Value;
                // These dates are parsed with the current culture, unlike the search results,
                // which use the invariant culture.
                if (DateTime.TryParse(invoiceRetElement.Descendants("TxnDate").FirstOrDefault()?.Value, out var txnDate))
                {
                    result.TxnDate = txnDate;
                }
                if (DateTime.TryParse(invoiceRetElement.Descendants("DueDate").FirstOrDefault()?.Value, out var dueDate))
                {
                    result.DueDate = dueDate;
                }
                // TermsFullName is the first FullName below the first TermsRef found at any depth.
                result.TermsFullName = invoiceRetElement.Descendants("TermsRef").FirstOrDefault()?.Descendants("FullName").FirstOrDefault()?.Value;
            }
        }

        // return true if nothing to log
        private bool ParseResultXML(string resultXml, out XElement resultElement, out int? statusCode, out StatusSeverity statusSeverity, out string statusMessage)
        {
            // Every output gets a default first, so all exits leave them assigned. Severity starts
            // as Info.
            resultElement = null;
            statusCode = null;
            statusMessage = null;
            statusSeverity = StatusSeverity.Info;

            // A null resultXml skips parsing and reaches the root-element exception at the end.
            // Malformed XML makes XElement.Parse throw.
            var responseElement = resultXml != null ? XElement.Parse(resultXml, LoadOptions.None) : null;

            if (responseElement?.Name?.LocalName == "QBXML")
            {
                // The status attributes are read from the root's first grandchild, which is also
                // returned as resultElement. Only that first response's status is examined.
                var statusElement = responseElement.Elements()?.FirstOrDefault()?.Elements()?.FirstOrDefault();
                if (statusElement != null)
                {
                    if (int.TryParse(statusElement.Attribute("statusCode")?.Value, out var statusCodeParsed))
                    {
                        resultElement = statusElement;
                        statusCode = statusCodeParsed;
                        statusMessage = statusElement.Attribute("statusMessage")?.Value;
                        // A missing or unrecognised severity is treated as Error. Callers that
                        // tolerate Info statuses will therefore not accept an unknown one.
                        if (!Enum.TryParse(statusElement.Attribute("statusSeverity")?.Value, out statusSeverity))
                        {
                            statusSeverity = StatusSeverity.Error;
                        }
                        ProcessingMessage($"Parsing XML result status: {statusCode}, '{statusMessage}', severity '{statusSeverity}'");
                        if (statusCode != 0)
                        {
                            ProcessingMessage("XML result: " + resultXml);
                        }

                        // Returns true only for status 0. A non-zero code with Info or Warnings
                        // severity still returns false, and the caller decides what to tolerate.
                        return statusCode == 0;
                    }
                }
                // Reached when the QBXML root has no grandchild, or when its statusCode attribute
                // is missing or does not parse.
                throw new Exception("failed to find root xml element");
            }
            throw new Exception("failed xml root element");
        }

        /// <summary>
        /// Member names must match the statusSeverity attribute text, because Enum.TryParse is
        /// case-sensitive here. For example, "Warn" would not parse and would become Error.
        /// </summary>
        private enum StatusSeverity
        {
            Info,
            Warnings,
            Error
        }
        #endregion

        #region OpenCompanyFile

        /// <summary>
        /// The processor lives on the worker, not on this class, so the open connection and session
        /// are shared by whatever else uses that worker.
        /// </summary>
        private QBProcessor Processor
        {
            get => worker.CurrentProcessor;
            set => worker.CurrentProcessor = value;
        }

        /// <summary>
        /// Opens the connection and a session for fileName, trying up to three (sometimes four)
        /// times. Between tries it may kill QuickBooks and always builds a new QBProcessor.
        /// UnknownUserWhileAutoLogin, PermissionDenied and PasswordProtectedCompanyFile fail at
        /// once, because restarting cannot cure them. Any exception that leaves this method
        /// disposes the processor and sets it to null, so the next request creates a new one.
        /// </summary>
        private void EnsureProcessorForDataFile(string fileName, bool captureScreens, bool singleAttempt = false)
        {
            try
            {
                // A processor left by an earlier request is reused together with its open
                // connection and session. Only a null one is created here.
                if (Processor == null)
                {
                    ProcessingMessage("Initializing processor.");
                    Processor = new QBProcessor();
                }

                QBProcessorException lastException = null;
                try
                {
                    ProcessingMessage("Going to open connection to file '" + fileName + "'");
                    // On the first try the second argument is the extendedTimeout flag, so only
                    // single-attempt callers ask for the extended session timeout here.
                    ProcessOpenConnectionAndSession(fileName, singleAttempt);
                    ProcessingMessage($"Opened since {Processor.OpenConnectionTime}");
                    // On the first success the method returns without capturing screens or
                    // waiting.
                    return;
                }
                catch (QBProcessorException ex)
                {
                    ProcessingMessage($"Catch opening connection exception: error {ex.Error}, {ex.ErrorCode},\r\n{ex.ToString()}");
                    lastException = ex;
                }

                // singleAttempt stops early only for a wrong file name / desktop edition error or
                // for PermissionDenied. Every other error still goes through the retries below.
                if (singleAttempt)
                {
                    if (lastException?.Error == QBProcessorError.WrongFileNameOrDesktopEditionRunning
                        || lastException?.Error == QBProcessorError.PermissionDenied)
                    {
                        throw lastException;
                    }
                }

                CaptureProcessScreens(captureScreens);
                // lastException is never null here, because the only way past the first try is
                // through its catch block.
                switch (lastException.Error)
                {
                    case QBProcessorError.UnknownUserWhileAutoLogin:
                    case QBProcessorError.PermissionDenied:
                    case QBProcessorError.PasswordProtectedCompanyFile:
                        throw lastException;
                    // A busy port is treated as transient: the code waits without killing
                    // QuickBooks. Every other error restarts QuickBooks before the second try.
                    case QBProcessorError.PortIsBusy:
                        ProcessingMessage($"Sleep for {NextAttemptTimeout} while wait text attempt");
                        Thread.Sleep(NextAttemptTimeout);
                        break;
                    default:
                        // CloseRunningQuickBooksApp ends the session and closes the connection on
                        // the current processor before waiting for or killing QuickBooks.
                        CloseRunningQuickBooksApp(true);
                        Thread.Sleep(NextAttemptTimeout);
                        break;
                }

                ProcessingMessage("Initializing processor for second attempt.");
                // The old processor is disposed and replaced, because its COM connection state may
                // be broken after the failure.
                Processor?.Dispose();
                Processor = new QBProcessor();
                try
                {
                    // The second try always asks for the extended session timeout, whatever
                    // singleAttempt was.
                    ProcessOpenConnectionAndSession(fileName, true);
                    ProcessingMessage("Opened (2)");
                    return;
                }
                catch (QBProcessorException ex)
                {
                    ProcessingMessage($"Catch opening connection exception (2): error {ex.Error}, {ex.ErrorCode},\r\n{ex.ToString()}");
                    lastException = ex;
                }

                // A port that is still busy gets one more try, after another 30 second wait and
                // without extended timeout. Only if that also fails does the code fall through to
                // the restart and third try.
                if (lastException.Error == QBProcessorError.PortIsBusy)
                {
                    Processor?.Dispose();
                    Processor = new QBProcessor();

                    Thread.Sleep(NextAttemptTimeout);

                    try
                    {
                        ProcessOpenConnectionAndSession(fileName, false);
                        ProcessingMessage("Opened (2.1)");
                        return;
                    }
                    catch (QBProcessorException ex)
                    {
                        ProcessingMessage($"Catch opening connection exception (2.1): error {ex.Error}, {ex.ErrorCode},\r\n{ex.ToString()}");
                        lastException = ex;
                    }
                }

                CaptureProcessScreens(captureScreens);
                // After the extra busy-port try, lastException holds that try's error. A different
                // error from it can still end the method at once in the cases below.
                switch (lastException.Error)
                {
                    case QBProcessorError.UnknownUserWhileAutoLogin:
                    case QBProcessorError.PermissionDenied:
                    case QBProcessorError.PasswordProtectedCompanyFile:
                        throw lastException;
                    default:

                        // Every remaining error restarts QuickBooks once more, followed by a full
                        // 30-second pause before the third try.
                        CloseRunningQuickBooksApp(true);
                        Thread.Sleep(NextAttemptTimeout);

                        ProcessingMessage("Initializing processor for third attempt.");
                        Processor?.Dispose();
                        Processor = new QBProcessor();
                        try
                        {
                            // The third try is the last one. Its failure is rethrown after
                            // capturing screens, and the outer catch then disposes the processor.
                            ProcessOpenConnectionAndSession(fileName, true);
                            ProcessingMessage("Opened (3)");
                        }
                        catch (Exception ex)
                        {
                            ProcessingMessage("Exception occured at third attempt.\r\n" + ex.ToString());
                            CaptureProcessScreens(captureScreens);
                            throw;
                        }
                        break;
                }
            }
            catch
            {
                ProcessingMessage("Dispose processor");
                Processor?.Dispose();
                Processor = null;
                throw;
            }
        }

        /// <summary>
        /// Ends the session and connection first, so QuickBooks can exit by itself. It waits 20
        /// seconds for every QBW32 process in this Windows session to exit, then closes them
        /// directly.
        /// </summary>
        private void CloseRunningQuickBooksApp(bool force)
        {
            // force is passed on to CloseProcess. Without it, a process whose window will not
            // close is left running.
            ProcessingMessage($"Closing running QuickBooks (force {force})");
            if (Processor != null)
            {
                Processor.EndSession();
                Processor.CloseConnection();
            }
            if (!WaitForExitQuickBooksApp(TimeSpan.FromSeconds(20)))
            {
                ProcessingMessage("Process is still running after wait");
                KillRunningQuickBooksApp(force);
            }
        }

        /// <summary>
        /// Closes each QBW32 process in this session in turn. Any exception stops the loop and
        /// returns false, so later processes in the list are not touched.
        /// </summary>
        private bool KillRunningQuickBooksApp(bool force)
        {
            ProcessingMessage($"Going to close running QuickBooks process (force {force})");
            try
            {
                foreach (var x in GetCurrentSessionQBProcesses())
                {
                    ProcessingMessage($"QuickBooks process found: {x.Id}");
                    CloseProcess(x, force);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// First asks the window to close, polling every 200 ms for up to 20 seconds. Only when
        /// force is set is the process then killed and polled for another 20 seconds. Without
        /// force, a window that refuses to close is left running.
        /// </summary>
        private void CloseProcess(Process process, bool force)
        {
            // The ID is kept for polling. Each poll looks for the process again by ID instead of
            // asking this Process object.
            var processId = process.Id;
            // CloseMainWindow returns false when there is no main window to message. In that case
            // the graceful wait is skipped entirely.
            if (process.CloseMainWindow())
            {
                var sw = Stopwatch.StartNew();
                do
                {
                    Thread.Sleep(200);
                    // Each 200 ms poll lists the session's QBW32 processes afresh.
                    if (!GetCurrentSessionQBProcesses().Any(p => p.Id == processId))
                    {
                        ProcessingMessage($"Process {processId} is closed by CloseMainWindow command");
                        return;
                    }
                } while (sw.Elapsed < TimeSpan.FromSeconds(20));
            }

            if (force)
            {
                ProcessingMessage($"Kill QuickBooks process {processId}");
                // Kill only requests the end of the process. The loop below confirms it, and after
                // 20 more seconds the method returns without further action even if the process is
                // still listed.
                process.Kill();

                var sw = Stopwatch.StartNew();
                do
                {
                    Thread.Sleep(200);
                    if (!GetCurrentSessionQBProcesses().Any(p => p.Id == processId))
                    {
                        ProcessingMessage($"Process {processId} is closed by kill command");
                        return;
                    }
                } while (sw.Elapsed < TimeSpan.FromSeconds(20));
            }
        }

        /// <summary>
        /// Polls every 100 ms. Returns true as soon as no QBW32 process remains in the current
        /// session, and false once waitTime has passed.
        /// </summary>
        private static bool WaitForExitQuickBooksApp(TimeSpan waitTime)
        {
            var sw = Stopwatch.StartNew();
            // When no QBW32 process is running, it returns true at once without sleeping.
            while (GetCurrentSessionQBProcesses().Any())
            {
                if (sw.Elapsed > waitTime)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Only processes in the same Windows session as this service are considered. Instances
        /// belonging to other logged-on users are never waited on or killed.
        /// </summary>
        private static Process[] GetCurrentSessionQBProcesses()
        {
            // The session ID of this service's own process is read on every call. A process whose
            // session cannot be read counts as session 0, so it matches only when this service
            // also runs in session 0.
            int currentSessionId = GetProcessSessionId(Process.GetCurrentProcess());
            return Process.GetProcessesByName(QBProcessName).Where(m => GetProcessSessionId(m) == currentSessionId).ToArray();
        }

        /// <summary>
        /// Reading SessionId can throw, for example for a process that has already exited. Such
        /// processes report session 0.
        /// </summary>
        private static int GetProcessSessionId(Process process)
        {
            try
            {
                return process.SessionId;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Screen capture problems are only logged, so a failed capture never hides the original
        /// connection error. Captured file paths pile up in captureScreenFiles for
        /// ProcessWithResult to report or delete.
        /// </summary>
        private void CaptureProcessScreens(bool captureScreens)
        {
            try
            {
                if (captureScreens)
                {
                    // When captureScreens is false, nothing is captured and
                    // GetCurrentSessionQBProcesses is not called.
                    captureScreenFiles.AddRange(ProcessScreenCapture.CaptureProcessScreens(GetCurrentSessionQBProcesses()));
                }
            }
            catch (Exception err)
            {
                ProcessingMessage($"Failed to capture screen: '{err.Message}',\r\n{err.ToString()}");
            }
        }

        /// <summary>
        /// Reuses an open connection and session when possible. The session is restarted only when
        /// a different, non-empty file is requested. The file name is compared case-insensitively,
        /// so paths that differ only in case count as the same file. An empty fileName keeps
        /// whatever file is currently open.
        /// </summary>
        private void ProcessOpenConnectionAndSession(string fileName, bool extendedTimeout = false)
        {
            // An open connection is kept as it is. Only a closed one is opened here.
            if (!Processor.IsConnectionOpened)
            {
                ProcessingMessage("Open processor connection");
                Processor.OpenConnection();
            }

            if (Processor.IsSessionStarted)
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    if (!string.Equals(Processor.CurrentCompanyFileName, fileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ProcessingMessage($"Close current processor session (used file '{Processor.CurrentCompanyFileName}')");
                        Processor.EndSession();

                        ProcessingMessage("Begin processor session for file '" + fileName + "' [1]");
                        Processor.BeginSession(fileName, extendedTimeout);
                    }
                    else
                    {
                        ProcessingMessage("File '" + fileName + "' is already opened. Use current session.");
                    }
                }
                else
                {
                    ProcessingMessage("File is empty. Use current session.");
                }
            }
            else
            {
                // With no session started, BeginSession is called even for an empty fileName. What
                // an empty name opens is up to QBProcessor.
                ProcessingMessage("Begin processor session for file '" + fileName + "' [2]");
                Processor.BeginSession(fileName, extendedTimeout);
            }
        }

        /// <summary>
        /// Runs each request on its own worker thread so that a hung QuickBooks call can be
        /// abandoned. The calling thread waits up to ProcessOperationTimeout (300000 ms, 5
        /// minutes). On timeout it aborts the thread and waits JoinAbortedThreadTimeout (5000 ms)
        /// more. With the default retryCounts of 1 there are at most two tries: tryCounter 1 may
        /// retry, and tryCounter 2 is final. Errors never escape as exceptions; they always come
        /// back in result.Error and result.ErrorMessage.
        /// </summary>
        private T ProcessWithResult<T>(string title, Action<T> action, Func<QBProcessorException, bool> retryCondition = null, int retryCounts = 1) where T : QBResultBase, new()
        {
            // The message buffer is rebuilt on every call, so the log written at the end covers
            // only this request, including all of its retries.
            processingMessages = new StringBuilder();
            captureScreenFiles = new List<string>();
            // Counts tries from 1. The timeout and retry checks compare it with retryCounts, so 1
            // allows exactly one retry.
            int tryCounter = 0;
            ProcessingMessage("Start processing request.");
            // result and thread are declared outside the loop, so the code after it works with the
            // last try's result.
            T result;
            Thread thread;

            for (; ; )
            {
                tryCounter++;

                // Each try gets a fresh result object, so fields set by an aborted or failed try
                // do not leak into the next one.
                result = new T();
                // Every exception from the action is caught inside the thread body, so none of
                // them ends the thread unhandled.
                thread = new Thread(
                    (object state) =>
                    {
                        // The state arrives as object through ParameterizedThreadStart and is cast
                        // back to the context type.
                        InvokeContext<T> context = (InvokeContext<T>)state;
                        try
                        {
                            // A QBProcessorException is handed back through the context so the
                            // retry condition can inspect it. Any other exception is turned into
                            // an Unknown error right here and is never retried.
                            context.Action.Invoke(context.Result);
                        }
                        catch (QBProcessorException ex)
                        {
                            context.QBProcessorException = ex;
                        }
                        catch (ThreadAbortException)
                        {
                        }
                        catch (Exception ex)
                        {
                            ProcessingMessage($"Catch exception: '{ex.Message}',\r\n{ex.ToString()}");
                            // These writes go to the same result object that the calling thread
                            // holds, so the caller sees them after Join returns.
                            context.Result.Error = QBProcessorError.Unknown;
                            context.Result.ErrorMessage = ex.Message;
                        }
                    });

                // The context is created after the thread object but before Start, so the thread
                // never runs without it.
                InvokeContext<T> context = new InvokeContext<T>()
                {
                    Action = action,
                    Result = result
                };

                thread.Start(context);

                // Join returns false only when the thread is still running after
                // ProcessOperationTimeout.
                if (!thread.Join(ProcessOperationTimeout))
                {
                    // QuickBooks calls can block indefinitely, so abort is the only way to reclaim
                    // the thread. If it still has not finished after the second join, it is left
                    // running and only a warning is logged.
                    thread.Abort();
                    if (!thread.Join(JoinAbortedThreadTimeout))
                    {
                        EventLogger.WriteWarning("Failed to wait process thread finished after abort");
                    }
                    // A timeout with tries left kills and restarts QuickBooks before retrying,
                    // because a hung application would make the next try time out as well.
                    if (tryCounter <= retryCounts)
                    {
                        ForceRestartQuickBooks("Restarting QuickBooks after " + title + " request timeout...");
                        // continue starts a new try with a new result and a new thread. The
                        // aborted try's result object is dropped.
                        continue;
                    }
                    else
                    {
                        // Screens are not captured for catalog loads, matching
                        // EnsureProcessorForDataFile, which LoadCatalog calls with captureScreens
                        // false.
                        CaptureProcessScreens(title != "LoadCatalog");

                        result.Error = QBProcessorError.Unknown;
                        result.ErrorMessage = "QuickBooks operation timeout occured";
                    }
                }

                // This check also runs after a final timeout. An aborted thread normally leaves no
                // exception here, so the timeout error set above stands.
                if (context.QBProcessorException != null)
                {
                    var ex = context.QBProcessorException;
                    ProcessingMessage($"Catch QBProcessorException exception: error '{ex.Error}', error code '{ex.ErrorCode}', status code '{ex.StatusCode}', status message '{ex.StatusMessage}', message '{ex.Message}'.");
                    // A retry needs tries left and a caller-supplied condition that returns true.
                    // Ending the session and connection first makes the next try reopen the
                    // company file from scratch. The 10 second pause gives QuickBooks time to
                    // release the file.
                    if (tryCounter <= retryCounts && retryCondition?.Invoke(ex) == true)
                    {
                        ProcessingMessage("Will retry request based on retry condition result..");
                        Processor?.SafeEndSessionAndCloseConnection();
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                        continue;
                    }
                    else
                    {
                        // ex.Message is the text passed when the exception was built, for example
                        // the "Error {code}: {message}" text that the operations build from the
                        // response status.
                        result.Error = ex.Error;
                        result.ErrorMessage = ex.Message;
                    }

                    break;
                }

                // A success reached only after retries is still written as a warning, so that the
                // earlier failures stay visible in the event log.
                if (result.Error == null && tryCounter > 1)
                {
                    ProcessingMessage($"Finished with success after {tryCounter} retries");
                    EventLogger.WriteWarning(processingMessages.ToString());
                }
                // Reached after a success, or after a final timeout that left no
                // QBProcessorException behind.
                break;
            }

            // If the action did not set a company file, the processor's current file is reported
            // instead. The result then carries a file name even when the action failed early.
            result.CompanyFile = result.CompanyFile ?? Processor?.CurrentCompanyFileName;
            // On failure the session and connection are always torn down, so the next request
            // starts from a clean connection. The screen files are handed to the caller and are
            // not deleted.
            if (result.Error != null)
            {
                ProcessingMessage($"Result with error: '{result.Error}', '{result.ErrorMessage}'");
                if (captureScreenFiles.Any())
                {
                    result.CapturedScreenFiles = captureScreenFiles.ToArray();
                    foreach (var item in captureScreenFiles)
                    {
                        ProcessingMessage("Captured screen file: '" + item + "'");
                    }
                }
                Processor?.SafeEndSessionAndCloseConnection();
                // The whole per-request log, covering every try, goes to the event log as one
                // error entry.
                EventLogger.WriteError(processingMessages.ToString());
            }
            else if (captureScreenFiles.Any())
            {
                // On success, any screenshots taken during failed open attempts are deleted. A
                // file that cannot be deleted is skipped without error.
                foreach (var item in captureScreenFiles)
                {
                    try
                    {
                        File.Delete(item);
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Carries the action and the result object into the worker thread and brings a
        /// QBProcessorException back out to ProcessWithResult.
        /// </summary>
        private class InvokeContext<T> where T : QBResultBase
        {
            public Action<T> Action { get; set; }
            public T Result { get; set; }
            public QBProcessorException QBProcessorException { get; set; }
        }

        /// <summary>
        /// The log so far is written as a warning before QuickBooks is closed. A later success
        /// after the restart therefore still leaves a record of the timeout.
        /// </summary>
        private void ForceRestartQuickBooks(string message)
        {
            ProcessingMessage(message);
            EventLogger.WriteWarning(processingMessages.ToString());
            CloseRunningQuickBooksApp(true);
        }

        /// <summary>
        /// A no-op until ProcessWithResult has created the buffer. Every line is stamped with local
        /// time.
        /// </summary>
        private void ProcessingMessage(string message)
        {
            // The timestamp uses the current culture's default DateTime format and local time.
            processingMessages?.AppendLine($"{DateTime.Now}: {message}");
        }

        /// <summary>
        /// A missing or unparseable value gives defaultValue, which is false unless stated. For
        /// IsActive this means the entry is excluded.
        /// </summary>
        private static bool ToBoolean(string value, bool defaultValue = false)
        {
            // bool.TryParse accepts "true" and "false" in any letter case. Any other text,
            // including "1" or "yes", gives defaultValue.
            return bool.TryParse(value, out bool result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns null for empty or unparseable text instead of throwing. Amounts with thousands
        /// separators or exponents are unparseable under DecimalParseStyle.
        /// </summary>
        private static decimal? ParseNullableDecimal(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (decimal.TryParse(value, DecimalParseStyle, NumberFormatInfo.InvariantInfo, out decimal result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Empty or unparseable text gives null instead of throwing. Text that includes a UTC
        /// offset is converted to local time, because DateTimeStyles.None adjusts such values.
        /// </summary>
        private static DateTime? ParseNullableDateTime(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (DateTime.TryParse(value, NumberFormatInfo.InvariantInfo, DateTimeStyles.None, out DateTime result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Unlike ToBoolean there is no default. Missing or invalid text gives null, so callers can
        /// tell "not given" from false.
        /// </summary>
        private static bool? ParseNullableBoolean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (bool.TryParse(value, out bool result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Writes only to the per-request buffer. The request and response XML reach the event log
        /// only if the request later writes that buffer out, as it does on error or after retries.
        /// </summary>
        private void LogDetails(string title, string requestXml, string resultXml)
        {
            string message = "Error occured while prosessing " + title + " with file '" + (Processor?.CurrentCompanyFileName ?? "(null)") + "':\r\n\r\n" +
                    (requestXml ?? "(null)") + "\r\n\r\n" + (resultXml ?? "(null)");
            ProcessingMessage(message);
        }

        /// <summary>
        /// Each of these helpers builds one lookup query for a vendor, customer or class, by ListID
        /// or by name, and hands it to LogCatalogEntrySearchResult.
        /// </summary>
        private void LogVendorCatalogEntry(string vendorListId)
        {
            LogCatalogEntrySearchResult("vendor", vendorListId, QBQueryBuilder.BuildVendorSearchQueryXml(vendorListId));
        }

        private void LogVendorCatalogEntryByName(string vendorName)
        {
            LogCatalogEntrySearchResult("vendor", vendorName, QBQueryBuilder.BuildVendorSearchByNameQueryXml(vendorName));
        }

        private void LogCustomerCatalogEntry(string customerListId)
        {
            LogCatalogEntrySearchResult("customer", customerListId, QBQueryBuilder.BuildCustomerSearchQueryXml(customerListId));
        }

        private void LogCustomerCatalogEntryByName(string customerName)
        {
            LogCatalogEntrySearchResult("customer", customerName, QBQueryBuilder.BuildCustomerSearchByNameQueryXml(customerName));
        }

        private void LogClassCatalogEntry(string classListId)
        {
            LogCatalogEntrySearchResult("class", classListId, QBQueryBuilder.BuildClassSearchQueryXml(classListId));
        }

        private void LogClassCatalogEntryByName(string className)
        {
            LogCatalogEntrySearchResult("class", className, QBQueryBuilder.BuildClassSearchByNameQueryXml(className));
        }

        /// <summary>
        /// Runs an extra query on the current processor only to write the catalog lookup to the
        /// event log. It is used to diagnose which referenced record was missing.
        /// </summary>
        private void LogCatalogEntrySearchResult(string title, string id, string requestXml)
        {
            // The response is logged as received, with no status check, even when the lookup
            // itself finds nothing. Unlike LogDetails, it writes straight to the event log as an
            // error.
            string resultXml = Processor.ProcessRequest(requestXml);
            EventLogger.WriteError("Search " + title + " record '" + id + "' in catalog with file '" + (Processor?.CurrentCompanyFileName ?? "(null)")
                + "':\r\n\r\n" + (resultXml ?? "(null)"));
        }

        /// <summary>
        /// Codes treated as "not found" for the add-request retry conditions.
        /// </summary>
        private bool IsNotFoundStatusCode(int? statusCode)
        {
            // These two codes alone make the add operations' retry conditions return true.
            return statusCode == 3120 || statusCode == 3140;
        }

        /// <summary>
        /// All timesheets go in one request. Only the first TimeTrackingRet found is read for a
        /// TxnID, so with several entries the other IDs are not returned.
        /// </summary>
        public TimesheetAddResult AddTimesheets(QBTimesheetAdd[] timesheets, string fileName)
        {
            return ProcessWithResult<TimesheetAddResult>("AddTimesheets", (TimesheetAddResult result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string addRequestXml = QBQueryBuilder.BuildTimesheetAddXml(timesheets);
                string resultXml = Processor.ProcessRequest(addRequestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add timesheet", addRequestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParseTimesheetResult(resultElement, "TimeTrackingRet", result);
            });
        }

        /// <summary>
        /// Reads the TxnID of the first matching Ret element. When none is present, TxnID stays
        /// unset.
        /// </summary>
        private void ParseTimesheetResult(XElement element, string elementName, TimesheetAddResult result)
        {
            var timeRetElement = element.Descendants(elementName).FirstOrDefault();
            if (timeRetElement != null)
            {
                result.TxnID = timeRetElement.Descendants("TxnID").FirstOrDefault()?.Value;
            }
        }

        /// <summary>
        /// Reports a duplicate when any existing time entry for the same employee falls within a
        /// requested start-to-end range, both ends inclusive.
        /// </summary>
        public CheckDuplicateResult CheckTimesheetExists(QBTimesheetAdd[] timesheets, string fileName)
        {
            return ProcessWithResult<CheckDuplicateResult>("CheckBillDuplicateExists",
                (result) =>
                {
                    EnsureProcessorForDataFile(fileName, true);
                    result.CompanyFileOpened = true;
                    // Requests are reduced to distinct employee/date ranges, and the query itself
                    // asks only for distinct employee IDs.
                    var info = timesheets.Select(t => new { t.EmployeeId, t.StartDate, t.EndDate }).Distinct().ToArray();
                    var requestXml = QBQueryBuilder.BuildTimesheetSearchXml(info.Select(x => x.EmployeeId).Distinct().ToArray());
                    var resultXml = Processor.ProcessRequest(requestXml);
                    var timesheetResults = ParseTimesheetSearchResult(resultXml);
                    foreach (var timesheetResult in timesheetResults)
                    {
                        // Comparisons use full DateTime values, not calendar days. An entry at
                        // 10:00 on the end day falls outside a range whose EndDate holds midnight
                        // of that day.
                        if (info.Any(t => t.EmployeeId == timesheetResult.EmployeeId && t.StartDate <= timesheetResult.TxnDate && timesheetResult.TxnDate <= t.EndDate))
                        {
                            result.DuplicateFound = true;
                            return;
                        }
                    }
                });
        }

        /// <summary>
        /// Unlike the bill and invoice search parsers, a non-zero or missing status yields no
        /// entries instead of throwing, which reads as "no duplicate". Entries without an employee
        /// ID or a parseable date are skipped.
        /// </summary>
        private IEnumerable<TimesheetSearchResult> ParseTimesheetSearchResult(string xmlResult)
        {
            if (!string.IsNullOrEmpty(xmlResult))
            {
                // A whitespace-only string gives a null root, which then throws the exception
                // below.
                var responseElement = !string.IsNullOrWhiteSpace(xmlResult) ? XElement.Parse(xmlResult) : null;
                if (responseElement?.Name?.LocalName != "QBXML")
                {
                    throw new Exception("Failed xml root element.");
                }

                var statusElement = responseElement.Elements()?.FirstOrDefault()?.Elements()?.FirstOrDefault();
                if (statusElement == null || !int.TryParse(statusElement.Attribute("statusCode")?.Value, out var statusCode) || statusCode != 0)
                {
                    yield break;
                }

                foreach (var item in statusElement.Elements())
                {
                    var employeeId = item.Element("EntityRef")?.Element("ListID")?.Value;
                    if (employeeId == null)
                    {
                        continue;
                    }
                    // The date is parsed with the current culture, unlike the invariant-culture
                    // parsing in the bill and invoice searches.
                    if (!DateTime.TryParse(item.Element("TxnDate")?.Value, out DateTime txnDate))
                    {
                        continue;
                    }

                    yield return new TimesheetSearchResult { EmployeeId = employeeId, TxnDate = txnDate };
                }
            }
        }

        /// <summary>
        /// One existing time entry as read from the search: the employee's ListID and the parsed
        /// transaction date.
        /// </summary>
        private class TimesheetSearchResult
        {
            public string EmployeeId { get; set; }
            public DateTime TxnDate { get; set; }
        }

        /// <summary>
        /// Posts a sales order and reports its TxnID and RefNumber. No retry condition is passed,
        /// so a failed add is reported on the first try.
        /// </summary>
        public SalesOrderAddResult AddSalesOrder(QBSalesOrderAdd salesOrder, string fileName)
        {
            return ProcessWithResult<SalesOrderAddResult>("AddSalesOrder", (result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string requestXml = QBQueryBuilder.BuildSalesOrderAddXml(salesOrder);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add sales order", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParseSalesOrderResult(resultElement, "SalesOrderRet", result);
            });
        }

        /// <summary>
        /// Reads TxnID and RefNumber from the first matching Ret element. When none is present,
        /// both stay unset.
        /// </summary>
        private void ParseSalesOrderResult(XElement element, string elementName, SalesOrderAddResult result)
        {
            var salesOrderRetElement = element.Descendants(elementName).FirstOrDefault();
            if (salesOrderRetElement != null)
            {
                result.TxnID = salesOrderRetElement.Descendants("TxnID").FirstOrDefault()?.Value;
                result.RefNumber = salesOrderRetElement.Descendants("RefNumber").FirstOrDefault()?.Value;
            }
        }

        public EstimateAddResult AddEstimate(QBEstimateAdd estimate, string fileName)
        {
            return ProcessWithResult<EstimateAddResult>("AddEstimate", (result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                string requestXml = QBQueryBuilder.BuildEstimateAddXml(estimate);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    LogDetails("add estimate", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                ParseEstimateResult(resultElement, "EstimateRet", result);
                // Custom fields are written one by one after the estimate exists, using its new
                // TxnID. A failure here reports an error even though the estimate has already been
                // created. Without a TxnID no custom fields are written.
                if (estimate.CustomFields?.Count > 0 && !string.IsNullOrEmpty(result.TxnID))
                {
                    foreach (var customField in estimate.CustomFields)
                    {
                        // Each custom field is a separate request against the estimate's TxnID. A
                        // failure stops the remaining fields, and the fields written before it
                        // stay written.
                        string requestXml2 = QBQueryBuilder.BuildDataExtModXml("Estimate", result.TxnID, customField.Name, customField.Value);
                        string resultXml2 = Processor.ProcessRequest(requestXml2);
                        if (!ParseResultXML(resultXml2, out XElement resultElement2, out var statusCodeParsed2, out StatusSeverity statusSeverityParsed2, out var statusMessageParsed2))
                        {
                            LogDetails("add estimate dataext", requestXml2, resultXml2);
                            throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed2}: {statusMessageParsed2}", statusCodeParsed2, statusMessageParsed2);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reads TxnID and RefNumber from the first EstimateRet. Custom fields in AddEstimate
        /// depend on the TxnID read here.
        /// </summary>
        private void ParseEstimateResult(XElement element, string elementName, EstimateAddResult result)
        {
            var estimateRetElement = element.Descendants(elementName).FirstOrDefault();
            if (estimateRetElement != null)
            {
                result.TxnID = estimateRetElement.Descendants("TxnID").FirstOrDefault()?.Value;
                result.RefNumber = estimateRetElement.Descendants("RefNumber").FirstOrDefault()?.Value;
            }
        }

        public EstimateModResult ModifyEstimate(QBEstimateMod estimateMod, string fileName)
        {
            return ProcessWithResult<EstimateModResult>("ModifyEstimate", (result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                // Only the memo can be modified. An empty memo is rejected before any query is
                // sent.
                string refNumber = estimateMod.RefNumber;
                // Validation failures are thrown as QBProcessorException, so they reach the
                // result's Error and ErrorMessage. No retry condition is passed, so none of them
                // is retried.
                if (string.IsNullOrWhiteSpace(refNumber))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, "Estimate number is not specified.");
                }
                if (string.IsNullOrEmpty(estimateMod.Memo))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Nothing to modify for estimate number '{refNumber}'.");
                }

                string requestXml = QBQueryBuilder.BuildEstimateQueryByRefNumberXml(refNumber);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    // Status 500 from the lookup means no estimate has this number. It is reported
                    // as Unknown together with the status code.
                    if (statusCodeParsed == 500)
                    {
                        throw new QBProcessorException(QBProcessorError.Unknown, $"Estimate with number '{refNumber}' not found in QuickBooks.", statusCodeParsed);
                    }
                    LogDetails("modify estimate", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                // The query response is filtered again by RefNumber here, ignoring case, so only
                // estimates with exactly that number count.
                var estimatesInfo = resultElement.Descendants("EstimateRet")
                    .Where(m => string.Equals(m.Element("RefNumber")?.Value, refNumber, StringComparison.OrdinalIgnoreCase))
                    .Select(m => new
                    {
                        TxnID = m.Element("TxnID")?.Value,
                        EditSequence = m.Element("EditSequence")?.Value
                    }).ToArray();
                // Exactly one estimate must match the number case-insensitively. The mod request
                // needs its current EditSequence, which QuickBooks checks against concurrent
                // edits.
                if (estimatesInfo.Length == 0)
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Estimate with number '{refNumber}' not found in QuickBooks.");
                }
                if (estimatesInfo.Length > 1)
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Multiple estimates with number '{refNumber}' found in QuickBooks.");
                }
                if (string.IsNullOrEmpty(estimatesInfo[0].EditSequence))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Estimate with number '{refNumber}' cannot be modified: edit sequence is not available.");
                }

                string requestXml2 = QBQueryBuilder.BuildEstimateModXml(estimatesInfo[0].TxnID, estimatesInfo[0].EditSequence, estimateMod.Memo);
                string resultXml2 = Processor.ProcessRequest(requestXml2);
                if (!ParseResultXML(resultXml2, out XElement resultElement2, out var statusCodeParsed2, out StatusSeverity statusSeverityParsed2, out var statusMessageParsed2))
                {
                    LogDetails("modify estimate", requestXml2, resultXml2);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed2}: {statusMessageParsed2}", statusCodeParsed2, statusMessageParsed2);
                }

                // The TxnID and RefNumber come from the mod response, not from the lookup.
                result.TxnID = resultElement2.Descendants("TxnID").FirstOrDefault()?.Value;
                result.RefNumber = resultElement2.Descendants("RefNumber").FirstOrDefault()?.Value;
            });
        }

        public SalesOrderModResult ModifySalesOrder(QBSalesOrderMod salesOrderMod, string fileName)
        {
            return ProcessWithResult<SalesOrderModResult>("ModifySalesOrder", (result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                // Follows the same lookup, uniqueness and EditSequence rules as ModifyEstimate,
                // applied to sales orders.
                string refNumber = salesOrderMod.RefNumber;
                if (string.IsNullOrWhiteSpace(refNumber))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, "Sales Order number is not specified.");
                }
                if (string.IsNullOrEmpty(salesOrderMod.Memo))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Nothing to modify for sales order number '{refNumber}'.");
                }

                string requestXml = QBQueryBuilder.BuildSalesOrderQueryByRefNumberXml(refNumber);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    // Status 500 from the lookup means no sales order has this number. It is
                    // reported as Unknown together with the status code.
                    if (statusCodeParsed == 500)
                    {
                        throw new QBProcessorException(QBProcessorError.Unknown, $"Sales order with number '{refNumber}' not found in QuickBooks.", statusCodeParsed);
                    }
                    LogDetails("modify sales order", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                var salesOrdersInfo = resultElement.Descendants("SalesOrderRet")
                    .Where(m => string.Equals(m.Element("RefNumber")?.Value, refNumber, StringComparison.OrdinalIgnoreCase))
                    .Select(m => new
                    {
                        TxnID = m.Element("TxnID")?.Value,
                        EditSequence = m.Element("EditSequence")?.Value
                    }).ToArray();
                if (salesOrdersInfo.Length == 0)
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Sales order with number '{refNumber}' not found in QuickBooks.");
                }
                if (salesOrdersInfo.Length > 1)
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Multiple sales orders with number '{refNumber}' found in QuickBooks.");
                }
                if (string.IsNullOrEmpty(salesOrdersInfo[0].EditSequence))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Sales order with number '{refNumber}' cannot be modified: edit sequence is not available.");
                }

                string requestXml2 = QBQueryBuilder.BuildSalesOrderModXml(salesOrdersInfo[0].TxnID, salesOrdersInfo[0].EditSequence, salesOrderMod.Memo);
                string resultXml2 = Processor.ProcessRequest(requestXml2);
                if (!ParseResultXML(resultXml2, out XElement resultElement2, out var statusCodeParsed2, out StatusSeverity statusSeverityParsed2, out var statusMessageParsed2))
                {
                    LogDetails("modify sales order", requestXml2, resultXml2);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed2}: {statusMessageParsed2}", statusCodeParsed2, statusMessageParsed2);
                }

                // The TxnID and RefNumber come from the mod response, not from the lookup.
                result.TxnID = resultElement2.Descendants("TxnID").FirstOrDefault()?.Value;
                result.RefNumber = resultElement2.Descendants("RefNumber").FirstOrDefault()?.Value;
            });
        }

        public PurchaseOrderModResult ModifyPurchaseOrder(QBPurchaseOrderMod purchaseOrderMod, string fileName)
        {
            return ProcessWithResult<PurchaseOrderModResult>("ModifyPurchaseOrder", (result) =>
            {
                EnsureProcessorForDataFile(fileName, true);
                result.CompanyFileOpened = true;

                // Follows the same lookup, uniqueness and EditSequence rules as ModifyEstimate,
                // applied to purchase orders.
                string refNumber = purchaseOrderMod.RefNumber;
                if (string.IsNullOrWhiteSpace(refNumber))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, "Purchase Order number is not specified.");
                }
                if (string.IsNullOrEmpty(purchaseOrderMod.Memo))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Nothing to modify for purchase order number '{refNumber}'.");
                }

                string requestXml = QBQueryBuilder.BuildPurchaseOrderQueryByRefNumberXml(refNumber);
                string resultXml = Processor.ProcessRequest(requestXml);
                if (!ParseResultXML(resultXml, out XElement resultElement, out var statusCodeParsed, out StatusSeverity statusSeverityParsed, out var statusMessageParsed))
                {
                    // Status 500 from the lookup means no purchase order has this number. It is
                    // reported as Unknown together with the status code.
                    if (statusCodeParsed == 500)
                    {
                        throw new QBProcessorException(QBProcessorError.Unknown, $"Purchase order with number '{refNumber}' not found in QuickBooks.", statusCodeParsed);
                    }
                    LogDetails("modify purchase order", requestXml, resultXml);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed}: {statusMessageParsed}", statusCodeParsed, statusMessageParsed);
                }

                var purchaseOrdersInfo = resultElement.Descendants("PurchaseOrderRet")
                    .Where(m => string.Equals(m.Element("RefNumber")?.Value, refNumber, StringComparison.OrdinalIgnoreCase))
                    .Select(m => new
                    {
                        TxnID = m.Element("TxnID")?.Value,
                        EditSequence = m.Element("EditSequence")?.Value
                    }).ToArray();
                if (purchaseOrdersInfo.Length == 0)
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Purchase order with number '{refNumber}' not found in QuickBooks.");
                }
                if (purchaseOrdersInfo.Length > 1)
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Multiple purchase orders with number '{refNumber}' found in QuickBooks.");
                }
                if (string.IsNullOrEmpty(purchaseOrdersInfo[0].EditSequence))
                {
                    throw new QBProcessorException(QBProcessorError.Unknown, $"Purchase order with number '{refNumber}' cannot be modified: edit sequence is not available.");
                }

                string requestXml2 = QBQueryBuilder.BuildPurchaseOrderModXml(purchaseOrdersInfo[0].TxnID, purchaseOrdersInfo[0].EditSequence, purchaseOrderMod.Memo);
                string resultXml2 = Processor.ProcessRequest(requestXml2);
                if (!ParseResultXML(resultXml2, out XElement resultElement2, out var statusCodeParsed2, out StatusSeverity statusSeverityParsed2, out var statusMessageParsed2))
                {
                    LogDetails("modify purchase order", requestXml2, resultXml2);
                    throw new QBProcessorException(QBProcessorError.ExceptionWithMessage, $"Error {statusCodeParsed2}: {statusMessageParsed2}", statusCodeParsed2, statusMessageParsed2);
                }

                // The TxnID and RefNumber come from the mod response, not from the lookup.
                result.TxnID = resultElement2.Descendants("TxnID").FirstOrDefault()?.Value;
                result.RefNumber = resultElement2.Descendants("RefNumber").FirstOrDefault()?.Value;
            });
        }

        #endregion

        /// <summary>
        /// One bill or vendor credit found by a search. Expense and item line amounts are kept
        /// separately so matching can sum both.
        /// </summary>
        private class BillSearchInfo
        {
            public string TxnID { get; set; }
            public string VendorID { get; set; }
            public string VendorName { get; set; }
            public DateTime? TxnDate { get; set; }
            public string RefNumber { get; set; }
            public bool? IsPaid { get; set; }
            public decimal? AmountDue { get; set; }
            public List<BillSearchItemInfo> Expenses { get; }
            public List<BillSearchItemInfo> Items { get; }
            public List<BillLinkedPaymentInfo> LinkedPayments { get; }
            /// <summary>
            /// The three lists are created here and have no setters, so the parsers only ever add
            /// to them and they are never null.
            /// </summary>
            public BillSearchInfo()
            {
                Expenses = new List<BillSearchItemInfo>();
                Items = new List<BillSearchItemInfo>();
                LinkedPayments = new List<BillLinkedPaymentInfo>();
            }
        }

        /// <summary>
        /// One expense or item line of a found bill. Amount stays null when the line's amount did
        /// not parse under DecimalParseStyle.
        /// </summary>
        private class BillSearchItemInfo
        {
            public string Name { get; set; }
            public decimal? Amount { get; set; }
        }
    }
}
