/*
 * Reads master data from an SAP system over RFC (vendors, GL accounts, cost centers, WBS elements,
 * tax jurisdictions, payment terms, purchase orders) and posts vendor invoices. Most lookups call
 * the table-read function with a FIELDS list and an OPTIONS WHERE text, then split each returned
 * DATA row by its delimiter and read the values by position. Public catalog methods open their own
 * connection from BuildConnectionParams, while helpers take an open connection so one posting can
 * share it. PostInvoice chooses the purchase-order path or the direct ledger path, can run two
 * duplicate checks, executes the BAPI inside a session, commits, and turns RETURN rows into errors
 * and messages. Two dictionaries cache responsible-person lookups for the life of the instance.
 */
namespace SAPConnector {
    using Connector.Interfaces;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using SAP.Middleware.Connector;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public class SAPDataProvider {

        /// <summary>
        /// Function used by every table read in this class. It gets QUERY_TABLE, DELIMITER and
        /// usually NO_DATA, FIELDS and OPTIONS. Each result line comes back in the DATA table as
        /// one delimited string, in column 0 or the WA column, and its parts follow the order of
        /// the FIELDS rows.
        /// </summary>
        const string ReadFunctionName = "ZMTS_RFC_READ_TABLE";

        private SAPConnectionSettings _settings;
        /// <summary>
        /// Maps a responsible-person number to a name. FindBudgetOwner loads it once from
        /// GetResponsiblePersons on first use. It is only assigned while it is null, so it is never
        /// refreshed for the life of this instance.
        /// </summary>
        private Dictionary<string, string> responsiblePersonNameCache;
        /// <summary>
        /// Maps a WBS element to its responsible-person number for FindBudgetOwner. Only non-empty
        /// results are stored, so a WBS element with no responsible person is looked up again on
        /// each call.
        /// </summary>
        private Dictionary<string, string> responsiblePersonNumberCache;
        private const char SEPARATOR = ';';

        public SAPDataProvider(SAPConnectionSettings settings) {
            // A null settings object fails here instead of later. Every connection, and the
            // USERNAME values in the posting calls, read their credentials from it.
            _settings = settings ?? throw new ArgumentNullException("settings");
        }

        /// <summary>
        /// Returns null when a login and a user detail call succeed, and an error text when they
        /// fail. It throws if the check gives no answer within five seconds.
        /// </summary>
        public string CheckConnection() {
            // The check runs on a pool thread so the caller can give up after the time limit in
            // task.Wait.
            var task = Task.Run(() => {
                try {
                    var userName = _settings.UserLogin;
                    var connectionParams = this.BuildConnectionParams();
                    using (var connection = new SapConnection(connectionParams)) {
                        connection.Open();
                        var cmd = new SapCommand("BAPI_USER_GET_DETAIL", connection) {
                            Parameters = { { "USERNAME", userName }, { "CACHE_RESULTS", "X" } }
                        };
                        // The returned data set is not used. Reaching the next line means the
                        // connection opened and the call ran; any failure goes to the catch below.
                        cmd.ExecuteDataSet();
                        return null;
                    }
                } catch (Exception ex) {
                    if (ex.InnerException is RfcCommunicationException) {
                        // A communication error can carry a multi-line message. The first line
                        // that starts with "ERROR" is kept, with that word removed and the rest
                        // trimmed, so "ERROR    partner not reached" becomes "partner not
                        // reached". If no line has that prefix, the whole inner message is
                        // returned.
                        return ex.InnerException.Message.Split('\n').FirstOrDefault(m => m.StartsWith("ERROR"))?.Substring("ERROR".Length)?.Trim() ?? ex.InnerException.Message;
                    }
                    // Any other failure returns the inner exception's message when there is one,
                    // otherwise the outer message.
                    return ex.InnerException?.Message ?? ex.Message;
                }
            });
            // Wait does not cancel the task. After 5000 ms the check keeps running in the
            // background and its result is dropped once this throws.
            if (!task.Wait(5000)) {
                throw new Exception("SAP service unavailable");
            }
            // The lambda catches its own exceptions, so Result gives either null or an error
            // string and does not rethrow.
            return task.Result;
        }
        /// <summary>
        /// Makes two full vendor queries. The first also selects on KTOKK and is only written to a
        /// temp file; any failure in it is swallowed. The second, without that selection, builds
        /// the returned table.
        /// </summary>
        public DataTable GetVendorTable() {
            try {
                SaveToFile(GetVendorTableInternal(true));
            } catch {
            }
            return GetVendorTableInternal(false);
        }

        /// <summary>
        /// Returns one row per vendor with Id, Vendor name and PaymentTerm. additionalFields adds a
        /// second selection row to SELOPT_TAB.
        /// </summary>
        private DataTable GetVendorTableInternal(bool additionalFields) {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                // All payment terms are loaded in one table read before the vendor loop, so the
                // loop only does dictionary lookups. Their keys have every leading zero removed.
                var allVendorPaymentTerms = GetAllVendorPaymentTerms(connection);
                var selopTab = new DataTable();
                selopTab.Columns.Add("TABNAME");
                selopTab.Columns.Add("FIELDNAME");
                selopTab.Columns.Add("FIELDVALUE");
                // The selection on NAME1 uses the pattern "*", which lets any name through.
                selopTab.Rows.Add("LFA1", "NAME1", "*");
                if (additionalFields) {
                    selopTab.Rows.Add("LFA1", "KTOKK", "*");
                }
                var cmd = new SapCommand("BAPI_VENDOR_FIND", connection);
                cmd.Parameters.Add("MAX_CNT", "0");
                cmd.Parameters.Add("PL_HOLD", "X");
                cmd.Parameters.Add("SELOPT_TAB", selopTab);
                var resultTable = new DataTable();
                resultTable.Columns.Add("Id");
                resultTable.Columns.Add("Vendor");
                resultTable.Columns.Add("PaymentTerm");
                var reader = cmd.ExecuteReader("RESULT_TAB");
                while (reader.Read()) {
                    // A vendor with either deletion flag non-blank is left out of the table.
                    if (!string.IsNullOrWhiteSpace(reader.Item.GetString("DEL_FLAG_G")) || !string.IsNullOrWhiteSpace(reader.Item.GetString("DEL_FLAG_C"))) {
                        continue;
                    }
                    var vendorNo = reader.Item.GetString("VENDOR_NO");
                    // The vendor name is taken from the FIELDVALUE column of the result row and
                    // trimmed. Rows with no number or a blank name are skipped below.
                    var vendorName = reader.Item.GetString("FIELDVALUE")?.Trim();
                    if (string.IsNullOrWhiteSpace(vendorNo) || string.IsNullOrWhiteSpace(vendorName)) {
                        continue;
                    }
                    // The Id loses exactly one leading "0000" when present, so "0000012345"
                    // becomes "012345".
                    var vendorIdStr = TruncateVendorCode(vendorNo);
                    // The lookup key loses every leading zero so it matches the keys of
                    // GetAllVendorPaymentTerms: "0000012345" looks up "12345". A vendor without a
                    // row gets an empty payment term.
                    var paymentTerm = allVendorPaymentTerms.TryGetValue(vendorNo.Trim().TrimStart('0'), out var vendorTerm) ? vendorTerm : "";
                    resultTable.Rows.Add(vendorIdStr, vendorName, paymentTerm);
                }
                return resultTable;
            }
        }

        /// <summary>
        /// Writes the table as JSON to the temp folder under a name stamped to the second. A null
        /// table writes a fixed note instead. Two calls in the same second use the same name and
        /// the later one overwrites. Write failures are ignored.
        /// </summary>
        private void SaveToFile(DataTable table) {
            try {
                var payload = (table == null) ? "Result table from BAPI_VENDOR_FIND is null." : JsonConvert.SerializeObject(table);
                var filename = Path.Combine(Path.GetTempPath(), string.Format("sap-vendor-{0:yyyyMMdd-HHmmss}.xml", DateTime.Now));
                File.WriteAllText(filename, payload);
            } catch {
            }
        }

        /// <summary>
        /// compCodes is a semicolon list such as "1000;2000", and each code gets its own
        /// account-list call on the same connection. A null or empty argument still makes one call
        /// with an empty company code.
        /// </summary>
        public DataTable GetGLCodeTable(string compCodes) {
            var resultTable = new DataTable();
            resultTable.Columns.Add("Id");
            resultTable.Columns.Add("GL Code");
            resultTable.Columns.Add("Name");
            resultTable.Columns.Add("Description");
            resultTable.Columns.Add("Type");
            resultTable.Columns.Add("Company Code");
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                foreach (string compCode in ExtractMultipleValues(compCodes)) {
                    var reader = new SapCommand("BAPI_GL_ACC_GETLIST", connection) {
                        Parameters = { { "COMPANYCODE", compCode } }
                    }.ExecuteReader("ACCOUNT_LIST");
                    while (reader.Read()) {
                        var accountCode = reader.Item.GetString("GL_ACCOUNT");
                        var accountName = reader.Item.GetString("LONG_TEXT")?.Trim();
                        // Accounts with no number or a blank long text are skipped.
                        if (string.IsNullOrWhiteSpace(accountCode) || string.IsNullOrWhiteSpace(accountName)) {
                            continue;
                        }
                        var accountIdStr = TruncateGLCode(accountCode);
                        // The Id joins company code and shortened account, so "1000" and
                        // "0000123456" give "1000-123456". MultiComponentId returns null when
                        // either part is empty, so a blank company code leaves Id null.
                        // Description and Type are always empty.
                        resultTable.Rows.Add(MultiComponentId(compCode, accountIdStr), accountIdStr, accountName, "", "", compCode);
                    }
                }
                return resultTable;
            }
        }

        /// <summary>
        /// Reads every row of LFBK and filters by client in memory. clientID is compared with the
        /// trimmed first field, ignoring case. The Id column joins vendor and bank key.
        /// </summary>
        public DataTable GetVendorPaymentTypeCatalog(string clientID) {
            var resultTable = new DataTable();
            resultTable.Columns.Add("Id");
            resultTable.Columns.Add("VendorId");
            resultTable.Columns.Add("BankKey");
            resultTable.Columns.Add("AccountNumber");
            resultTable.Columns.Add("PaymentType");

            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand(ReadFunctionName, connection);
                var fields = new DataTable();
                fields.Columns.Add("FIELDNAME");
                fields.Columns.Add("OFFSET");
                fields.Columns.Add("LENGTH");
                // Each FIELDS row gives a name, an offset and a length. The returned DATA line is
                // split by ';' in this same order, so parts[0] to parts[4] follow these five rows.
                fields.Rows.Add("MANDT", 0, 3);
                fields.Rows.Add("LIFNR", 4, 10);
                fields.Rows.Add("BANKL", 19, 15);
                fields.Rows.Add("BANKN", 35, 18);
                fields.Rows.Add("BVTYP", 57, 4);
                cmd.Parameters.Add("QUERY_TABLE", "LFBK");
                cmd.Parameters.Add("DELIMITER", ";");
                cmd.Parameters.Add("NO_DATA", " ");
                cmd.Parameters.Add("FIELDS", fields);
                var result = cmd.ExecuteDataSet().Tables["DATA"];
                if (result?.Rows?.Count > 0) {
                    foreach (var row in result.Rows) {
                        var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                        // Rows that split into fewer than five parts are skipped.
                        if (parts.Length >= 5) {
                            var clientId = parts[0]?.Trim() ?? "";
                            // The vendor loses all leading zeros but is not trimmed. The payment
                            // type is kept exactly as returned. For example, vendor "0000012345"
                            // and bank key "ABC" give the Id "12345ABC".
                            var vendorId = parts[1]?.TrimStart('0') ?? "";
                            var bankKey = parts[2]?.Trim() ?? "";
                            var accountNumber = parts[3]?.Trim() ?? "";
                            var paymentType = parts[4] ?? "";
                            if (!clientId.Equals(clientID, StringComparison.InvariantCultureIgnoreCase)) {
                                continue;
                            }
                            resultTable.Rows.Add(vendorId + bankKey, vendorId, bankKey, accountNumber, paymentType);
                        }
                    }
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Reads all rows of A053, keeps those whose first field equals clientID ignoring case, and
        /// returns one row per distinct jurisdiction plus tax code.
        /// </summary>
        public DataTable GetTaxJurisdictionCatalog(string clientID) {
            var resultTable = new DataTable();
            resultTable.Columns.Add("Id");
            resultTable.Columns.Add("Jurisdiction");
            resultTable.Columns.Add("TaxCode");

            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand(ReadFunctionName, connection);
                var fields = new DataTable();
                fields.Columns.Add("FIELDNAME");
                fields.Columns.Add("OFFSET");
                fields.Columns.Add("LENGTH");
                // The three FIELDS rows are returned in this order, so parts[1] is the
                // jurisdiction and parts[2] is the tax code.
                fields.Rows.Add("MANDT", 0, 3);
                fields.Rows.Add("TXJCD", 19, 15);
                fields.Rows.Add("MWSKZ", 16, 2);
                cmd.Parameters.Add("QUERY_TABLE", "A053");
                cmd.Parameters.Add("DELIMITER", ";");
                cmd.Parameters.Add("NO_DATA", " ");
                cmd.Parameters.Add("FIELDS", fields);
                var result = cmd.ExecuteDataSet().Tables["DATA"];
                var ids = new HashSet<string>();
                if (result?.Rows?.Count > 0) {
                    foreach (var row in result.Rows) {
                        var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                        if (parts.Length >= 3) {
                            var clientId = parts[0]?.Trim();
                            var jurisdiction = parts[1]?.Trim() ?? "";
                            var taxCode = parts[2]?.Trim() ?? "";
                            // A null client field is treated as a mismatch and the row is skipped.
                            if (!(clientId?.Equals(clientID, StringComparison.InvariantCultureIgnoreCase) ?? false)) {
                                continue;
                            }
                            var id = jurisdiction + taxCode;
                            // The Id is the jurisdiction followed by the tax code. The first row
                            // with a given Id is kept and later rows with the same Id are skipped.
                            if (ids.Contains(id)) {
                                continue;
                            }
                            ids.Add(id);
                            resultTable.Rows.Add(id, jurisdiction, taxCode);
                        }
                    }
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Works in two phases. First it collects every non-empty project definition on one
        /// connection. Then, for each project, it opens a new connection, reloads the
        /// responsible-person and department maps, and reads that project's WBS elements. Each
        /// project therefore costs two full table reads plus the element call.
        /// </summary>
        public DataTable GetWBSCatalog() {
            var selection = new List<string>();
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand("BAPI_PROJECTDEF_GETLIST", connection);
                var reader = cmd.ExecuteReader("PROJECT_DEFINITION_LIST");
                while (reader.Read()) {
                    var projectDefinition = reader.Item.GetString("PROJECT_DEFINITION");
                    if (string.IsNullOrEmpty(projectDefinition)) {
                        continue;
                    }
                    selection.Add(projectDefinition);
                }
            }
            var resultTable = new DataTable();
            resultTable.Columns.Add("Id");
            resultTable.Columns.Add("Name");
            resultTable.Columns.Add("Profit Center");
            resultTable.Columns.Add("Responsible Person");
            resultTable.Columns.Add("Department");
            foreach (var projectDefinition in selection) {
                using (var connection = new SapConnection(this.BuildConnectionParams())) {
                    connection.Open();
                    // Both maps are rebuilt for every project on its own connection. Nothing
                    // carries over from one iteration to the next.
                    var responsiblePersons = GetResponsiblePersons(connection);
                    var allCostCenterDepartments = GetAllCostCenterDepartments(connection);
                    var reader = new SapCommand("BAPI_BUS2054_GETDATA", connection) {
                        Parameters = { { "I_PROJECT_DEFINITION", projectDefinition } }
                    }.ExecuteReader("ET_WBS_ELEMENT");
                    while (reader.Read()) {
                        // Dots are removed from the element, so "P-1000.01.02" becomes
                        // "P-10000102". Elements shorter than 16 characters after removal are
                        // skipped below.
                        var wbsElementStr = reader.Item.GetString("WBS_ELEMENT")?.Replace(".", "");
                        var wbsName = reader.Item.GetString("DESCRIPTION");
                        if (string.IsNullOrEmpty(wbsElementStr) || wbsElementStr.Length < 16) {
                            continue;
                        }
                        // The profit center loses every leading zero and surrounding spaces.
                        var profitCenterStr = TruncateProfitCenterCode(reader.Item.GetString("PROFIT_CTR"));
                        var responsibleNumberStr = reader.Item.GetString("RESPONSIBLE_NO")?.Trim();
                        // The department lookup keys have all leading zeros removed, so the cost
                        // center is stripped of all leading zeros before the lookup as well.
                        var costCenterStr = TruncateCostCenterCode(reader.Item.GetString("RESPSBL_CCTR"))?.Trim().TrimStart('0');
                        // A number with no entry leaves the name null, which is written as an
                        // empty string below. The same holds for the department lookup.
                        responsiblePersons.TryGetValue(responsibleNumberStr, out var responsiblePersonStr);
                        allCostCenterDepartments.TryGetValue(costCenterStr, out var department);
                        resultTable.Rows.Add(wbsElementStr, wbsName ?? "", profitCenterStr ?? "", responsiblePersonStr ?? "", department ?? "");
                    }
                }
            }
            return resultTable;
        }

        /// <summary>
        /// Needs an open connection. It reads PAYMENT_METHODS from the COMPANYDETAIL export after
        /// the call has run, trims it, and returns null when it is blank.
        /// </summary>
        public string GetVendorPaymentMethod(SapConnection connection, string vendorNo, string companyCode) {
            var getDetailCmd = new SapCommand("BAPI_VENDOR_GETDETAIL", connection) {
                Parameters = { { "VENDORNO", vendorNo }, { "COMPANYCODE", companyCode } }
            };
            var ds = getDetailCmd.ExecuteDataSet();
            var companyDetail = getDetailCmd.GetStructure("COMPANYDETAIL");
            var paymentMethodStr = companyDetail["PAYMENT_METHODS"]?.ToString()?.Trim();
            return string.IsNullOrEmpty(paymentMethodStr) ? null : paymentMethodStr;
        }

        /// <summary>
        /// Returns the first non-blank PARTNER_BK of the BANKDETAIL rows, in returned order, or
        /// null when there is none. Blank entries are passed over, so a later row can supply the
        /// value.
        /// </summary>
        public string GetVendorPartnerBank(SapConnection connection, string vendorNo, string companyCode) {
            var cmd = new SapCommand("BAPI_VENDOR_GETDETAIL", connection);
            cmd.Parameters.Add("VENDORNO", vendorNo);
            cmd.Parameters.Add("COMPANYCODE", companyCode);
            var ds = cmd.ExecuteDataSet();
            var bankTb = ds.Tables["BANKDETAIL"];
            foreach (DataRow row in bankTb.Rows) {
                var partnerBank = row["PARTNER_BK"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(partnerBank)) {
                    return partnerBank;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads LFB1 for one vendor and returns the QSSKZ value of the first row whose vendor
        /// field equals vendorNo exactly, ignoring case. The comparison uses the raw field, so
        /// vendorNo must be in stored form; the posting methods pass the result of
        /// NormalizeVendorCode. Returns "" for blank input or when nothing matches. The returned
        /// value is not trimmed.
        /// </summary>
        public string GetVendorWTaxCode(SapConnection connection, string vendorNo) {
            if (string.IsNullOrWhiteSpace(vendorNo)) {
                return "";
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("LIFNR");
            fields.Rows.Add("QSSKZ");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            // The WHERE text puts the value in single quotes. EscapeQueryValue doubles each quote
            // inside it, so O'Neil is sent as O''Neil.
            options.Rows.Add("LIFNR = '" + EscapeQueryValue(vendorNo) + "'");
            cmd.Parameters.Add("QUERY_TABLE", "LFB1");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 2) {
                        if (parts[0].Equals(vendorNo, StringComparison.InvariantCultureIgnoreCase)) {
                            return parts[1];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The OPTIONS table is empty, so every LFB1 row is read. Keys lose all leading zeros
        /// ("0000012345" becomes "12345"). When a vendor appears on several rows, the first row's
        /// terms are kept and later rows are ignored.
        /// </summary>
        public Dictionary<string, string> GetAllVendorPaymentTerms(SapConnection connection) {
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("LIFNR");
            fields.Rows.Add("ZTERM");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            cmd.Parameters.Add("QUERY_TABLE", "LFB1");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            var cache = new Dictionary<string, string>();
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 2) {
                        var vendorId = parts[0]?.Trim().TrimStart('0') ?? "";
                        var paymentTerms = parts[1]?.Trim() ?? "";
                        if (!cache.ContainsKey(vendorId)) {
                            cache[vendorId] = paymentTerms;
                        }
                    }
                }
            }
            return cache;
        }

        /// <summary>
        /// Reads every CSKS row for KOSTL and ABTEI. The map goes from the cost center with leading
        /// zeros removed to its trimmed department. The first row per cost center wins.
        /// </summary>
        public Dictionary<string, string> GetAllCostCenterDepartments(SapConnection connection) {
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("KOSTL");
            fields.Rows.Add("ABTEI");
            cmd.Parameters.Add("QUERY_TABLE", "CSKS");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            var cache = new Dictionary<string, string>();
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 2) {
                        var costCenterId = parts[0]?.Trim().TrimStart('0') ?? "";
                        var department = parts[1]?.Trim() ?? "";
                        if (!cache.ContainsKey(costCenterId)) {
                            cache[costCenterId] = department;
                        }
                    }
                }
            }
            return cache;
        }

        /// <summary>
        /// Same read as GetVendorWTaxCode but returns ZTERM. The posting methods use it when
        /// neither the invoice nor its vendor data supplies payment terms. Returns "" for blank
        /// input or no match.
        /// </summary>
        public string GetVendorPaymentTerms(SapConnection connection, string vendorNo) {
            if (string.IsNullOrWhiteSpace(vendorNo)) {
                return "";
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("LIFNR");
            fields.Rows.Add("ZTERM");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add("LIFNR = '" + EscapeQueryValue(vendorNo) + "'");
            cmd.Parameters.Add("QUERY_TABLE", "LFB1");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 2) {
                        if (parts[0].Equals(vendorNo, StringComparison.InvariantCultureIgnoreCase)) {
                            return parts[1];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Payment status of one accounting document. CompanyCode and DocumentNumber come from the
        /// first row read. The clearing fields and Amount come from the first vendor credit line
        /// and stay null when there is none.
        /// </summary>
        public class PaymentStatusInfo {
            public string CompanyCode { get; set; }
            public string DocumentNumber { get; set; }
            public DateTime? ClearingDate { get; set; }
            public DateTime? ClearingEntryDate { get; set; }
            public string ClearingDocument { get; internal set; }
            public decimal? Amount { get; internal set; }
        }

        /// <summary>
        /// A blank document number returns null without connecting to SAP.
        /// </summary>
        public PaymentStatusInfo CheckPaymentStatus(string docNumberToCheck, string companyCode) {
            if (string.IsNullOrWhiteSpace(docNumberToCheck)) {
                return null;
            }
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                return CheckPaymentStatus(connection, docNumberToCheck, companyCode);
            }
        }

        /// <summary>
        /// Reads the BSEG lines of one document in one company code. The document number is padded
        /// to 10 digits, so "51000123" is sent as "0051000123". Returns null when no line has all
        /// nine fields.
        /// </summary>
        private PaymentStatusInfo CheckPaymentStatus(SapConnection connection, string docNumberToCheck, string companyCode) {
            try {
                var cmd = new SapCommand(ReadFunctionName, connection);
                var fields = new DataTable();
                fields.Columns.Add("FIELDNAME");
                fields.Rows.Add("BUKRS"); // Company code
                fields.Rows.Add("BELNR"); // Document NUmber
                fields.Rows.Add("AUGDT"); // Clearing date
                fields.Rows.Add("AUGCP"); // Clearing entry date
                fields.Rows.Add("AUGBL"); // Clearing document
                fields.Rows.Add("KOART"); // Account type
                fields.Rows.Add("SHKZG"); // Debit/Credit Indicator
                fields.Rows.Add("LIFNR"); // Vendor account number
                fields.Rows.Add("WRBTR"); // Amount in document currency

                var options = new DataTable();
                options.Columns.Add("TEXT");
                options.Rows.Add("BELNR = '" + EscapeQueryValue(NormalizeAccountDocNumber(docNumberToCheck)) + "' AND BUKRS = '" + EscapeQueryValue(companyCode) + "' ");

                cmd.Parameters.Add("QUERY_TABLE", "BSEG");
                cmd.Parameters.Add("DELIMITER", ";");
                cmd.Parameters.Add("NO_DATA", " ");
                cmd.Parameters.Add("FIELDS", fields);
                cmd.Parameters.Add("OPTIONS", options);
                var result = cmd.ExecuteDataSet().Tables["DATA"];
                PaymentStatusInfo paymentInfo = null;
                if (result?.Rows?.Count > 0) {
                    foreach (var row in result.Rows) {
                        var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                        if (parts != null && parts.Length >= 9) {
                            // The info object is created from the first complete line even when
                            // that line is not a vendor credit line. When no line passes the
                            // filters below, the result holds only company code and document
                            // number.
                            if (paymentInfo == null) {
                                paymentInfo = new PaymentStatusInfo {
                                    CompanyCode = parts[0],
                                    DocumentNumber = parts[1]
                                };
                            }
                            var accountType = parts[5]?.Trim();
                            if (accountType != "K") // Vendor
                                continue;
                            var debitCreditIndicator = parts[6]?.Trim();
                            if (debitCreditIndicator != "H") // Credit indicator of document currency
                                continue;
                            if (string.IsNullOrEmpty(parts[7])) // Vendor is empty
                                continue;

                            DateTime parsedClearingDate;
                            // Dates are parsed as yyyyMMdd. A value that does not parse, such as
                            // "00000000", leaves the property null.
                            if (DateTime.TryParseExact(parts[2], "yyyyMMdd", null, DateTimeStyles.None, out parsedClearingDate)) {
                                paymentInfo.ClearingDate = parsedClearingDate;
                            }
                            if (DateTime.TryParseExact(parts[3], "yyyyMMdd", null, DateTimeStyles.None, out parsedClearingDate)) {
                                paymentInfo.ClearingEntryDate = parsedClearingDate;
                            }
                            if (!string.IsNullOrEmpty(parts[4])) {
                                paymentInfo.ClearingDocument = parts[4];
                            }
                            // The amount is parsed with en-US rules, so "1,234.50" gives 1234.50.
                            // Whether or not it parses, the loop stops at this first qualifying
                            // line; a failed parse leaves Amount null.
                            if (!decimal.TryParse(parts[8], NumberStyles.Any, new CultureInfo("en-US"), out var parsedAmount)) {
                                break;
                            }
                            paymentInfo.Amount = parsedAmount;
                            break;
                        }
                    }
                }
                return paymentInfo;
            } catch (Exception ex) {
                // Every failure is rethrown as a new exception carrying the whole message chain as
                // text. The original exception is not attached as inner.
                throw new Exception("Check payment status failed:\n" + ExtractMessage(ex));
            }
        }

        /// <summary>
        /// Builds one input row per invoice item. POSNR is the 1-based position, the tax code comes
        /// from the invoice, and the currency is fixed to "USD". The jurisdiction is the item's
        /// own, or the invoice default when that is blank. Each output row is mapped back to the
        /// item at position POSNR - 1.
        /// </summary>
        private List<SAPTaxResult> CALCULATE_TAXES_NET(SapConnection connection, SAPInvoice invoice) {
            var table = new DataTable();
            table.Columns.Add("POSNR");
            table.Columns.Add("BUKRS");
            table.Columns.Add("MWSKZ");
            table.Columns.Add("TXJCD");
            table.Columns.Add("WAERS");
            table.Columns.Add("WRBTR");
            for (var i = 0; i < invoice.Items.Count; i++) {
                var item = invoice.Items[i];
                // Can cost up to three table reads per item. See GetItemJurisdiction for the order
                // of the lookups.
                string itemJurisdiction = GetItemJurisdiction(connection, item);
                table.Rows.Add((i + 1).ToString(), invoice.CompanyCode, invoice.TaxCode, string.IsNullOrWhiteSpace(itemJurisdiction) ? invoice.TaxJurisdiction ?? "" : itemJurisdiction, "USD", item.Total);
            }
            var cmd = new SapCommand("CALCULATE_TAXES_NET", connection) {
                Parameters = { { "TAX_ITEM_IN", table } }
            };
            var ds = cmd.ExecuteDataSet();
            var output = new List<SAPTaxResult>();
            foreach (DataRow row in ds.Tables["TAX_ITEM_OUT"]?.Rows) {
                var condKey = row["KSCHL"]?.ToString()?.Trim();
                var acctKey = row["KTOSL"]?.ToString()?.Trim();
                var jurisdiction = row["TXJCD"]?.ToString()?.Trim();
                var jurisdictionDeep = row["TXJCD_DEEP"]?.ToString()?.Trim();
                var taxAmount = Convert.ToDecimal(row["FWSTE"]);
                var taxBase = Convert.ToDecimal(row["WRBTR"]);
                var taxRate = Convert.ToDecimal(row["MSATZ"]);
                // POSNR "000002" parses as 2 and maps to Items[1].ItemNo. Rows whose POSNR is not
                // an integer are dropped.
                if (int.TryParse(row["POSNR"]?.ToString()?.Trim(), out var index)) {
                    output.Add(new SAPTaxResult {
                        COND_KEY = condKey,
                        ACCT_KEY = acctKey,
                        TaxJurisdiction = jurisdiction,
                        TaxJurisdictionDeep = jurisdictionDeep,
                        TaxAmount = taxAmount,
                        TaxBase = taxBase,
                        TaxRate = taxRate,
                        ItemNo = invoice.Items[index - 1].ItemNo
                    });
                }
            }
            return output;
        }

        /// <summary>
        /// Tries in order: the jurisdiction of the item's cost center; the jurisdiction stored on
        /// its WBS element; the jurisdiction of the cost center found on that WBS element. Returns
        /// "" when all three are blank. For example, an item with only a WBS element whose own
        /// jurisdiction is blank falls back to the WBS element's cost center.
        /// </summary>
        private string GetItemJurisdiction(SapConnection connection, SAPInvoiceItem item) {
            string costCenter = !string.IsNullOrWhiteSpace(item.CostCenterId) ? GetTaxJurByCostCenter(connection, item.CostCenterId) : null;
            if (!string.IsNullOrWhiteSpace(costCenter)) {
                return costCenter;
            }
            var wbs = !string.IsNullOrWhiteSpace(item.WBSElementId) ? GetTaxJurAndCostCenterByWBS(connection, item.WBSElementId) : null;
            if (!string.IsNullOrWhiteSpace(wbs?.Item1)) {
                return wbs.Item1;
            }
            // With no WBS result the cost center is "", and GetTaxJurByCostCenter returns "" for
            // that without a call.
            return GetTaxJurByCostCenter(connection, wbs?.Item2 ?? "") ?? "";
        }

        /// <summary>
        /// Reads PRPS by the external WBS id in POSID and returns (TXJCD, FKSTL) from the first row
        /// with three parts. The values are not trimmed. Returns null for blank input or no row.
        /// </summary>
        private Tuple<string, string> GetTaxJurAndCostCenterByWBS(SapConnection connection, string wbsElementId) {
            if (string.IsNullOrWhiteSpace(wbsElementId)) {
                return null;
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("PSPNR");
            fields.Rows.Add("TXJCD");
            fields.Rows.Add("FKSTL");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add("POSID = '" + EscapeQueryValue(wbsElementId) + "'");
            cmd.Parameters.Add("QUERY_TABLE", "PRPS");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet()?.Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 3) {
                        return Tuple.Create(parts[1], parts[2]);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The cost center is padded to 10 digits ("4711" becomes "0000004711"). Only a row whose
        /// controlling area is "CLNG" yields a jurisdiction; rows of other areas are passed over.
        /// Returns "" when there is no match.
        /// </summary>
        private string GetTaxJurByCostCenter(SapConnection connection, string costCenter) {
            if (string.IsNullOrWhiteSpace(costCenter)) {
                return "";
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("KOKRS");
            fields.Rows.Add("KOSTL");
            fields.Rows.Add("TXJCD");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add("KOSTL = '" + EscapeQueryValue(NormalizeCostCenterCode(costCenter)) + "'");
            cmd.Parameters.Add("QUERY_TABLE", "CSKS");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet()?.Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 3) {
                        if (parts[0]?.Trim()?.ToString() == "CLNG") {
                            return parts[2];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Converts an external WBS string to the value returned in OUTPUT by the conversion
        /// function. Returns "" for blank input or a null output. The result is the number used in
        /// the plan-group range check and as WBS_ELEM in the purchase-order posting.
        /// </summary>
        private string GetWBSId(SapConnection connection, string wbsString) {
            if (string.IsNullOrWhiteSpace(wbsString)) {
                return "";
            }
            var cmd = new SapCommand("ZCONVERSION_EXIT_ABPSP_INPUT", connection) {
                Parameters = { { "INPUT", wbsString } }
            };
            cmd.ExecuteDataSet();
            return cmd.GetValue("OUTPUT")?.ToString() ?? "";
        }

        /// <summary>
        /// Reads all of TCJ04 with no FIELDS list, split by '|'. parts[1] becomes the key and the
        /// trimmed parts[2] the name, and the first part is ignored. When a key repeats, the later
        /// row overwrites the earlier one. Rows with a blank key are skipped.
        /// </summary>
        public Dictionary<string, string> GetResponsiblePersons(SapConnection connection) {
            var result = new Dictionary<string, string>();
            var cmd = new SapCommand(ReadFunctionName, connection) {
                Parameters = {
                    { "QUERY_TABLE", "TCJ04" },
                    { "DELIMITER", "|" }
                }
            };
            var reader = cmd.ExecuteReader("DATA");
            while (reader.Read()) {
                var wa = reader.Item.GetString("WA");
                if (!string.IsNullOrEmpty(wa)) {
                    var parts = wa.Split("|".ToCharArray());
                    if (parts.Length >= 3) {
                        var person = parts[1]?.Trim();
                        if (!string.IsNullOrEmpty(person)) {
                            result[person] = parts[2]?.Trim() ?? "";
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends all given elements in one call. The Id has its dots removed, and ResponsibleNo is
        /// kept untrimmed, with "" for null.
        /// </summary>
        public DataTable FindWBSResponsiblePersons(string[] wbsElements) {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var resultTable = new DataTable();
                resultTable.Columns.Add("Id");
                resultTable.Columns.Add("ResponsibleNo");
                var selopTab = new DataTable();
                selopTab.Columns.Add("WBS_ELEMENT");
                foreach (string wbs in wbsElements) {
                    selopTab.Rows.Add(wbs);
                }
                var reader = new SapCommand("BAPI_BUS2054_GETDATA", connection) {
                    Parameters = { { "IT_WBS_ELEMENT", selopTab } }
                }.ExecuteReader("ET_WBS_ELEMENT");
                while (reader.Read()) {
                    var wbs = reader.Item.GetString("WBS_ELEMENT")?.Replace(".", "");
                    var responsibleNumber = reader.Item.GetString("RESPONSIBLE_NO");
                    if (!string.IsNullOrEmpty(wbs)) {
                        resultTable.Rows.Add(wbs, responsibleNumber ?? "");
                    }
                }
                return resultTable;
            }
        }

        /// <summary>
        /// Returns the trimmed RESPONSIBLE_NO of the first returned element, or null when the call
        /// returns no rows.
        /// </summary>
        public string FindWBSResponsiblePerson(SapConnection connection, string wbsElement) {
            var selopTab = new DataTable();
            selopTab.Columns.Add("WBS_ELEMENT");
            selopTab.Rows.Add(wbsElement);
            var reader = new SapCommand("BAPI_BUS2054_GETDATA", connection) {
                Parameters = { { "IT_WBS_ELEMENT", selopTab } }
            }.ExecuteReader("ET_WBS_ELEMENT");
            while (reader.Read()) {
                return reader.Item.GetString("RESPONSIBLE_NO")?.Trim();
            }
            return null;
        }

        /// <summary>
        /// Reads PERSON_IN_CHARGE from the cost center detail and returns it trimmed, or null when
        /// blank. The cost center is sent as given, so callers pass it padded.
        /// </summary>
        public string FindCostCenterBudgetOwner(SapConnection connection, string controllingArea, string costCenter) {
            var cmd = new SapCommand("BAPI_COSTCENTER_GETDETAIL1", connection) {
                Parameters = {
                    { "CONTROLLINGAREA", controllingArea },
                    { "COSTCENTER", costCenter }
                }
            };
            var ds = cmd.ExecuteDataSet();
            var costCenterDetail = cmd.GetStructure("COSTCENTERDETAIL");
            var personInChargeStr = costCenterDetail["PERSON_IN_CHARGE"]?.ToString()?.Trim();
            return string.IsNullOrEmpty(personInChargeStr) ? null : personInChargeStr;
        }

        /// <summary>
        /// Returns the profit center of the cost center with all leading zeros removed, or null
        /// when that leaves nothing.
        /// </summary>
        public string FindCostCenterProfitCenter(SapConnection connection, string controllingArea, string costCenter) {
            var cmd = new SapCommand("BAPI_COSTCENTER_GETDETAIL1", connection) {
                Parameters = {
                    { "CONTROLLINGAREA", controllingArea },
                    { "COSTCENTER", costCenter }
                }
            };
            var ds = cmd.ExecuteDataSet();
            var costCenterDetail = cmd.GetStructure("COSTCENTERDETAIL");
            var profitCenter = TruncateProfitCenterCode(costCenterDetail["PROFIT_CTR"]?.ToString());
            return string.IsNullOrEmpty(profitCenter) ? null : profitCenter;
        }

        /// <summary>
        /// One detail call gives all three values. The budget owner and department are trimmed, and
        /// the profit center loses its leading zeros. Any of them can be empty or null, and this
        /// method does not replace them with null the way the two single-value methods do.
        /// </summary>
        private CostCenterAdditionalInfo FindCostCenterAdditionalInfo(SapConnection connection, string controllingArea, string costCenter) {
            var cmd = new SapCommand("BAPI_COSTCENTER_GETDETAIL1", connection) {
                Parameters = {{ "CONTROLLINGAREA", controllingArea }, { "COSTCENTER", costCenter }}
            };
            var result = cmd.ExecuteDataSet();
            var costCenterDetail = cmd.GetStructure("COSTCENTERDETAIL");
            var budgetOwnerName = costCenterDetail["PERSON_IN_CHARGE"]?.ToString()?.Trim();
            var profitCenter = TruncateProfitCenterCode(costCenterDetail["PROFIT_CTR"]?.ToString());
            var department = costCenterDetail["DEPARTMENT"]?.ToString()?.Trim();
            return new CostCenterAdditionalInfo {
                BudgetOwner = budgetOwnerName,
                ProfitCenter = profitCenter,
                Department = department
            };
        }

        /// <summary>
        /// Public entry that opens its own connection for the settlement-rule lookup.
        /// </summary>
        public CostCenterInfo[] FindCostCenterInCOBRB(string orderNumber) {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                return FindCostCenterInCOBRB(connection, orderNumber);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null or empty order number.
        /// </summary>
        private CostCenterInfo[] FindCostCenterInCOBRB(SapConnection connection, string orderNumber) {
            if (string.IsNullOrEmpty(orderNumber)) {
                throw new ArgumentNullException(nameof(orderNumber));
            }
            // Builds the order object number: "OR" followed by the order number zero-padded to
            // 12 digits. For example, "4711" becomes "OR000000004711". Inputs of 14 characters
            // or more are used as is.
            var objectNumber = orderNumber.Length >= 14 ? orderNumber : "OR" + NormalizeOrderId(orderNumber);
            var options = new DataTable();
            options.Columns.Add("TEXT");
            // LIKE is sent with the literal object number. No wildcard is added here.
            options.Rows.Add("OBJNR LIKE '" + EscapeQueryValue(objectNumber) + "'");
            // No FIELDS list is sent, so all columns come back. The FIELDS table in the result
            // gives their order, which is how the KOKRS and KOSTL positions are found.
            var resultSet = new SapCommand(ReadFunctionName, connection) {
                Parameters = { { "QUERY_TABLE", "COBRB" }, { "DELIMITER", "|" }, { "OPTIONS", options } }
            }.ExecuteDataSet();
            var fieldsTable = resultSet.Tables["FIELDS"];
            // Throws when the result does not list the column. See FindFieldIndex.
            int controllingAreaFieldIndex = FindFieldIndex(fieldsTable, "KOKRS");
            int costCenterIdFieldIndex = FindFieldIndex(fieldsTable, "KOSTL");
            var costCenters = new List<CostCenterInfo>();
            foreach (DataRow row in resultSet.Tables["DATA"].Rows) {
                // Values are split by '|' and not trimmed. A row too short for either index gives
                // null and is skipped below.
                var rowParts = row["WA"]?.ToString().Split("|".ToCharArray());
                string controllingAreaValue = (rowParts != null && rowParts.Length > controllingAreaFieldIndex) ? rowParts[controllingAreaFieldIndex] : null;
                string costCenterValue = (rowParts != null && rowParts.Length > costCenterIdFieldIndex) ? rowParts[costCenterIdFieldIndex] : null;
                if (string.IsNullOrEmpty(controllingAreaValue) || string.IsNullOrEmpty(costCenterValue)) {
                    continue;
                }
                // A controlling area and cost center pair that was already collected is skipped,
                // so each pair appears once. The check scans the list.
                if (costCenters.Any(m => m.ControllingArea == controllingAreaValue && m.CostCenter == costCenterValue)) {
                    continue;
                }
                costCenters.Add(new CostCenterInfo { ControllingArea = controllingAreaValue, 
                    CostCenter = costCenterValue });
            }
            return costCenters.ToArray();
        }

        /// <summary>
        /// Returns the position of the FIELDS row whose FIELDNAME matches, ignoring case. That
        /// position equals the index of the value in a split WA line.
        /// </summary>
        private int FindFieldIndex(DataTable fieldsTable, string name) {
            for (int i = 0; i < fieldsTable.Rows.Count; i++) {
                if (string.Equals(fieldsTable.Rows[i]["FIELDNAME"].ToString(), name, StringComparison.CurrentCultureIgnoreCase)) {
                    return i;
                }
            }
            throw new Exception($"Field '{name}' not found in fields table");
        }

        /// <summary>
        /// For each company code in the semicolon list it reads the cost center list, then makes
        /// one detail call per cost center for profit center, budget owner and department. A list
        /// of N cost centers costs N extra calls on the same connection.
        /// </summary>
        public DataTable GetCostCenterCatalog(string compCodes) {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var resultTable = new DataTable();
                resultTable.Columns.Add("ItemId");
                resultTable.Columns.Add("Id");
                resultTable.Columns.Add("Name");
                resultTable.Columns.Add("Profit Center");
                resultTable.Columns.Add("Responsible Person");
                resultTable.Columns.Add("Department");
                resultTable.Columns.Add("Company Code");
                foreach (string compCode in ExtractMultipleValues(compCodes)) {
                    var reader = new SapCommand("BAPI_COSTCENTER_GETLIST", connection) {
                        Parameters = { { "COMPANYCODE", compCode ?? "" } }
                    }.ExecuteReader("COSTCENTER_LIST");
                    while (reader.Read()) {
                        var controllingArea = reader.Item.GetString("CO_AREA");
                        var costCenterStr = reader.Item.GetString("COSTCENTER");
                        var nameStr = reader.Item.GetString("COCNTR_TXT");
                        if (string.IsNullOrEmpty(costCenterStr)) {
                            continue;
                        }
                        var additionalInfo = FindCostCenterAdditionalInfo(connection, controllingArea, costCenterStr);
                        // Only one leading "0000" is removed ("0000004711" gives "004711"), while
                        // the profit center below loses all leading zeros.
                        var costCenterIdStr = TruncateCostCenterCode(costCenterStr);
                        // ItemId is "company-costcenter", or null when the company code is empty.
                        resultTable.Rows.Add(MultiComponentId(compCode, costCenterIdStr), costCenterIdStr, 
                            nameStr ?? "", TruncateProfitCenterCode(additionalInfo?.ProfitCenter ?? ""),
                            additionalInfo?.BudgetOwner ?? "", additionalInfo?.Department, compCode);
                    }
                }
                return resultTable;
            }
        }
        /// <summary>
        /// Returns the raw data set of the invoice list call, with both document flags set.
        /// </summary>
        public DataSet GetInvoices() {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand("BAPI_INCOMINGINVOICE_GETLIST", connection) {
                    Parameters = {
                        { "TM_DOCUMENTS", "X" },
                        { "ERP_DOCUMENTS", "X" }
                    }
                };
                return cmd.ExecuteDataSet();
            }
        }

        /// <summary>
        /// Lists cost centers of controlling area "CLNG" only and returns the raw data set.
        /// </summary>
        public DataSet GetCostCenters() {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand("BAPI_COSTCENTER_GETLIST", connection) {
                    Parameters = {
                        { "CONTROLLINGAREA", "CLNG" }
                    }
                };
                return cmd.ExecuteDataSet();
            }
        }

        /// <summary>
        /// Returns the CONTROLLINGAREAID export for the company code, or null. A null code is sent
        /// as "".
        /// </summary>
        public string GetControllingArea(string compCode) {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand("BAPI_CONTROLLINGAREA_FIND", connection) {
                    Parameters = { { "COMPANYCODEID", compCode ?? "" } }
                };
                cmd.ExecuteRfcTables();
                return cmd.GetValue("CONTROLLINGAREAID")?.ToString();
            }
        }

        /// <summary>
        /// Lists cost elements of a controlling area. Rows without an element number are skipped,
        /// and a null name or description becomes "".
        /// </summary>
        public DataTable GetCostElements(string controllingArea) {
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var resultTable = new DataTable();
                resultTable.Columns.Add("Id");
                resultTable.Columns.Add("Name");
                resultTable.Columns.Add("Description");
                var reader = new SapCommand("BAPI_COSTELEM_GETLIST", connection) {
                    Parameters = { { "COAREA", controllingArea ?? "" } }
                }.ExecuteReader("COSTELEMENTLIST");
                while (reader.Read()) {
                    var costElement = reader.Item.GetString("COST_ELEM");
                    var name = reader.Item.GetString("NAME");
                    var description = reader.Item.GetString("DESCRIPT");
                    if (string.IsNullOrEmpty(costElement)) {
                        continue;
                    }
                    resultTable.Rows.Add(costElement, name ?? "", description ?? "");
                }
                return resultTable;
            }
        }

        /// <summary>
        /// A null PO number gives an empty list without a call. An empty string still queries with
        /// EBELN = ''.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialDocumentItemsByPO(SapConnection connection, string poNo) {
            if (poNo == null) {
                return new List<SAP_MaterialDocumentItem>();
            }
            return GetMaterialDocumentItemsQuery(connection, "EBELN = '" + EscapeQueryValue(poNo) + "'");
        }

        /// <summary>
        /// Same as the PO variant but filters on the material document number in BELNR.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialDocumentItemsByGR(SapConnection connection, string grNo) {
            if (grNo == null) {
                return new List<SAP_MaterialDocumentItem>();
            }
            return GetMaterialDocumentItemsQuery(connection, "BELNR = '" + EscapeQueryValue(grNo) + "'");
        }

        /// <summary>
        /// Reads EKBE with the given WHERE text. A blank query adds no OPTIONS row, which reads the
        /// whole table. A row is kept only when it splits into at least as many parts as there are
        /// FIELDS rows (11). Ids lose their leading zeros. Amount and quantity are parsed with the
        /// current culture and fall back to zero. IsCredit is true for indicator "H", and EventType
        /// is null when it is not an integer.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialDocumentItemsQuery(SapConnection connection, string query) {
            var docItems = new List<SAP_MaterialDocumentItem>();
            if (query == null) {
                return docItems;
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("EBELN"); // Purchasing Document Number
            fields.Rows.Add("EBELP"); // Item Number of Purchasing Document
            fields.Rows.Add("BELNR"); // Number of Material Document
            fields.Rows.Add("GJAHR"); // Material Document Year
            fields.Rows.Add("BUZEI"); // Item in Material Document
            fields.Rows.Add("LFBNR"); // Document no. of a reference document		
            fields.Rows.Add("LFPOS"); // Item of a Reference Document		
            fields.Rows.Add("WRBTR"); // Amount in document currency		
            fields.Rows.Add("MENGE"); // Quantity	
            fields.Rows.Add("SHKZG"); // Debit/Credit Indicator	
            fields.Rows.Add("VGABE"); // Transaction/event type
            var options = new DataTable();
            options.Columns.Add("TEXT");
            if (!string.IsNullOrWhiteSpace(query)) {
                options.Rows.Add(query);
            }
            cmd.Parameters.Add("QUERY_TABLE", "EKBE");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    // A null split result compares as false, so that row is skipped.
                    if (parts?.Length >= fields.Rows.Count) {
                        docItems.Add(new SAP_MaterialDocumentItem {
                            PO = parts[0]?.TrimStart('0') ?? "",
                            POItem = parts[1]?.TrimStart('0') ?? "",
                            MatDocNo = parts[2]?.TrimStart('0') ?? "",
                            MatDocYear = parts[3]?.TrimStart('0') ?? "",
                            MatDocItem = parts[4]?.TrimStart('0') ?? "",
                            ServiceEnterySheet = parts[5]?.TrimStart('0') ?? "",
                            ServiceEnteryItem = parts[6]?.TrimStart('0') ?? "",
                            Amount = decimal.TryParse(parts[7]?.Trim() ?? "", out decimal amount) ? amount : decimal.Zero,
                            Quantity = decimal.TryParse(parts[8]?.Trim() ?? "", out decimal quantity) ? quantity : decimal.Zero,
                            IsCredit = (parts[9]?.Trim() == "H"), // Debit/Credit Indicator						 	
                            EventType = int.TryParse(parts[10]?.Trim(), out int eventType) ? eventType : default(int?),
                        });
                    }
                }
            }
            return docItems;
        }

        /// <summary>
        /// Items with a blank ItemNo get "#1", "#2" and so on, counting only the blank ones. Items
        /// "10", "", "" become "10", "#1", "#2". Tax results and fund checks are matched on ItemNo,
        /// so each item needs a value.
        /// </summary>
        private void UpdateLineNoForEmptyLines(SAPInvoice invoice) {
            var newLineNo = 1;
            if (invoice?.Items != null) {
                foreach (var item in invoice.Items) {
                    if (string.IsNullOrWhiteSpace(item.ItemNo)) {
                        item.ItemNo = $"#{newLineNo++}";
                    }
                }
            }
        }

        /// <summary>
        /// Errors and Messages are null when empty. NoFundsAvailable is only set by the funds check
        /// of the purchase-order path.
        /// </summary>
        public class PostInvoiceResult {
            public bool NoFundsAvailable { get; set; }
            public string[] Errors { get; set; }
            public string[] Messages { get; set; }
            public string DocumentNumber { get; set; }
        }

        public class GetPurchaseOrderResult {
            public SAP_PurchaseOrder PurchaseOrder { get; set; }
            public string[] Errors { get; set; }
        }

        /// <summary>
        /// Changes the invoice passed in. A purchase-order invoice with a negative total is made
        /// positive and posted with isCreditMemo true: a total of -150 becomes 150. Other invoices
        /// go to the ledger path, where the sign decides between KR and KG.
        /// </summary>
        public PostInvoiceResult PostInvoice(SAPInvoice invoice) {
            UpdateLineNoForEmptyLines(invoice);
            if (BuildDocumentType(invoice) == "RE") {
                if (invoice.Total >= 0) {
                    return PostInvoice_RE(invoice, false);
                }
                PrepareForCreditMemo(invoice);
                return PostInvoice_RE(invoice, true);
            }
            return PostInvoice_KRKG(invoice);
        }

        /// <summary>
        /// Replaces tax, freight, total and every item quantity, amount and total with their
        /// absolute values, on the caller's objects.
        /// </summary>
        private void PrepareForCreditMemo(SAPInvoice invoice) {
            invoice.Tax = Math.Abs(invoice.Tax);
            invoice.Freight = Math.Abs(invoice.Freight);
            invoice.Total = Math.Abs(invoice.Total);
            foreach (var item in invoice.Items) {
                item.Qty = Math.Abs(item.Qty);
                item.Amount = Math.Abs(item.Amount);
                item.Total = Math.Abs(item.Total);
            }
        }

        /// <summary>
        /// Any non-blank PO number gives "RE". Otherwise a total of zero or more gives "KR" and a
        /// negative total gives "KG".
        /// </summary>
        private static string BuildDocumentType(SAPInvoice invoice) {
            if (!string.IsNullOrWhiteSpace(invoice.PONumber)) {
                return "RE";
            }
            return invoice.Total >= 0 ? "KR" : "KG";
        }

        /// <summary>
        /// Runs both duplicate checks on their own. Every failure, including "Duplicate document
        /// found", is written to the console and raised to the caller.
        /// </summary>
        public void CheckInvoiceDeduplication(SAPInvoice invoice) {
            if (invoice == null) {
                throw new ArgumentNullException(nameof(invoice));
            }
            try {
                var userName = _settings.UserLogin;
                var connectionParams = this.BuildConnectionParams();
                using (var connection = new SapConnection(connectionParams)) {
                    connection.Open();
                    // The session brackets both checks. Each check throws on a duplicate or a
                    // failure, which goes to the catch below.
                    var sapSession = new SapSession(connection);
                    sapSession.StartSession();
                    RunSAPDuplicationCheck(connection, invoice);
                    RunSAPZMRMDuplicationCheck(connection, invoice);
                    sapSession.EndSession();
                }
            } catch (Exception ex) {
                Console.WriteLine("Caught exception:\r\n" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Posts with BAPI_ACC_DOCUMENT_POST. ITEMNO_ACC 1 is the payable line with negative
        /// amounts. Then each invoice item gets one GL line and, when tax is positive, one tax line
        /// per tax condition. ITEMNO_ACC runs without gaps across GL and tax lines and links the
        /// currency rows to them.
        /// </summary>
        public PostInvoiceResult PostInvoice_KRKG(SAPInvoice invoice) {
            if (invoice == null) {
                throw new ArgumentNullException(nameof(invoice));
            }
            var userName = _settings.UserLogin;
            var connectionParams = this.BuildConnectionParams();
            using (var connection = new SapConnection(connectionParams)) {
                connection.Open();
                string normVendorId = NormalizeVendorCode(invoice.VendorId);
                // The withholding code is read up front but goes into the payable line only when
                // invoice tax is positive.
                string whtTaxCode = GetVendorWTaxCode(connection, normVendorId);
                string vendorBank = invoice.VendorBankType;
                // noTax holds only when the tax is at most 0.001, the code is "I0" and there is no
                // jurisdiction. The payable and GL lines then carry a blank tax code.
                var noTax = Math.Abs(invoice.Tax) <= 0.001m && invoice.TaxCode.Equals("I0", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrWhiteSpace(invoice.TaxJurisdiction);
                // Tax conditions and rates are calculated only for a positive tax. Otherwise the
                // list is empty and no tax lines are built.
                var taxResults = (invoice.Tax > 0) ? CALCULATE_TAXES_NET(connection, invoice) : new List<SAPTaxResult>();

                var sapSession = new SapSession(connection);
                var headerTable = new Dictionary<string, object> {
                    { "USERNAME", userName },
                    { "HEADER_TXT", invoice.Description ?? "" },
                    { "COMP_CODE", invoice.CompanyCode ?? string.Empty },
                    { "PSTNG_DATE", invoice.PostingDate },
                    { "DOC_DATE", invoice.InvoiceDate ?? "" },
                    { "DOC_TYPE", BuildDocumentType(invoice) },
                    { "REF_DOC_NO", invoice.InvoiceNumber ?? "" }
                };
                var accountPayable = new DataTable();
                accountPayable.Columns.Add("ITEMNO_ACC");
                accountPayable.Columns.Add("VENDOR_NO");
                accountPayable.Columns.Add("COMP_CODE");
                accountPayable.Columns.Add("ITEM_TEXT");
                accountPayable.Columns.Add("PARTNER_BK");
                accountPayable.Columns.Add("TAX_CODE");
                accountPayable.Columns.Add("PMNTTRMS");
                accountPayable.Columns.Add("BLINE_DATE");
                accountPayable.Columns.Add("W_TAX_CODE");
                var accountGL = new DataTable();
                accountGL.Columns.Add("ITEMNO_ACC");
                accountGL.Columns.Add("COMP_CODE");
                accountGL.Columns.Add("GL_ACCOUNT");
                accountGL.Columns.Add("ITEM_TEXT");
                accountGL.Columns.Add("COSTCENTER");
                accountGL.Columns.Add("WBS_ELEMENT");
                accountGL.Columns.Add("PROFIT_CTR");
                accountGL.Columns.Add("TAX_CODE");
                accountGL.Columns.Add("TAXJURCODE");
                accountGL.Columns.Add("ORDERID");
                var currencyAmount = new DataTable();
                currencyAmount.Columns.Add("ITEMNO_ACC");
                currencyAmount.Columns.Add("CURRENCY");
                currencyAmount.Columns.Add("CURRENCY_ISO");
                currencyAmount.Columns.Add("AMT_DOCCUR");
                currencyAmount.Columns.Add("AMT_BASE");
                currencyAmount.Columns.Add("TAX_AMT");
                var extension2 = new DataTable();
                extension2.Columns.Add("STRUCTURE");
                extension2.Columns.Add("VALUEPART1");
                extension2.Columns.Add("VALUEPART2");
                var accountTax = new DataTable();
                accountTax.Columns.Add("ITEMNO_ACC");
                accountTax.Columns.Add("GL_ACCOUNT");
                accountTax.Columns.Add("COND_KEY");
                accountTax.Columns.Add("ACCT_KEY");
                accountTax.Columns.Add("TAX_CODE");
                accountTax.Columns.Add("TAXJURCODE");
                accountTax.Columns.Add("TAXJURCODE_DEEP");

                var index = 1;
                // Payment terms come first from the invoice, then from the invoice's vendor terms,
                // and last from LFB1.
                var paymentTerms = !string.IsNullOrWhiteSpace(invoice.PaymentTerms) ? invoice.PaymentTerms : !string.IsNullOrWhiteSpace(invoice.VendorTerms) ? invoice.VendorTerms : GetVendorPaymentTerms(connection, normVendorId);

                accountPayable.Rows.Add(index.ToString(), NormalizeVendorCode(invoice.VendorId) ?? "", invoice.CompanyCode ?? "", invoice.AccountPayableLineText ?? "", vendorBank ?? "", !noTax ? (invoice.TaxCode ?? "") : "", paymentTerms, invoice.CreateDate ?? "", invoice.Tax > 0 ? whtTaxCode : "");
                // The payable amounts are negative. A total of 1080 with tax 80 gives -1080 for
                // document amount and base and -80 for tax.
                currencyAmount.Rows.Add(index.ToString(), invoice.Currency ?? "", invoice.Currency ?? "", -invoice.Total, -invoice.Total, -invoice.Tax);
                index++;

                // The invoice tax is spread over the items in proportion to their totals and
                // rounded to cents away from zero. The last item takes what is left, so the shares
                // add up to the invoice tax. With tax 10.00 and three items of 100, the first two
                // get 3.33 each and the last gets 3.34.
                var taxLeft = invoice.Tax; // Distribute taxes among items
                var balance = taxLeft;
                var totalAllItems = invoice.Items.Sum(x => x.Total);
                var GRDocusUsed = new List<string>();

                for (int i = 0; i < invoice.Items.Count; i++) {
                    var item = invoice.Items[i];
                    string itemJurisdiction = GetItemJurisdiction(connection, item);
                    if (string.IsNullOrWhiteSpace(itemJurisdiction)) {
                        itemJurisdiction = invoice.TaxJurisdiction ?? "";
                    }
                    // A single item takes the whole balance directly.
                    var tax = (i == invoice.Items.Count - 1) ? balance : Math.Round(taxLeft * item.Total / totalAllItems, 2, MidpointRounding.AwayFromZero);
                    // A rounded share larger than the remaining balance is cut to the balance, and
                    // every later item then gets zero.
                    if (tax > balance) {
                        tax = balance;
                        balance = 0m;
                    } else {
                        balance -= tax;
                    }
                    // The GL account gets "0000" in front when shorter than 10 ("123456" becomes
                    // "0000123456"). Cost and profit centers are padded to 10 digits. The order
                    // prefers OrderId over WorkOrderId, padded to 12, and is blank when neither is
                    // set.
                    accountGL.Rows.Add(index.ToString(), invoice.CompanyCode ?? "", NormalizeGLCode(item.GLAccountId) ?? "", item.Description ?? "", NormalizeCostCenterCode(item.CostCenterId), NormalizeWBS(item.WBSElementId), NormalizeProfitCenterCode(item.ProfitCenterId), !noTax ? (invoice.TaxCode ?? "") : "", itemJurisdiction,
                        !string.IsNullOrWhiteSpace(item.OrderId) ? NormalizeOrderId(item.OrderId) : !string.IsNullOrWhiteSpace(item.WorkOrderId) ? NormalizeOrderId(item.WorkOrderId) : "");
                    // The GL amount includes the item's tax share: 100 with 3.33 tax gives 103.33.
                    // Its tax column is zero.
                    currencyAmount.Rows.Add(index.ToString(), invoice.Currency ?? "", invoice.Currency ?? "", item.Total + tax, item.Total + tax, 0.0);
                    index++;
                    // The item's tax is split over its tax conditions in proportion to their
                    // rates, lowest rate first, and the last condition takes the rest. Tax 3.33
                    // with rates 2.00 and 6.25 (8.25 in all) gives 0.81 and 2.52.
                    if (tax > 0) {
                        var itemTaxResultsForItem = taxResults.Where(x => x.ItemNo == item.ItemNo).OrderBy(x => x.TaxRate).ToList();
                        var taxTotal = itemTaxResultsForItem.Sum(x => (decimal?)x.TaxRate);
                        if (taxTotal == null) {
                            throw new InvalidOperationException($"Can't split tax amount of {tax} for item {item.ItemNo}.");
                        }
                        var balanceDeep = tax;
                        for (int j = 0; j < itemTaxResultsForItem.Count; ++j) {
                            var taxResultForItem = itemTaxResultsForItem[j];
                            var valueDeep = (j == itemTaxResultsForItem.Count - 1) ? balanceDeep : Math.Round(tax * taxResultForItem.TaxRate / taxTotal.Value, 2, MidpointRounding.AwayFromZero);
                            if (valueDeep > balanceDeep) {
                                valueDeep = balanceDeep;
                                balanceDeep = 0m;
                            } else {
                                balanceDeep -= valueDeep;
                            }
                            // The tax line has no GL account. Jurisdictions and condition keys
                            // come from the tax calculation for this item.
                            accountTax.Rows.Add(index.ToString(), "", taxResultForItem.COND_KEY, taxResultForItem.ACCT_KEY, invoice.TaxCode, taxResultForItem.TaxJurisdiction, taxResultForItem.TaxJurisdictionDeep);
                            // The tax line's document amount is positive, its tax amount negative,
                            // and its base is the base returned by the calculation.
                            currencyAmount.Rows.Add(index.ToString(), invoice.Currency ?? "", invoice.Currency ?? "", valueDeep, taxResultForItem.TaxBase, -valueDeep);
                            // The EXTENSION2 rows refer to the line number one below the current
                            // tax line. For an item's first tax line that is the item's GL line.
                            int itemNo = index - 1;
                            extension2.Rows.Add("TXBHW", itemNo, taxResultForItem.TaxBase);
                            extension2.Rows.Add("TXBFW", itemNo, taxResultForItem.TaxBase);
                            index++;
                        }
                    }
                }

                // The duplicate checks run after all tables are built and before anything is
                // posted. A duplicate throws out of this method, so nothing is posted.
                if (invoice.IsSAPDuplicationCheckEnabled) {
                    RunSAPDuplicationCheck(connection, invoice);
                    RunSAPZMRMDuplicationCheck(connection, invoice);
                }
                var cmd = new SapCommand("BAPI_ACC_DOCUMENT_POST", connection);
                cmd.Parameters.Add("DOCUMENTHEADER", headerTable);
                cmd.Parameters.Add("ACCOUNTPAYABLE", accountPayable);
                cmd.Parameters.Add("ACCOUNTGL", accountGL);
                cmd.Parameters.Add("CURRENCYAMOUNT", currencyAmount);
                // Without positive tax the tax and extension tables are not sent at all.
                if (invoice.Tax > 0) {
                    cmd.Parameters.Add("ACCOUNTTAX", accountTax);
                    cmd.Parameters.Add("EXTENSION2", extension2);
                }

                // The command is serialized before it runs. The text is written to a temp file
                // after the call below.
                var paramsJson = JsonConvert.SerializeObject(cmd);
                sapSession.StartSession();
                var result = cmd.ExecuteDataSet().Tables["RETURN"];
                // The commit runs right after the post, whatever the RETURN rows say.
                var commitCmd = new SapCommand("BAPI_TRANSACTION_COMMIT", connection) {
                    Parameters = { { "WAIT", "X" } }
                };
                var dataSet = commitCmd.ExecuteDataSet();
                sapSession.EndSession();
                var errors = new List<string>();
                var messages = new List<string>();
                string documentNumber = null;
                if (result?.Rows?.Count > 0) {
                    foreach (DataRow row in result.Rows) {
                        var type = row["TYPE"].ToString();
                        // Each RETURN row becomes "TYPE ID-NUMBER MESSAGE". Type "S", id "RW" and
                        // number "605" give "S RW-605 ...".
                        var text = type + " " + row["ID"].ToString() + "-" + row["NUMBER"].ToString() + " " + row["MESSAGE"].ToString();
                        // A prefix match, so every number of ID 00 that starts with 1 adds the
                        // hint. Hints go before the SAP errors below.
                        if (text.StartsWith("E 00-1")) {
                            GRDocusUsed.Add("Please make sure WBS, CC, WO# or IO# is filled");
                        }
                        // Rows with this prefix are left out of both errors and messages.
                        if (text.StartsWith("I BK-134 ")) {
                            continue;
                        }
                        // Types E and A count as errors, and every other type goes to messages.
                        if (type == "E" || type == "A") {
                            errors.Add("SAP Error: " + text);
                        } else {
                            messages.Add(text);
                        }
                        // The document number is read from this message's text. See
                        // ParseDocumentNumber.
                        if (text.StartsWith("S RW-605 ")) {
                            documentNumber = ParseDocumentNumber(text);
                        }
                    }
                }
                // Hints appear first in the error list.
                errors.InsertRange(0, GRDocusUsed);
                try {
                    // The file name carries the UTC time down to milliseconds. A failed write is
                    // ignored and does not change the result.
                    var fileName = DateTime.UtcNow.ToString("yyyyMMdd HHmmssfff") + "_talrorio_command.txt";
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), paramsJson);
                } catch (Exception) { }
                return new PostInvoiceResult {
                    Errors = errors.Count > 0 ? errors.ToArray() : null,
                    Messages = messages.Count > 0 ? messages.ToArray() : null,
                    DocumentNumber = documentNumber
                };
            }
        }

        /// <summary>
        /// Fetches the purchase order on its own connection, checks funds unless posting a credit
        /// memo, then builds header, item, accounting, tax and withholding tables on a second
        /// connection. After the optional duplicate checks it creates the invoice and commits.
        /// Items are matched to PO items by comparing ItemNo with PO_ITEM after trimming only
        /// leading whitespace.
        /// </summary>
        public PostInvoiceResult PostInvoice_RE(SAPInvoice invoice, bool isCreditMemo) {
            // A decimal is returned as is, a double is converted, a string is parsed with the
            // current culture, and anything else or an unparsable string gives 0.
            static decimal ConvertToDecimal(object outAvailableFundsValue) {
                if (outAvailableFundsValue is decimal) {
                    return (decimal)outAvailableFundsValue;
                } else if (outAvailableFundsValue is double) {
                    return Convert.ToDecimal((double)outAvailableFundsValue);
                } else if (outAvailableFundsValue is string outAvailableFundsStr) {
                    if (!decimal.TryParse(outAvailableFundsStr, out var outAvailableFunds)) {
                        return 0m;
                    }
                    return outAvailableFunds;
                } else {
                    return 0m;
                }
            }
            if (invoice == null) {
                throw new ArgumentNullException(nameof(invoice));
            }
            var userName = _settings.UserLogin;

            // With multiple matching off, GetPurchaseOrder picks one goods receipt per item by
            // quantity.
            var result = GetPurchaseOrder(invoice.PONumber, matchMultipleGRDocs: false);

            if (!isCreditMemo) { // Validate funds available
                var errorMessages = new List<string>();
                foreach (var item in invoice.Items) {
                    // Available funds come from the PO item's FUNDS_AVAILABLE value, which
                    // GetPurchaseOrder sets. An item with no matching PO item gets 0, so any
                    // positive total for it fails.
                    var availableFunds = ConvertToDecimal(result?.PurchaseOrder?.Items?.FirstOrDefault(x => x?.Values?.ContainsKey("PO_ITEM") == true && x.Values["PO_ITEM"].ToString().TrimStart().Equals(item.ItemNo, StringComparison.InvariantCultureIgnoreCase))?.Values?.TryGetValue("FUNDS_AVAILABLE",
                                     out var outAvailableFundsValue) == true ?
                                        ConvertToDecimal(outAvailableFundsValue) : 0m);
                    // An item total of 500 against funds of 450 adds an error for that item.
                    if (item.Total > availableFunds)
                        errorMessages.Add($"No available funds for item #{item.ItemNo} (Item amount: {item.Total:C}, Available Funds: {availableFunds:C}).");
                }
                // With any fund error the method returns here without opening a connection or
                // posting.
                if (errorMessages.Count > 0) {
                    return new PostInvoiceResult {
                        NoFundsAvailable = true,
                        Errors = errorMessages.ToArray()
                    };
                }
            }

            var connectionParams = this.BuildConnectionParams();
            using (var connection = new SapConnection(connectionParams)) {
                connection.Open();
                string normVendorId = NormalizeVendorCode(invoice.VendorId);
                string whtTaxCode = GetVendorWTaxCode(connection, normVendorId);
                string vendorBank = invoice.VendorBankType;
                var sapSession = new SapSession(connection);
                var paymentTerms = !string.IsNullOrWhiteSpace(invoice.PaymentTerms) ? invoice.PaymentTerms : !string.IsNullOrWhiteSpace(invoice.VendorTerms) ? invoice.VendorTerms : GetVendorPaymentTerms(connection, normVendorId);

                // INVOICE_IND is "X" for an invoice and " " for a credit memo. The company code
                // falls back to the PO's. GROSS_AMOUNT is the full total and DEL_COSTS the
                // freight.
                var headerTable = new Dictionary<string, object> {
                    { "INVOICE_IND", (isCreditMemo) ? " " : "X" },
                    { "DOC_TYPE", "RE" },
                    { "DOC_DATE", invoice.InvoiceDate ?? "" },
                    { "PSTNG_DATE", invoice.PostingDate ?? "" },
                    { "BLINE_DATE", invoice.CreateDate ?? "" },
                    { "REF_DOC_NO", invoice.InvoiceNumber ?? "" },
                    { "COMP_CODE", invoice.CompanyCode ?? result?.PurchaseOrder?.CompanyCode ?? string.Empty },
                    { "CURRENCY", invoice.Currency ?? "" },
                    { "GROSS_AMOUNT", invoice.Total },
                    { "PARTNER_BK", vendorBank ?? "" },
                    { "HEADER_TXT" , invoice.Description ?? ""},
                    { "ITEM_TEXT" , invoice.AccountPayableLineText ?? ""},
                    { "DEL_COSTS" , invoice.Freight },
                    { "PMNTTRMS" , paymentTerms }
                };
                var invoiceItems = new DataTable();
                invoiceItems.Columns.Add("INVOICE_DOC_ITEM");
                invoiceItems.Columns.Add("PO_NUMBER");
                invoiceItems.Columns.Add("PO_ITEM");
                invoiceItems.Columns.Add("ITEM_AMOUNT");
                invoiceItems.Columns.Add("ITEM_TEXT");
                invoiceItems.Columns.Add("SHEET_NO"); // Only Service PO
                invoiceItems.Columns.Add("REF_DOC"); // Only Material PO
                invoiceItems.Columns.Add("REF_DOC_YEAR"); // Only Material PO
                invoiceItems.Columns.Add("REF_DOC_IT"); // Only Material PO
                invoiceItems.Columns.Add("QUANTITY");
                invoiceItems.Columns.Add("PO_UNIT");
                invoiceItems.Columns.Add("PO_PR_UOM");
                invoiceItems.Columns.Add("TAX_CODE");
                invoiceItems.Columns.Add("TAXJURCODE");
                invoiceItems.Columns.Add("GRIR_CLEAR_SRV");
                var invoiceItemAccounting = new DataTable();
                invoiceItemAccounting.Columns.Add("INVOICE_DOC_ITEM");
                invoiceItemAccounting.Columns.Add("SERIAL_NO");
                invoiceItemAccounting.Columns.Add("TAX_CODE");
                invoiceItemAccounting.Columns.Add("ITEM_AMOUNT");
                invoiceItemAccounting.Columns.Add("GL_ACCOUNT");
                invoiceItemAccounting.Columns.Add("COSTCENTER");
                invoiceItemAccounting.Columns.Add("PROFIT_CTR");
                invoiceItemAccounting.Columns.Add("WBS_ELEM");
                invoiceItemAccounting.Columns.Add("ORDERID");
                invoiceItemAccounting.Columns.Add("QUANTITY");
                invoiceItemAccounting.Columns.Add("PO_UNIT");
                invoiceItemAccounting.Columns.Add("PO_PR_UOM");
                var invoiceTax = new DataTable();
                invoiceTax.Columns.Add("TAX_CODE");
                invoiceTax.Columns.Add("TAX_AMOUNT");
                invoiceTax.Columns.Add("TAX_BASE_AMOUNT");
                var withTaxData = new DataTable();
                withTaxData.Columns.Add("SPLIT_KEY");
                withTaxData.Columns.Add("WI_TAX_TYPE");
                withTaxData.Columns.Add("WI_TAX_CODE");
                withTaxData.Columns.Add("WI_TAX_BASE");
                withTaxData.Columns.Add("WI_TAX_AMT");
                withTaxData.Columns.Add("WI_TAX_WITHHELD_AMT");

                var index = 1;

                // The withholding base is total minus freight minus tax: 1100 - 20 - 80 gives
                // 1000. The row is sent only for invoices, not credit memos.
                if (invoice.Tax > 0 && !string.IsNullOrWhiteSpace(whtTaxCode)) {
                    withTaxData.Rows.Add(index.ToString(), invoice.TaxCode, whtTaxCode, invoice.Total - invoice.Freight - invoice.Tax, invoice.Tax, invoice.Tax);
                }

                var warnings = new List<string>();
                // Each item takes exactly one of four branches: service entry sheet, material
                // document, order, or cost center and WBS. index numbers the items in both the
                // item and the accounting table.
                foreach (var item in invoice.Items) {
                    // The WBS conversion runs for every item, though only the last branch uses its
                    // result.
                    var wbsId = GetWBSId(connection, item.WBSElementId);
				    var poItem = result?.PurchaseOrder?.Items?.FirstOrDefault(x => x?.Values?.ContainsKey("PO_ITEM") == true && x.Values["PO_ITEM"].ToString().TrimStart().Equals(item.ItemNo, StringComparison.InvariantCultureIgnoreCase));
                    // An item flagged GR-based without a goods receipt number only adds a warning.
                    // Posting goes on.
                    if (poItem != null && poItem.Values?.ContainsKey("GR_BASEDIV") == true) {
                        if (poItem.Values["GR_BASEDIV"]?.ToString() == "X" && string.IsNullOrWhiteSpace(item.GRDocNo)) {
                            warnings.Add("Item #" + item.ItemNo + " is marked for GR-Based Invoice Verification but Goods Receipt Number is not provided.");
                        }
                    }
                    // A sheet number is found only for item categories D and 9 with a goods
                    // receipt number. A material document item is looked up for any category.
                    var sheetNo = GetSheetNoIfNeeded(connection, poItem, item.GRDocNo);
                    var matDocItem = GetMaterialInfoIfNeeded(connection, poItem, item.GRDocNo);
                    var unit = poItem?.Values?.ContainsKey("UNIT") == true ? poItem.Values["UNIT"] : "";
                    var orderUnit = poItem?.Values?.ContainsKey("ORDERPR_UN") == true ? poItem.Values["ORDERPR_UN"] : "";
                    // The serial number defaults to "01", and a single digit is padded: "1"
                    // becomes "01".
                    var serialNoStr = poItem?.AccountValues?.ContainsKey("SERIAL_NO") == true ? poItem.AccountValues["SERIAL_NO"]?.ToString() ?? "01" : "01";
                    if (serialNoStr.Length < 2) {
                        serialNoStr = "0" + serialNoStr;
                    }
                    // Service branch: the item row carries the sheet, quantity 0 and
                    // GRIR_CLEAR_SRV "X". Its accounting row uses the serial read from ESKN for
                    // that sheet.
                    if (!string.IsNullOrWhiteSpace(sheetNo)) {
                        var serialNo = GetSerialNo(connection, sheetNo);
                        invoiceItems.Rows.Add(index.ToString(), invoice.PONumber ?? "", item.ItemNo ?? "", item.Total, "", sheetNo, "", "", "", 0, "", "", "", "", "X");
                        invoiceItemAccounting.Rows.Add(index.ToString(), serialNo, invoice.TaxCode ?? "", item.Total, "", "", "", "", "", 0, "", "");
                    } else if (!string.IsNullOrWhiteSpace(matDocItem?.MatDocNo)) { // Material PO
                        // true when the PO item has account values. The item then uses the
                        // material document amount with no tax code and gets an accounting row.
                        // Without account values the item uses its own total and tax but gets no
                        // accounting row, only a warning.
                        var isOwnerNotSpecified = (poItem?.AccountValues?.Count > 0);
                        var amount = isOwnerNotSpecified ? matDocItem.Amount : item.Total;
                        var taxCode = isOwnerNotSpecified ? "" : invoice.TaxCode;
                        var taxJurisdiction = isOwnerNotSpecified ? "" : invoice.TaxJurisdiction;
                        invoiceItems.Rows.Add(index.ToString(), invoice.PONumber ?? "", item.ItemNo ?? "", amount, "", "", matDocItem.MatDocNo, matDocItem.MatDocYear, matDocItem.MatDocItem, item.Qty, unit, orderUnit, taxCode, taxJurisdiction ?? "", "");
                        if (isOwnerNotSpecified) {
                            invoiceItemAccounting.Rows.Add(index.ToString(), serialNoStr, invoice.TaxCode ?? "", item.Total, "", "", "", "", "", item.Qty, unit, orderUnit);
                        } else {
                            warnings.Add($"Item #{item.ItemNo} has no assigned cost object.");
                        }
                    } else if (!string.IsNullOrWhiteSpace(item.OrderId) || !string.IsNullOrWhiteSpace(item.WorkOrderId)) {
                        // Order branch: OrderId wins over WorkOrderId, and a warning is raised
                        // when no plan group covers the order.
                        var orderId = !string.IsNullOrWhiteSpace(item.OrderId) ? item.OrderId : item.WorkOrderId;
                        // Check for zfi_ff7b - Improved control validation for Plan Group
                        if (PlanGroupIsMissingForOrder(connection, orderId)) {
                            warnings.Add($"Please validate Internal Order #{orderId} has been added to liquidity table (zfi_ff7b)");
                        }
                        // end of Check for zfi_ff7b
						var itemCat = poItem?.Values?.TryGetValue("ITEM_CAT", out var itemCatVal) == true ? itemCatVal?.ToString()?.ToUpper() : "";
                        // Items in these categories are sent with quantity "0" and blank units.
                        // Other items send the invoice quantity and the PO units.
                        var isService = new[] { "D", "9", "B", "1" }.Contains(itemCat); // Consumption, Subcontracting, BA Subcontracting
                        var quantity = (isService) ? "0" : item.Qty.ToString();
                        object unitValue = (isService) ? "" : unit;
                        object orderUnitValue = (isService) ? "" : orderUnit;
                        invoiceItems.Rows.Add(index.ToString(), invoice.PONumber ?? "", item.ItemNo ?? "", item.Total, "", "", "", "", "", quantity, unitValue, orderUnitValue, "", "", "");
                        // The accounting row carries the padded GL account, profit center and
                        // order. Cost center and WBS stay blank in this branch.
                        invoiceItemAccounting.Rows.Add(index.ToString(), serialNoStr, invoice.TaxCode ?? "", item.Total, NormalizeGLCode(item.GLAccountId) ?? "", "", NormalizeProfitCenterCode(item.ProfitCenterId) ?? "", "", NormalizeOrderId(orderId) ?? "", quantity, unitValue, orderUnitValue);
                    } else {
                        // A blank cost center or WBS element never produces a warning; only a
                        // filled one without a plan group does.
                        if (PlanGroupIsMissingForCostCenter(connection, item.CostCenterId)) {
                            warnings.Add($"Please validate Cost object {item.CostCenterId} has been added to liquidity table (zfi_ff7b)");
                        }
                        if (PlanGroupIsMissingForWBS(connection, item.WBSElementId)) {
                            warnings.Add($"Please validate WBS Element {item.WBSElementId} has been added to liquidity table (zfi_ff7b)");
                        }
                        var itemCat = poItem?.Values?.TryGetValue("ITEM_CAT", out var itemCatVal) == true ? itemCatVal?.ToString()?.ToUpper() : "";
                        var isService = new[] { "D", "9", "B", "1" }.Contains(itemCat); // Consumption, Subcontracting, BA Subcontracting
                        var quantity = (isService) ? "0" : item.Qty.ToString();
                        object unitValue = (isService) ? "" : unit;
                        object orderUnitValue = (isService) ? "" : orderUnit;
                        invoiceItems.Rows.Add(index.ToString(), invoice.PONumber ?? "", item.ItemNo ?? "", item.Total, "", "", "", "", "", quantity, unitValue, orderUnitValue, "", "", "");
                        // The cost center and profit center are padded to 10 digits, and the WBS
                        // value is the converted id from GetWBSId.
                        invoiceItemAccounting.Rows.Add(index.ToString(), serialNoStr, invoice.TaxCode ?? "", item.Total, NormalizeGLCode(item.GLAccountId) ?? "", NormalizeCostCenterCode(item.CostCenterId) ?? "", NormalizeProfitCenterCode(item.ProfitCenterId) ?? "", wbsId, "", quantity, unitValue, orderUnitValue);
                    }
                    ++index;
                }
                // One tax row for the whole invoice. Its base is total minus tax, freight
                // included: 1100 with tax 80 gives 1020.
                invoiceTax.Rows.Add(invoice.TaxCode ?? "", invoice.Tax, invoice.Total - invoice.Tax);

                if (invoice.IsSAPDuplicationCheckEnabled) {
                    RunSAPDuplicationCheck(connection, invoice);
                    RunSAPZMRMDuplicationCheck(connection, invoice);
                }

                var cmd = new SapCommand("BAPI_INCOMINGINVOICE_CREATE", connection);
                cmd.Parameters.Add("HEADERDATA", headerTable);
                cmd.Parameters.Add("ITEMDATA", invoiceItems);
                // ACCOUNTINGDATA is sent only when some branch added a row.
                if (invoiceItemAccounting.Rows.Count > 0) {
                    cmd.Parameters.Add("ACCOUNTINGDATA", invoiceItemAccounting);
                }
                cmd.Parameters.Add("TAXDATA", invoiceTax);
                if (!isCreditMemo) {
                    if (invoice.Tax > 0 && !string.IsNullOrWhiteSpace(whtTaxCode)) {
                        cmd.Parameters.Add("WITHTAXDATA", withTaxData);
                    }
                }
                sapSession.StartSession();

                var paramsJson = JsonConvert.SerializeObject(cmd);

                var result2 = cmd.ExecuteDataSet().Tables["RETURN"];
                // The invoice number comes from the export parameter, not from the message text as
                // in the ledger path.
                var documentNumber = cmd.GetValue("INVOICEDOCNUMBER")?.ToString();
                var year = cmd.GetValue("FISCALYEAR")?.ToString();
                var commitCmd = new SapCommand("BAPI_TRANSACTION_COMMIT", connection) {
                    Parameters = { { "WAIT", "X" } }
                };
                commitCmd.ExecuteDataSet();
                sapSession.EndSession();
                var errors = new List<string>();
                var messages = new List<string>();
                if (result2?.Rows?.Count > 0) {
                    foreach (DataRow row in result2.Rows) {
                        var type = row["TYPE"].ToString();
                        var text = type + " " + row["ID"].ToString() + "-" + row["NUMBER"].ToString() + " " + row["MESSAGE"].ToString();
                        // The hint goes into the warnings here, not into a separate list.
                        if (text.StartsWith("E 00-1")) {
                            warnings.Add("Please make sure WBS, CC, WO# or IO# is filled");
                        }
                        if (type == "E" || type == "A") {
                            errors.Add("SAP Error: " + text);
                        } else {
                            messages.Add(text);
                        }
                    }
                }
                try {
                    var fileName = DateTime.UtcNow.ToString("yyyyMMdd HHmmssfff") + "_talrorio_command.txt";
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), paramsJson);
                } catch (Exception) { }

                // An empty string after the warnings separates them from the SAP errors in the
                // joined output.
                if (warnings.Count > 0) {
                    warnings.Add("");
                }
                // Warnings are returned only when there are SAP errors. Union drops repeated
                // lines, so identical warnings appear once.
                return new PostInvoiceResult {
                    Errors = (errors.Count > 0) ? warnings.Union(errors).ToArray() : null,
                    Messages = messages.Count > 0 ? messages.ToArray() : null,
                    DocumentNumber = documentNumber
                };
            }
        }

        /// <summary>
        /// A blank WBS element returns false, so no warning. Otherwise true when no plan group
        /// range covers the element.
        /// </summary>
        private bool PlanGroupIsMissingForWBS(SapConnection connection, string wbsId) {
            if (string.IsNullOrWhiteSpace(wbsId)) {
                return false;
            }
            return string.IsNullOrWhiteSpace(GetPlanGroup(connection, wbsElement: wbsId));
        }

        /// <summary>
        /// Same rule for a cost center.
        /// </summary>
        private bool PlanGroupIsMissingForCostCenter(SapConnection connection, string costCenterId) {
            if (string.IsNullOrWhiteSpace(costCenterId)) {
                return false;
            }
            return string.IsNullOrWhiteSpace(GetPlanGroup(connection, costCenter: costCenterId));
        }

        /// <summary>
        /// Same rule for an internal order.
        /// </summary>
        private bool PlanGroupIsMissingForOrder(SapConnection connection, string orderId) {
            if (string.IsNullOrWhiteSpace(orderId)) {
                return false;
            }
            return string.IsNullOrWhiteSpace(GetPlanGroup(connection, internalOrder: orderId));
        }

        /// <summary>
        /// Only one criterion is used, in the order WBS, then cost center, then order. The value
        /// must lie between the FR and TO columns of a ZFI_FF7B row. Returns the first non-blank
        /// first field (ZFDGRV), or "" when there is no row or no argument.
        /// </summary>
        private string GetPlanGroup(SapConnection connection, string wbsElement = null, string costCenter = null, string internalOrder = null) {
            if (string.IsNullOrWhiteSpace(wbsElement) && string.IsNullOrWhiteSpace(costCenter) && string.IsNullOrWhiteSpace(internalOrder)) {
                return "";
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("ZFDGRV");
            fields.Rows.Add("ZPSPNR_FR");
            fields.Rows.Add("ZPSPNR_TO");
            fields.Rows.Add("ZCOST_C_FR");
            fields.Rows.Add("ZCOST_C_FR");
            fields.Rows.Add("ZIO_FR");
            fields.Rows.Add("ZIO_TO");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            if (!string.IsNullOrWhiteSpace(wbsElement)) {
                // The WBS string is first converted with GetWBSId, and the range is compared
                // against that value.
                var wbsInternalNo = EscapeQueryValue(GetWBSId(connection, wbsElement));
                options.Rows.Add("ZPSPNR_FR <= '" + wbsInternalNo + "' AND ZPSPNR_TO >= '" + wbsInternalNo + "'");
            } else if (!string.IsNullOrWhiteSpace(costCenter)) {
                // Cost centers are padded to 10 digits for the range check. Orders are padded to
                // 12 below, so "4711" becomes "000000004711".
                options.Rows.Add("ZCOST_C_FR <= '" + EscapeQueryValue(NormalizeCostCenterCode(costCenter)) + "' AND ZCOST_C_TO >= '" + EscapeQueryValue(NormalizeCostCenterCode(costCenter)) + "'");
            } else {
                options.Rows.Add("ZIO_FR <= '" + EscapeQueryValue(NormalizeOrderId(internalOrder)) + "' AND ZIO_TO >= '" + EscapeQueryValue(NormalizeOrderId(internalOrder)) + "'");
            }
            cmd.Parameters.Add("QUERY_TABLE", "ZFI_FF7B");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 1) {
                        if (!string.IsNullOrWhiteSpace(parts[0])) {
                            return parts[0];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Reads ESKN for the sheet and returns ZEKKN of the first row whose PACKNO equals sheetNo,
        /// ignoring case. Returns "" for a blank sheet or no match. The value is not trimmed.
        /// </summary>
        private string GetSerialNo(SapConnection connection, string sheetNo) {
            if (string.IsNullOrWhiteSpace(sheetNo)) {
                return "";
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("PACKNO");
            fields.Rows.Add("ZEKKN");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add($"PACKNO = '{EscapeQueryValue(sheetNo)}'");
            cmd.Parameters.Add("QUERY_TABLE", "ESKN");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 2) {
                        if (parts[0].Equals(sheetNo, StringComparison.InvariantCultureIgnoreCase)) {
                            return parts[1];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns null without a goods receipt number, without a PO item category, or for
        /// categories other than D and 9. Otherwise it returns the reference document of the first
        /// EKBE row for that receipt whose PO item equals the item's PoItem. Leading zeros are
        /// already removed from that value.
        /// </summary>
        private string GetSheetNoIfNeeded(SapConnection connection, SAP_PurchaseOrderItem poItem, string grItem) {
            if (grItem == null) {
                return null;
            }
            if (poItem == null || poItem.Values == null || !poItem.Values.ContainsKey("ITEM_CAT")) {
                return null;
            }
            var itemCat = poItem.Values["ITEM_CAT"]?.ToString()?.ToUpper();
            if (!(new[] { "D", "9" }.Contains(itemCat))) {
                return null;
            }
            var docs = GetMaterialDocumentItemsByGR(connection, grItem);
            if (docs == null) {
                return null;
            }
            return docs.FirstOrDefault(x => x.POItem?.Equals(poItem.PoItem, StringComparison.InvariantCultureIgnoreCase) ?? false)?.ServiceEnterySheet;
        }

        /// <summary>
        /// Same guards as GetSheetNoIfNeeded without the category filter. Returns the first EKBE
        /// row of the receipt for the same PO item, or null.
        /// </summary>
        private SAP_MaterialDocumentItem GetMaterialInfoIfNeeded(SapConnection connection, SAP_PurchaseOrderItem poItem, string grItem) {
            if (grItem == null) {
                return null;
            }
            if (poItem == null || poItem.Values == null || !poItem.Values.ContainsKey("ITEM_CAT")) {
                return null;
            }
            var matDocItems = GetMaterialDocumentItemsByGR(connection, grItem);
            if (matDocItems == null) {
                return null;
            }
            return matDocItems.FirstOrDefault(x => x.POItem?.Equals(poItem.PoItem, StringComparison.InvariantCultureIgnoreCase) ?? false);
        }

        /// <summary>
        /// Same rule as BuildDocumentType: "RE" with a PO number, otherwise "KR" or "KG" by the
        /// sign of the total.
        /// </summary>
        private static string BuildDocumentTypeForInvoice(SAPInvoice invoice) {
            if (!string.IsNullOrWhiteSpace(invoice.PONumber)) {
                return "RE";
            }
            return invoice.Total >= 0 ? "KR" : "KG";
        }

        /// <summary>
        /// Opens a connection and returns every EKBE row of the PO. A blank number returns an empty
        /// list without connecting.
        /// </summary>
        public List<SAP_MaterialDocumentItem> GetGoodsReceiptForPO(string poNumber) {
            if (string.IsNullOrWhiteSpace(poNumber)) {
                return new List<SAP_MaterialDocumentItem>();
            }
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                return GetMaterialDocumentItemsByPO(connection, poNumber);
            }
        }

        /// <summary>
        /// Reads header, items, account assignments and history of one PO. It builds the item
        /// values, budget owner, available funds, goods receipt choice, vendor bank and
        /// payment-term override. A deleted PO gives a null PurchaseOrder. RETURN rows, failed
        /// lookups and a deleted header are collected in Errors.
        /// </summary>
        public GetPurchaseOrderResult GetPurchaseOrder(string poNumber, bool matchMultipleGRDocs) {
            // Builds a material document entry from a history row. Missing keys give null strings
            // and zero amounts.
            SAP_MaterialDocumentItem CreateMatDocItem(Dictionary<string, object> values) {
                return new SAP_MaterialDocumentItem {
                    MatDocNo = GetStringValue(values, "MAT_DOC"),
                    MatDocItem = GetStringValue(values, "MATDOC_ITM"),
                    RefDoc = GetStringValue(values, "REF_DOC"),
                    RefDocItem = GetStringValue(values, "REF_DOC_IT"),
                    Quantity = GetDecimalValue(values, "QUANTITY"),
                    Amount = GetDecimalValue(values, "VAL_FORCUR"),
                };
            }
            using (var connection = new SapConnection(this.BuildConnectionParams())) {
                connection.Open();
                var cmd = new SapCommand("BAPI_PO_GETDETAIL", connection);
                cmd.Parameters.Add("PURCHASEORDER", poNumber ?? "");
                cmd.Parameters.Add("ITEMS", "X");
                cmd.Parameters.Add("ACCOUNT_ASSIGNMENT", "X");
                cmd.Parameters.Add("HISTORY", "X");
                var dsResult = cmd.ExecuteDataSet();
                var returnTable = dsResult.Tables["RETURN"];
                // When matching several receipts, the raw result is saved to the temp folder as
                // XML.
                if (matchMultipleGRDocs) {
                    SaveResult(dsResult);
                }
                bool isPOAlreadyDeleted = false;
                var resultErrors = new List<string>();
                if (returnTable?.Rows?.Count > 0) {
                    foreach (DataRow row in returnTable.Rows) {
                        var type = row["TYPE"].ToString();
                        var code = row["CODE"].ToString();
                        // This error code marks the PO as deleted and is not reported. Every other
                        // RETURN row, of any type, becomes an error text.
                        if (type == "E" && code == "W5107") { // PO is deleted
                            isPOAlreadyDeleted = true;
                        } else {
                            var text = type + " " + code + "-" + row["MESSAGE"].ToString();
                            resultErrors.Add(text);
                        }
                    }
                }
                SAP_PurchaseOrder result = null;
                if (!isPOAlreadyDeleted) {
                    var poHeaderValues = cmd.GetStructure("PO_HEADER");
                    var deleteIndicator = poHeaderValues["DELETE_IND"];
                    // A non-blank delete flag on the header adds an error, and the PO stays null.
                    if (!string.IsNullOrWhiteSpace(deleteIndicator.ToString())) {
                        resultErrors.Add($"Purchase Order '{poNumber}' deleted");
                    } else {
                        decimal? totalNetValue = null, totalGrosValue = null;
                        result = new SAP_PurchaseOrder(poNumber) {
                            PurchaseOrderId = poHeaderValues["PO_NUMBER"].ToString(),
                            CompanyCode = poHeaderValues["CO_CODE"].ToString(),
                            VendorId = TruncateVendorCode(poHeaderValues["VENDOR"]?.ToString()),
                            Values = BuildPurchaseOrderValues(poHeaderValues)
                        };
                        var invoiceType = false;
                        // Items with a delete flag are skipped entirely. They get no entry, no
                        // totals and no account data.
                        foreach (DataRow poItemRow in dsResult.Tables["PO_ITEMS"].Rows) {
                            var deleteInd = poItemRow["DELETE_IND"];
                            if (string.IsNullOrWhiteSpace(deleteInd.ToString())) {
                                var poItem = poItemRow["PO_ITEM"]?.ToString() ?? "";
                                var values = new Dictionary<string, object>();
                                // Every column is copied. VENDOR loses one leading "0000", and
                                // both profit center columns lose all leading zeros.
                                foreach (DataColumn column in poItemRow.Table.Columns) {
                                    if ("VENDOR".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        values[column.ColumnName] = TruncateVendorCode(poItemRow[column]?.ToString());
                                    } else if ("PROFIT_CTR".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        values[column.ColumnName] = TruncateProfitCenterCode(poItemRow[column]?.ToString());
                                    } else if ("PARTNER_PC".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        values[column.ColumnName] = TruncateProfitCenterCode(poItemRow[column]?.ToString());
                                    } else {
                                        values[column.ColumnName] = poItemRow[column];
                                    }
                                }
                                result.Items.Add(new SAP_PurchaseOrderItem {
                                    PoItem = poItem,
                                    Values = values
                                });
                                // INV_TYPE below becomes 1 when any kept item is GR-based,
                                // otherwise 2.
                                if (values.ContainsKey("GR_BASEDIV")) {
                                    if (values["GR_BASEDIV"]?.ToString() == "X") {
                                        invoiceType = true;
                                    }
                                }
                                var netValue = poItemRow["NET_VALUE"];
                                if (netValue != null) {
                                    // The totals add up NET_VALUE and GROS_VALUE over kept items.
                                    // They stay null when the PO has no kept items.
                                    totalNetValue = (totalNetValue ?? 0m) + Convert.ToDecimal(netValue);
                                }
                                var grosValue = poItemRow["GROS_VALUE"];
                                if (grosValue != null) {
                                    totalGrosValue = (totalGrosValue ?? 0m) + Convert.ToDecimal(grosValue);
                                }
                            }
                        }
                        result.Values["INV_TYPE"] = invoiceType ? 1 : 2;

                        var assignedCount = 0;
                        // Each assignment row is attached to the kept item with the same PO_ITEM.
                        // Rows of deleted items find no match and are ignored.
                        for (int i = 0; i < dsResult.Tables["PO_ITEM_ACCOUNT_ASSIGNMENT"].Rows.Count; i++) {
                            DataRow poItemRow = dsResult.Tables["PO_ITEM_ACCOUNT_ASSIGNMENT"].Rows[i];
                            var itemLine = poItemRow["PO_ITEM"]?.ToString();
                            SAP_PurchaseOrderItem sapitem = result.Items.FirstOrDefault(p => p.PoItem == itemLine);
                            if (sapitem != null) {
                                string orderNo = null;
                                var accountValues = new Dictionary<string, object>();
                                foreach (DataColumn column in poItemRow.Table.Columns) {
                                    if ("G_L_ACCT".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        accountValues[column.ColumnName] = TruncateGLCode(poItemRow[column]?.ToString());
                                    } else if ("COST_CTR".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        accountValues[column.ColumnName] = TruncateCostCenterCode(poItemRow[column]?.ToString());
                                    } else if ("PROFIT_CTR".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        accountValues[column.ColumnName] = TruncateProfitCenterCode(poItemRow[column]?.ToString());
                                    } else if ("ORDER_NO".Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)) {
                                        // The raw order number is kept for the lookups below. The
                                        // stored value loses its leading zeros.
                                        orderNo = poItemRow[column]?.ToString();
                                        var orderNoStr = orderNo?.TrimStart('0');
                                        accountValues[column.ColumnName] = orderNoStr;
                                    } else {
                                        accountValues[column.ColumnName] = poItemRow[column];
                                    }
                                }
                                // With an order but neither WBS element nor cost center, both are
                                // taken from the order's AUFK row. The WBS element is converted
                                // from its internal number with GetWBSById.
                                if (!string.IsNullOrWhiteSpace(orderNo)) {
                                    if (!accountValues.ContainsKey("WBS_ELEM_E") || string.IsNullOrWhiteSpace(accountValues["WBS_ELEM_E"].ToString())) {
                                        if (!accountValues.ContainsKey("COST_CTR") || string.IsNullOrWhiteSpace(accountValues["COST_CTR"].ToString())) {
                                            var orderTaskInfo = GetCcAndWbsByOrderNo(connection, orderNo);
                                            if (!string.IsNullOrWhiteSpace(orderTaskInfo.Item1)) {
                                                accountValues["COST_CTR"] = orderTaskInfo.Item1.TrimStart('0');
                                            }
                                            if (!string.IsNullOrWhiteSpace(orderTaskInfo.Item2)) {
                                                accountValues["WBS_ELEM_E"] = GetWBSById(connection, orderTaskInfo.Item2);
                                            }
                                        }
                                    }
                                }
                                // The first row for an item is always taken. A later row replaces
                                // it only when its QUANTITY parses above zero, so the last row
                                // with positive quantity wins.
                                if (sapitem.AccountValues == null || sapitem.AccountValues.Count == 0 || (accountValues.TryGetValue("QUANTITY", out var quantityValue) && decimal.TryParse(quantityValue?.ToString(), out decimal quantity) && quantity > 0)) {
                                    sapitem.AccountValues = accountValues;
                                    // The budget owner is worked out again each time account
                                    // values are replaced.
                                    sapitem.BudgetOwnerName = FindBudgetOwner(connection, accountValues, itemLine, resultErrors);
                                    // The *_FIRST header values come from the first assignment
                                    // taken across all items, and later assignments do not change
                                    // them.
                                    if (assignedCount == 0) { // Fill data for first item
                                        result.Values["BUDGET_OWNER_FIRST"] = sapitem.BudgetOwnerName;
                                        result.Values["WBS_ABBR_FIRST"] = GetAbbrFirst(accountValues, itemLine, resultErrors);
                                        if (sapitem.Values.TryGetValue("TAX_JUR_CD", out var taxJurCode))
                                            result.Values["TAX_JUR_FIRST"] = taxJurCode;
                                    }
                                    assignedCount++;
                                }
                            }
                        }
                        // History rows are attached to kept items. For a deleted or unknown item a
                        // temporary item is created but never added, so its history is dropped.
                        foreach (DataRow poItemRow in dsResult.Tables["PO_ITEM_HISTORY"].Rows) {
                            var itemLine = poItemRow["PO_ITEM"]?.ToString();
                            SAP_PurchaseOrderItem poItem = result.Items.FirstOrDefault(p => p.PoItem == itemLine);
                            if (poItem == null) {
                                poItem = new SAP_PurchaseOrderItem { PoItem = itemLine };
                            }
                            if (poItem.ItemHistory == null) {
                                poItem.ItemHistory = new List<SAP_PurchaseOrderHistoryItem>();
                            }
                            var itemHistory = new SAP_PurchaseOrderHistoryItem { HistoryType = poItemRow["HIST_TYPE"]?.ToString() };
                            foreach (DataColumn column in poItemRow.Table.Columns) {
                                itemHistory.Values[column.ColumnName] = poItemRow[column];
                            }
                            poItem.ItemHistory.Add(itemHistory);
                        }
                        // Available funds are net value minus the signed sum of IVVAL_FOR over
                        // history type Q, where "H" counts negative. Net 1000 with Q rows of 300
                        // and 50 (H) gives 1000 - 250 = 750.00.
                        foreach (var item in result.Items) {
                            var netValue = item.Values?.TryGetValue("NET_VALUE", out var netValueValue) == true && netValueValue != null ? Convert.ToDecimal(netValueValue) : 0.0m;
                            var fundsAvailable = 0.0m;
                            var convertedConsumption = 0.0m;
                            var orderHistoryT = new List<SAP_MaterialDocumentItem>();
                            var orderHistoryE = new List<SAP_MaterialDocumentItem>();
                            if (item.ItemHistory != null) {
                                foreach (var itemHistory in item.ItemHistory) {
                                    if (itemHistory?.HistoryType == "Q") {
                                        var iiValue = itemHistory.Values.TryGetValue("IVVAL_FOR", out var iiValueValue) ? Convert.ToDecimal(iiValueValue) : 0.0m;
                                        var sign = itemHistory.Values.TryGetValue("DB_CR_IND", out var signValue) && (signValue?.ToString() == "H") ? -1.0m : 1.0m;
                                        convertedConsumption += sign * iiValue;
                                        if (matchMultipleGRDocs) {
                                            orderHistoryT.Add(CreateMatDocItem(itemHistory.Values));
                                        }
                                    } else if (itemHistory?.HistoryType == "E" && matchMultipleGRDocs) {
                                        orderHistoryE.Add(CreateMatDocItem(itemHistory.Values));
                                    }
                                }
                            }
                            fundsAvailable = netValue - convertedConsumption;
                            item.Values["FUNDS_AVAILABLE"] = decimal.Round(fundsAvailable, 2);
                            // Only items with the GR indicator get goods receipt handling.
                            if (item.Values.TryGetValue("GR_IND", out var grIndValue) && grIndValue.ToString() == "X") { // GR indicator
                                // Receipts come from type E history, with returns subtracted by
                                // PrepareGoodsReceiptHistoryItems.
                                var goodsReceiptList = PrepareGoodsReceiptHistoryItems(item.ItemHistory?.Where(f => f.HistoryType == "E").Select(m => CreateGRHistoryItem(m)).Where(m => m != null).ToList() ?? new List<GRHistoryItem>());
                                var itemQuantity = (item.Values.TryGetValue("QUANTITY", out var quantityValue)) ? Convert.ToDecimal(quantityValue) : (decimal?)null;
                                // Match by amount
                                if (matchMultipleGRDocs) {
                                    // Each receipt E is matched to a Q entry with the same
                                    // reference document and amount, and the reference item must
                                    // match too when MatDocItem is "0". A matched receipt's amount
                                    // is set to 0 and its Q entry removed. Receipts still above
                                    // zero become UnpaidMatDocItems. Any Q entry left over throws.
                                    foreach (var matDocItem in orderHistoryE) {
                                        var orderHistoryItem = (matDocItem.MatDocItem == "0") ?
                                            orderHistoryT.FirstOrDefault(x => x.RefDoc == matDocItem.RefDoc && x.Amount == matDocItem.Amount && x.RefDocItem == matDocItem.RefDocItem) :
                                            orderHistoryT.FirstOrDefault(x => x.RefDoc == matDocItem.RefDoc && x.Amount == matDocItem.Amount);
                                        if (orderHistoryItem != null) {
                                            matDocItem.Amount = 0;
                                            orderHistoryT.Remove(orderHistoryItem);
                                        }
                                    }
                                    item.UnpaidMatDocItems = orderHistoryE.Where(x => x.Amount > 0).ToArray();
                                    if (orderHistoryT.Count > 0) {
                                        throw new Exception("Mismatch between MatDoc items with type Q and E.");
                                    }
                                } else  // Match by quantity
									SetSingleGRNumber(item, goodsReceiptList, itemQuantity);
                            }
                        }
                        // Both totals are null when no item was kept.
                        result.Values["TOTAL_NET_VALUE"] = totalNetValue;
                        result.Values["TOTAL_GROS_VALUE"] = totalGrosValue;
                        if (!string.IsNullOrWhiteSpace(result.VendorId)) {
                            // Partner bank and vendor terms are read only for a PO with a vendor.
                            // PAYMENT_TERMS_OVR is "" when the PO terms equal the vendor terms,
                            // ignoring case, and the PO terms otherwise.
                            result.Values["VEND_BANK_TYPE"] = GetVendorPartnerBank(connection, NormalizeVendorCode(result.VendorId), result.CompanyCode);
                            string poPaymentTerms = result.Values.TryGetValue("PMNTTRMS", out var poPaymentTermsTemp) ? poPaymentTermsTemp?.ToString() : null;
                            string vendorPaymentTerms = GetVendorPaymentTerms(connection, NormalizeVendorCode(result.VendorId));
                            result.Values["PAYMENT_TERMS_OVR"] = string.Equals(vendorPaymentTerms, poPaymentTerms, StringComparison.InvariantCultureIgnoreCase) ? "" : poPaymentTerms;
                        }
                    }
                }
                return new GetPurchaseOrderResult() {
                    PurchaseOrder = result,
                    Errors = resultErrors.Count > 0 ? resultErrors.ToArray() : null
                };
            }
        }

        /// <summary>
        /// Walks the receipts in order and skips those already referenced by an invoice. The first
        /// remaining one whose quantity equals the item quantity sets GOODS_RCPT. With none equal,
        /// GOODS_RCPT is "00" when some uninvoiced receipt exists and "" when none does. Item
        /// quantity 5 with receipts A(3, invoiced), B(2) and C(5) gives C.
        /// </summary>
        private void SetSingleGRNumber(SAP_PurchaseOrderItem item, List<GRHistoryItem> goodsReceiptList, decimal? itemQuantity) {
            string grNumber = null;
            GRHistoryItem lastSeenGRItem = null;
            foreach (var grItem in goodsReceiptList) {
                if (!IsInvoiceExists(item.ItemHistory, grItem.MatDocNo)) {
                    if (grItem.Quantity != null && itemQuantity == grItem.Quantity) {
                        grNumber = grItem.MatDocNo;
                        break;
                    }
                    lastSeenGRItem ??= grItem;
                }
            }
            if (!string.IsNullOrEmpty(grNumber)) {
                item.Values["GOODS_RCPT"] = grNumber;
            } else {
                item.Values["GOODS_RCPT"] = (lastSeenGRItem != null) ? "00" : "";
            }
        }

        /// <summary>
        /// true when any type Q history row has a REF_DOC equal to the receipt number.
        /// </summary>
        private bool IsInvoiceExists(List<SAP_PurchaseOrderHistoryItem> itemHistory, string matDocNo) {
            return itemHistory
                .Where(m => m.HistoryType == "Q")
                .Select(m => CreateGRHistoryItem(m))
                .Where(m => m != null)
                .Where(m => m.RefDocNo == matDocNo)
                .Any();
        }


        /// <summary>
        /// Flat copy of one history row's receipt fields, used for netting and quantity matching.
        /// </summary>
        class GRHistoryItem {
            public string MatDocNo { get; set; }
            public string MatDocItem { get; set; }
            public decimal? Quantity { get; set; }
            public bool IsCredit { get; set; }
            public string RefDocNo { get; set; }
            public string RefDocItem { get; set; }
            public decimal? Amount { get; set; }
        }

        /// <summary>
        /// Subtracts each return's quantity (indicator "H") from the receipt with the same document
        /// and item number. It keeps receipts whose remaining quantity is above zero: 10 received
        /// and 4 returned keeps 6, 10 returned drops it. A null quantity also drops the receipt.
        /// </summary>
        private List<GRHistoryItem> PrepareGoodsReceiptHistoryItems(List<GRHistoryItem> items) {
            if (items == null) {
                return null;
            }
            var goodsReceipts = items.Where(m => !m.IsCredit).ToArray();
            var creditMemos = items.Where(m => m.IsCredit).ToArray();
            for (var i = 0; i < creditMemos.Length; ++i) {
                var creditItem = creditMemos[i];
                var goodsReceiptItem = goodsReceipts.FirstOrDefault(m => m.MatDocNo == creditItem.RefDocNo && m.MatDocItem == creditItem.RefDocItem);
                if (goodsReceiptItem != null) {
                    goodsReceiptItem.Quantity -= creditItem.Quantity;
                }
            }
            return goodsReceipts.Where(m => m.Quantity > 0).ToList();
        }

        /// <summary>
        /// Returns null when the row has no values. Missing keys leave their properties unset, and
        /// IsCredit is true only for indicator "H".
        /// </summary>
        private GRHistoryItem CreateGRHistoryItem(SAP_PurchaseOrderHistoryItem item) {
            if (item?.Values == null) {
                return null;
            }
            var goodsReceipt = new GRHistoryItem();
            if (item.Values.TryGetValue("MAT_DOC", out var grValue)) {
                goodsReceipt.MatDocNo = grValue?.ToString();
            }
            if (item.Values.TryGetValue("MATDOC_ITM", out var matDocItemValue)) {
                goodsReceipt.MatDocItem = matDocItemValue?.ToString();
            }
            if (item.Values.TryGetValue("QUANTITY", out var quanValue)) {
                goodsReceipt.Quantity = Convert.ToDecimal(quanValue);
            }
            goodsReceipt.IsCredit = item.Values.TryGetValue("DB_CR_IND", out var indValue) && indValue?.ToString() == "H";
            if (item.Values.TryGetValue("REF_DOC", out var refValue)) {
                goodsReceipt.RefDocNo = refValue?.ToString();
            }
            if (item.Values.TryGetValue("REF_DOC_IT", out var refDocItemValue)) {
                goodsReceipt.RefDocItem = refDocItemValue?.ToString();
            }
            if (item.Values.TryGetValue("VAL_FORCUR", out var amountValue)) {
                goodsReceipt.Amount = Convert.ToDecimal(amountValue);
            }
            return goodsReceipt;
        }

        /// <summary>
        /// Reads PRPS by the object number "PR" + internal number and returns POSID untrimmed.
        /// Returns "" for blank input or no match.
        /// </summary>
        private string GetWBSById(SapConnection connection, string wbsInternalNo) {
            if (string.IsNullOrWhiteSpace(wbsInternalNo)) {
                return "";
            }
            const string wbsTable = "PRPS"; // WBS elements				
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("OBJNR"); // Object Number				
            fields.Rows.Add("POSID"); // Element (work breakdown structure element)	
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add($"OBJNR = 'PR{EscapeQueryValue(wbsInternalNo)}'");
            cmd.Parameters.Add("QUERY_TABLE", wbsTable);
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 2) {
                        if (parts[0]?.Trim().Equals("PR" + wbsInternalNo, StringComparison.InvariantCultureIgnoreCase) ?? false) {
                            return parts[1];
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Reads AUFK for the order and returns (KOSTL, PSPEL) of the row whose order equals
        /// orderNo, ignoring case. Returns ("", "") for blank input or no match.
        /// </summary>
        private Tuple<string, string> GetCcAndWbsByOrderNo(SapConnection connection, string orderNo) {
            if (string.IsNullOrWhiteSpace(orderNo)) {
                return Tuple.Create("", "");
            }
            var cmd = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("AUFNR"); // Order number
            fields.Rows.Add("KOSTL"); // Cost center
            fields.Rows.Add("PSPEL"); // WBS element
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add($"AUFNR = '{EscapeQueryValue(orderNo)}'");
            cmd.Parameters.Add("QUERY_TABLE", "AUFK");
            cmd.Parameters.Add("DELIMITER", ";");
            cmd.Parameters.Add("NO_DATA", " ");
            cmd.Parameters.Add("FIELDS", fields);
            cmd.Parameters.Add("OPTIONS", options);
            var result = cmd.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0) {
                foreach (var row in result.Rows) {
                    var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                    if (parts != null && parts.Length >= 3) {
                        if (parts[0].Equals(orderNo, StringComparison.InvariantCultureIgnoreCase)) {
                            return Tuple.Create(parts[1], parts[2]);
                        }
                    }
                }
            }
            return Tuple.Create("", "");
        }

        /// <summary>
        /// Copies the header structure, shortening VENDOR and SUPPL_VEND by one leading "0000".
        /// </summary>
        private Dictionary<string, object> BuildPurchaseOrderValues(Dictionary<string, object> values) {
            var output = new Dictionary<string, object>();
            foreach (var key in values.Keys) {
                if (new[] { "VENDOR", "SUPPL_VEND" }.Any(name => name.Equals(key, StringComparison.OrdinalIgnoreCase))) {
                    output[key] = TruncateVendorCode(values[key]?.ToString());
                } else {
                    output[key] = values[key];
                }
            }
            return output;
        }

        /// <summary>
        /// Maps the WBS prefix E01, LCE, LEC, LFI or LOP to that prefix, and any other non-empty
        /// element to "EX". Without a WBS element it records an error for the item and returns
        /// null.
        /// </summary>
        private string GetAbbrFirst(Dictionary<string, object> accountValues, string itemLine, List<string> resultErrors) {
            if (accountValues.TryGetValue("WBS_ELEM_E", out var wbsElement)) {
                if (!string.IsNullOrEmpty(wbsElement?.ToString())) {
                    var wbsElementString = wbsElement.ToString();
                    if (wbsElementString.StartsWith("E01", StringComparison.InvariantCultureIgnoreCase)) {
                        return "E01";
                    } else if (wbsElementString.StartsWith("LCE", StringComparison.InvariantCultureIgnoreCase)) {
                        return "LCE";
                    } else if (wbsElementString.StartsWith("LEC", StringComparison.InvariantCultureIgnoreCase)) {
                        return "LEC";
                    } else if (wbsElementString.StartsWith("LFI", StringComparison.InvariantCultureIgnoreCase)) {
                        return "LFI";
                    } else if (wbsElementString.StartsWith("LOP", StringComparison.InvariantCultureIgnoreCase)) {
                        return "LOP";
                    } else {
                        return "EX";
                    }
                }
            }
            resultErrors.Add("Item '" + itemLine + "'. Find WBS Abbreviation failed.");
            return null;
        }

        /// <summary>
        /// Tries in order: the WBS element's responsible person through both caches; the cost
        /// center's person in charge when a controlling area is present; the single cost center of
        /// the order's settlement rule. A filled WBS element ends the search there even when no
        /// name is found. Orders with several or no cost centers add an error and return null.
        /// </summary>
        private string FindBudgetOwner(SapConnection connection, Dictionary<string, object> accountValues, string itemLine, List<string> resultErrors) {
            if (accountValues.TryGetValue("WBS_ELEM_E", out var wbsElement)) {
                if (!string.IsNullOrEmpty(wbsElement?.ToString())) {
                    var wbsElementString = wbsElement.ToString();
            if (responsiblePersonNumberCache == null) {
                    responsiblePersonNumberCache = new Dictionary<string, string>();
                }
                    // A cache miss asks SAP for the number, and only a non-empty answer is stored.
                    if (!responsiblePersonNumberCache.TryGetValue(wbsElementString, out var responsiblePersonNumber)) {
                        responsiblePersonNumber = FindWBSResponsiblePerson(connection, wbsElementString);
                        if (!string.IsNullOrEmpty(responsiblePersonNumber)) {
                            responsiblePersonNumberCache[wbsElementString] = responsiblePersonNumber;
                        }
                    }
                // The whole name table is loaded once, on the first WBS-based lookup of this
                // instance.
                if (responsiblePersonNameCache == null) {
                    responsiblePersonNameCache = GetResponsiblePersons(connection);
                }
                    if (responsiblePersonNumber != null && responsiblePersonNameCache.TryGetValue(responsiblePersonNumber, out var responsiblePerson)) {
                        return responsiblePerson;
                    }
                    return null;
            }
            }
            if (accountValues.TryGetValue("COST_CTR", out var costCenter) && !string.IsNullOrWhiteSpace(costCenter?.ToString())) {
                if (accountValues.TryGetValue("CO_AREA", out var controllingArea) && !string.IsNullOrWhiteSpace(controllingArea?.ToString())) {
                    // The cost center is padded to 10 digits before the detail call.
                    return FindCostCenterBudgetOwner(connection, controllingArea.ToString(), NormalizeCostCenterCode(costCenter.ToString()));
                }
            }
            if (accountValues.TryGetValue("ORDER_NO", out var orderNo) && !string.IsNullOrWhiteSpace(orderNo?.ToString())) {
                CostCenterInfo[] foundCostCenters = FindCostCenterInCOBRB(connection, orderNo.ToString());
                if (foundCostCenters.Length == 1) {
                    return FindCostCenterBudgetOwner(connection, foundCostCenters[0].ControllingArea, foundCostCenters[0].CostCenter);
                } else if (foundCostCenters.Length > 1) {
                    resultErrors.Add($"Item '{itemLine}'. Several cost centers found for order '{orderNo}': {string.Join(", ", foundCostCenters.Select(m => "[" + m.ControllingArea + ":" + m.CostCenter + "]"))}");
                } else {
                    resultErrors.Add($"Item '{itemLine}'. Cost center not found for order '{orderNo}'");
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the BKPF document numbers with the same normalized reference number for types
        /// KR, KG and RE, without repeats, and checks each one for the invoice's vendor. The first
        /// duplicate throws.
        /// </summary>
        private void RunSAPDuplicationCheck(SapConnection connection, SAPInvoice invoice) {
            var additionalInvoicesToCheck = Enumerable.Empty<string>()
                .Union(GetInvoicesByNumber(connection, "KR", invoice.InvoiceNumber))
                .Union(GetInvoicesByNumber(connection, "KG", invoice.InvoiceNumber))
                .Union(GetInvoicesByNumber(connection, "RE", invoice.InvoiceNumber));
            foreach (var docNumberToCheck in additionalInvoicesToCheck.ToList()) {
                CheckForDupliateAndThrow(connection, invoice, docNumberToCheck);
            }
        }

        /// <summary>
        /// Reads the BSEG lines of the document in the invoice's company code. It throws when any
        /// line's vendor equals the normalized invoice vendor exactly. That exception and any read
        /// failure are rethrown as one exception with the whole message chain.
        /// </summary>
        private void CheckForDupliateAndThrow(SapConnection connection, SAPInvoice invoice, string docNumberToCheck){
            try {
                var normVendorId = NormalizeVendorCode(invoice.VendorId);
                var cmd = new SapCommand(ReadFunctionName, connection);
                var fields = new DataTable();
                fields.Columns.Add("FIELDNAME");
                fields.Rows.Add("BELNR");
                fields.Rows.Add("LIFNR");
                fields.Rows.Add("WRBTR");
                var options = new DataTable();
                options.Columns.Add("TEXT");
                options.Rows.Add("BELNR = '" + EscapeQueryValue(docNumberToCheck) + "' AND BUKRS = '" + EscapeQueryValue(invoice.CompanyCode) + "' ");
                cmd.Parameters.Add("QUERY_TABLE", "BSEG");
                cmd.Parameters.Add("DELIMITER", ";");
                cmd.Parameters.Add("NO_DATA", " ");
                cmd.Parameters.Add("FIELDS", fields);
                cmd.Parameters.Add("OPTIONS", options);
                var result = cmd.ExecuteDataSet().Tables["DATA"];
                if (result?.Rows?.Count > 0) {
                    foreach (var row in result.Rows) {
                        var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                        if (parts != null && parts.Length >= 3) {
                            var docNumber = parts[0];
                            var vendorId = parts[1];
                            // A blank vendor never counts as a duplicate.
                            if (!string.IsNullOrWhiteSpace(vendorId) && vendorId == normVendorId) {
                                throw new Exception("Duplicate document found #" + docNumber);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                string errors = this.ExtractMessage(ex);
                throw new Exception("Invoice Duplicate Check throw an exception:\n" + errors);
            }
        }

        /// <summary>
        /// Returns the BELNR values of BKPF rows with this document type and reference. The
        /// reference is sent uppercase and padded to 16 characters. Failures are rethrown with
        /// their message chain.
        /// </summary>
        private List<string> GetInvoicesByNumber(SapConnection connection, string docType, string invoiceNumber) {
            var result = new List<string>();
            try {
                var cmd = new SapCommand(ReadFunctionName, connection);
                var fields = new DataTable();
                fields.Columns.Add("FIELDNAME");
                fields.Rows.Add("BELNR");
                var options = new DataTable();
                options.Columns.Add("TEXT");
                var filter = "BLART = '"+EscapeQueryValue(docType)+"' AND XBLNR = '" + EscapeQueryValue(NormalizeInvoiceNo(invoiceNumber)) + "'";
                options.Rows.Add(filter);
                cmd.Parameters.Add("QUERY_TABLE", "BKPF");
                cmd.Parameters.Add("DELIMITER", ";");
                cmd.Parameters.Add("NO_DATA", " ");
                cmd.Parameters.Add("FIELDS", fields);
                cmd.Parameters.Add("OPTIONS", options);
                var qResult = cmd.ExecuteDataSet().Tables["DATA"];
                if (qResult?.Rows?.Count > 0) {
                    foreach (var row in qResult.Rows) {
                        var parts = ((DataRow)row)[0]?.ToString()?.Split(';');
                        if (parts != null && parts.Length >= 0) {
                            if (!string.IsNullOrWhiteSpace(parts[0])) {
                                result.Add(parts[0]);
                            }
                        }
                    }
                }
                return result;
            } catch (Exception ex) {
                string errors = this.ExtractMessage(ex);
                throw new Exception("Invoice Duplicate check throw an exception:\n" + errors);
            }
        }

        /// <summary>
        /// Calls the duplicate-check function with the invoice data, currency fixed to "USD" and
        /// the document type from BuildDocumentType. The total is formatted with two decimals and
        /// any comma replaced by a dot: 1234.5 gives "1234.50" in any culture.
        /// </summary>
        private void RunSAPZMRMDuplicationCheck(SapConnection connection, SAPInvoice invoice) {
            try {
                var dscmd = new SapCommand("ZMRM_DUPLICATE_INVOICE_CHECK", connection) {
                    Parameters = {
                            { "I_BUKRS", invoice.CompanyCode },
                            { "I_LIFNR", NormalizeVendorCode(invoice.VendorId) },
                            { "I_WAERS", "USD" },
                            { "I_XBLNR", invoice.InvoiceNumber },
                            { "I_BLDAT", invoice.InvoiceDate },
                            { "I_RMWWR", invoice.Total.ToString("0.00").Replace(",", ".") },
                            { "I_XRECH", "X" },
                            { "I_BLART", BuildDocumentType(invoice) }
                        }
                };
                // Any error raised by this call is rethrown with its message chain.
                dscmd.ExecuteRfcOrThrow();
            } catch (Exception ex) {
                string errors = this.ExtractMessage(ex);
                throw new Exception("ZMRM_DUPLICATE_INVOICE_CHECK throw an exception:\n" + errors);
            }
        }

        /// <summary>
        /// Puts one line per exception, from the outer one down the InnerException chain.
        /// </summary>
        private string ExtractMessage(Exception ex) {
            var sb = new StringBuilder();
            Exception scope = ex;
            while (scope != null) {
                sb.AppendLine(scope.Message ?? "");
                scope = scope.InnerException;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted literal. null stays null,
        /// and concatenating it into a WHERE text adds nothing.
        /// </summary>
        private static string EscapeQueryValue(string value) {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Each call gets a new GUID as destination name. Server and instance default to
        /// "localhost" and "00", and the language is fixed to English.
        /// </summary>
        private Dictionary<string, string> BuildConnectionParams() {
            return new Dictionary<string, string>{
                { "NAME", Guid.NewGuid().ToString() },
                { "USER", _settings.UserLogin },
                { "PASSWD", _settings.UserPassword },
                { "CLIENT", _settings.ClientId },
                { "SYSID", _settings.SystemId },
                { "ASHOST", _settings.Server ?? "localhost" },
                { "SYSNR", _settings.InstanceNo ?? "00" },
                { "LANG", "EN" },
                { "MAX_POOL_SIZE", "10" },
                { "IDLE_TIMEOUT", "10" }
            };
        }

        /// <summary>
        /// Removes exactly one leading "0000": "0000123456" gives "123456" and "00000012" gives
        /// "0012".
        /// </summary>
        private string TruncateGLCode(string accountCode) {
            return accountCode?.StartsWith("0000") ?? false ? accountCode.Substring("0000".Length) : accountCode;
        }

        /// <summary>
        /// Prepends "0000" to codes shorter than 10 characters: "123456" gives "0000123456", but
        /// "12" gives only "000012". Null, empty and longer codes are returned unchanged.
        /// </summary>
        private string NormalizeGLCode(string accountCode) {
            if (string.IsNullOrEmpty(accountCode) || accountCode.Length >= 10) {
                return accountCode;
            }
            return "0000" + accountCode;
        }

        /// <summary>
        /// Same single "0000" removal as TruncateGLCode.
        /// </summary>
        private string TruncateVendorCode(string vendorId) {
            return vendorId?.StartsWith("0000") ?? false ? vendorId.Substring("0000".Length) : vendorId;
        }

        /// <summary>
        /// Same "0000" prefix rule as NormalizeGLCode. The result is compared with stored vendor
        /// fields in the duplicate check.
        /// </summary>
        private string NormalizeVendorCode(string vendorId) {
            if (string.IsNullOrEmpty(vendorId) || vendorId.Length >= 10) {
                return vendorId;
            }
            return "0000" + vendorId;
        }

        /// <summary>
        /// Removes one leading "0000", unlike the profit center, which loses every leading zero.
        /// </summary>
        private string TruncateCostCenterCode(string costCenterCode) {
            return costCenterCode?.StartsWith("0000") ?? false ? costCenterCode.Substring("0000".Length) : costCenterCode;
        }

        /// <summary>
        /// Pads with zeros to 10 characters.
        /// </summary>
        private string NormalizeCostCenterCode(string costCenterCode) {
            return Normalize(costCenterCode, 10); // 10 digits
        }

        private string TruncateProfitCenterCode(string profitCenterCode) {
            // Clean leading zeros 0000002098 --> 2098
            return profitCenterCode?.Trim()?.TrimStart('0');
        }

        /// <summary>
        /// Pads with zeros to 10 characters. It is the reverse of TruncateProfitCenterCode for
        /// numeric codes.
        /// </summary>
        private string NormalizeProfitCenterCode(string profitCenterCode) {
            return Normalize(profitCenterCode, 10); // 10 digits
        }

        /// <summary>
        /// Pads with zeros to 12 characters.
        /// </summary>
        private string NormalizeOrderId(string orderId) {
            return Normalize(orderId, 12); // 12 digits
        }

        private string NormalizeInvoiceNo(string invoiceNumber) {
            // upperCase, 16 digits max, filled with trailling spaces
            var noOrder = new StringBuilder();
            // A null invoice number throws here. "inv-42" becomes "INV-42" followed by ten spaces,
            // and longer numbers are cut to 16 characters.
            noOrder.Append(invoiceNumber.ToUpperInvariant());
            while (noOrder.Length < 16)
                noOrder.Append(" ");
            return noOrder.ToString().Substring(0, 16);
        }

        private string NormalizeAccountDocNumber(string docNumber) {
            return Normalize(docNumber, 10); // 10 digits
        }

        /// <summary>
        /// Null or empty gives "". A code as long as count or longer is returned unchanged. A
        /// shorter code gets zeros in front: ("4711", 10) gives "0000004711".
        /// </summary>
        private string Normalize(string code, int count) {
            if (string.IsNullOrEmpty(code)) {
                return "";
            }
            if (code.Length >= count) {
                return code;
            }
            return new string('0', count - code.Length) + code;
        }

        /// <summary>
        /// Turns a blank WBS element into "". Any other value is passed through unchanged.
        /// </summary>
        private string NormalizeWBS(string code) {
            if (string.IsNullOrWhiteSpace(code)) {
                return "";
            }
            return code;
        }

        /// <summary>
        /// Finds the token "BKPFF" in the space-split text and takes the token after it. Only a
        /// token longer than 10 characters yields a result, its first 10 characters:
        /// "510000012310002024" gives "5100000123". Shorter tokens, or no "BKPFF", give null.
        /// </summary>
        private string ParseDocumentNumber(string text) {
            var parts = text.Split(' ').ToList();
            var index = parts.IndexOf("BKPFF");
            if (index != -1 && parts.Count > index + 1) {
                var result = parts[index + 1];
                return (result?.Length > 10) ? result.Substring(0, 10) : null;
            }
            return null;
        }

        /// <summary>
        /// Splits on ';': "1000;2000" gives two codes, and null or "" gives one empty code.
        /// </summary>
        private static string[] ExtractMultipleValues(string values) {
            return (values ?? string.Empty).Split(';');
        }

        /// <summary>
        /// Returns null when any part is null or empty, otherwise the parts joined with "-".
        /// </summary>
        private static string MultiComponentId(params string[] values) {
            if (!values.All(x => !string.IsNullOrEmpty(x))) {
                return null;
            }
            return string.Join("-", values);
        }

        /// <summary>
        /// Copies the dictionaries by entry, so the value objects are shared with the source.
        /// History rows are rebuilt one by one. The source must have a non-null ItemHistory because
        /// the loop reads it directly.
        /// </summary>
        private static SAP_PurchaseOrderItem CloneSapPOItem(SAP_PurchaseOrderItem item) {
            if (item == null) {
                return null;
            }
            var output = new SAP_PurchaseOrderItem() {
                PoItem = item.PoItem,
                BudgetOwnerName = item.BudgetOwnerName,
                Values = item.Values?.ToDictionary(x => x.Key, x => x.Value),
                AccountValues = item.AccountValues?.ToDictionary(x => x.Key, x => x.Value),
                ItemHistory = new List<SAP_PurchaseOrderHistoryItem>()
            };
            foreach (var srcHistoryItem in item.ItemHistory) {
                var history = new SAP_PurchaseOrderHistoryItem {
                    HistoryType = srcHistoryItem.HistoryType
                };
                foreach (var pair in srcHistoryItem.Values) {
                    history.Values.Add(pair.Key, pair.Value);
                }
                output.ItemHistory.Add(history);
            }
            return output;
        }

        /// <summary>
        /// Writes the data set as XML to the temp folder under a name stamped to the second, or
        /// "null" for a null set. A failed write is ignored.
        /// </summary>
        private void SaveResult(DataSet commandResult) {
            var payload = commandResult?.GetXml();
            try {
                var fileName = $"sap-po-{DateTime.Now:yyyyMMdd-HHmmss}.xml";
                File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), payload ?? "null");
            } catch {
            }
        }

        /// <summary>
        /// Returns null for a missing key or a null value, otherwise the value's ToString.
        /// </summary>
        private string GetStringValue(Dictionary<string, object> values, string key) {
            if (!values.TryGetValue(key, out var value)) {
                return null;
            }
            if (value == null) {
                return null;
            }
            return value.ToString();
        }

        /// <summary>
        /// Converts with invariant culture. A missing key or null value gives zero.
        /// </summary>
        private decimal GetDecimalValue(Dictionary<string, object> values, string key) {
            if (values.TryGetValue(key, out var value) && value != null) {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            return decimal.Zero;
        }
    }
}
