/*
 * Reads master data and document status from an SAP system over RFC and posts vendor invoices to
 * it. Public methods either open their own SapConnection from BuildConnectionParams or work on one
 * passed in by the caller. Many reads go through the custom table-read function, which takes
 * QUERY_TABLE, FIELDS and OPTIONS and returns each DATA row as one delimited string that is split
 * by position. Catalog methods shape results into DataTables with fixed column names. PostInvoice
 * sends PO invoices through BAPI_INCOMINGINVOICE_CREATE after loading the PO with
 * GetPurchaseOrder, and other invoices through BAPI_ACC_DOCUMENT_POST with tax split from
 * CALCULATE_TAXES_NET, running the duplicate checks first when enabled and committing afterwards;
 * small Normalize and Truncate helpers add or remove leading zeros between the padded keys sent in
 * queries and the shorter codes returned to callers.
 */
using SAP.Middleware.Connector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Connector;
using Connector.Interfaces;
using Newtonsoft.Json;

namespace SAPConnector
{
    /// <summary>
    /// Holds the connection settings and two lazily filled caches. Every public method that takes
    /// no SapConnection opens and disposes its own connection, so one instance can serve many
    /// calls. The caches, once filled by FindBudgetOwner, live as long as the instance, which makes
    /// it stateful between calls.
    /// </summary>
    public class SAPDataProvider
    {
	    /// <summary>
	    /// Name of the table-read function used by the generic reads in this class. Callers pass
	    /// QUERY_TABLE and usually DELIMITER, NO_DATA, FIELDS and OPTIONS, then take the DATA table
	    /// and split the first column of each row by the delimiter they asked for.
	    /// </summary>
	    private const string ReadFunctionName = "ZMTS_RFC_READ_TABLE";
        
        /// <summary>
        /// Never null after construction. It is read again on every BuildConnectionParams call, so
        /// each new connection uses the values the settings object holds at that moment.
        /// </summary>
        private SAPConnectionSettings _settings;
        /// <summary>
        /// Maps responsible person number to name. It is filled from TCJ04 through
        /// GetResponsiblePersons the first time FindBudgetOwner needs it, and is never refreshed
        /// afterwards.
        /// </summary>
        private Dictionary<string, string> responsiblePersonNameCache;
        /// <summary>
        /// Maps a WBS element, with its dots, to the responsible person number. Only non-empty
        /// numbers are stored, so a WBS without a responsible person is looked up again on every
        /// call.
        /// </summary>
        private Dictionary<string, string> responsiblePersonNumberCache;
        /// <summary>
        /// Split character for DATA rows requested with DELIMITER ';'. ExtractMultipleValues also
        /// uses it to split a company code list such as "1000;2000".
        /// </summary>
        const char SEPARATOR = ';';

        /// <summary>
        /// Only validates and stores the settings. No connection is opened until a method needs
        /// one.
        /// </summary>
        public SAPDataProvider(SAPConnectionSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Tests the settings by logging on and reading the configured user's own details. Logon
        /// and call failures come back as a message string rather than an exception; only the
        /// timeout below is thrown.
        /// </summary>
        public string CheckConnection()
        {
            // Runs on a worker thread, so a hanging connection open is cut off by the wait below.
            var task = Task.Run(() =>
            {
                try
                {
					string userName = _settings.UserLogin;

                    using (var connection = new SapConnection(BuildConnectionParams()))
                    {
                        // Logon errors surface here and are caught below, so a wrong password or
                        // an unreachable host becomes the returned message.
                        connection.Open();

                        // The returned data set is discarded. Only whether the call throws matters
                        // for the check.
                        new SapCommand("BAPI_USER_GET_DETAIL", connection)
                        {
                            Parameters =
                            {
                            { "USERNAME", userName },
                            { "CACHE_RESULTS", "X" }
                        }
                        }.ExecuteDataSet();

                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // For communication errors only the text after the first line starting "ERROR"
                    // is returned. If there is no such line, the whole message is returned.
                    if (ex.InnerException is RfcCommunicationException)
                    {
                        // Example: a message with the lines "LOCATION somewhere" and "ERROR
                        // partner not reached" yields "partner not reached".
                        return ex.InnerException.Message.Split('\n').FirstOrDefault(m => m.StartsWith("ERROR"))?.Substring("ERROR".Length)?.Trim()
                            ?? ex.InnerException.Message;
                    }
                    // Other failures report the inner exception's message when there is one,
                    // otherwise the outer message.
                    return ex.InnerException?.Message ?? ex.Message;
                }
            });
            // The check gives up after 5 seconds, but the background task keeps running. A null
            // result means the user lookup succeeded.
            if (!task.Wait(5000))
            {
                // Thrown rather than returned, so a caller can tell a hanging system apart from a
                // logon failure, which comes back as text.
                throw new Exception("SAP service unavailable");
            }
            // Result does not block here, because Wait has already returned true.
            return task.Result;
        }
        /// <summary>
        /// Builds the vendor catalog with the columns Id, Vendor and PaymentTerm from
        /// BAPI_VENDOR_FIND, using one connection for both the LFB1 terms read and the vendor
        /// search.
        /// </summary>
        public DataTable GetVendorTable()
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                // Payment terms are loaded once for all vendors before the vendor search.
                var paymentTermsDict = GetAllVendorPaymentTerms(connection);
                // Each filter row names one LFA1 field with the value "*". The result rows carry
                // that FIELDNAME back, and the switch below uses it to tell the name rows from the
                // type rows.
                var filter = new DataTable();
                filter.Columns.Add("TABNAME");
                filter.Columns.Add("FIELDNAME");
                filter.Columns.Add("FIELDVALUE");
                filter.Rows.Add("LFA1", "NAME1", "*");
                filter.Rows.Add("LFA1", "KTOKK", "*");

                var command = new SapCommand("BAPI_VENDOR_FIND", connection);
                // MAX_CNT "0" requests no result limit.
                command.Parameters.Add("MAX_CNT", "0");
                command.Parameters.Add("PL_HOLD", "X");
                command.Parameters.Add("SELOPT_TAB", filter);

                // Rows are added positionally in the order id, name, payment term, so this column
                // order must match the Rows.Add call at the end.
                var table = new DataTable();
                table.Columns.Add("Id");
                table.Columns.Add("Vendor");
                table.Columns.Add("PaymentTerm");

                // Collects name and type per vendor number before filtering, because the two
                // values arrive in separate result rows.
                var vendorInfos = new Dictionary<string, VendorInfo>();
                var reader = command.ExecuteReader("RESULT_TAB");
                while (reader.Read())
                {
                    // Rows with either deletion flag set are skipped.
                    if (string.IsNullOrWhiteSpace(reader.Item.GetString("DEL_FLAG_G")) && string.IsNullOrWhiteSpace(reader.Item.GetString("DEL_FLAG_C")))
                    {
                        string vendorNo = reader.Item.GetString("VENDOR_NO");
                        if (!string.IsNullOrWhiteSpace(vendorNo))
                        {
                            // A blank value is ignored before the vendor entry is touched, so it
                            // cannot overwrite a value read earlier.
                            string value = reader.Item.GetString("FIELDVALUE")?.Trim();
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                // BAPI_VENDOR_FIND returns one row per vendor and matched field.
                                // Name and type are merged per vendor number, and a later row for
                                // the same field overwrites the earlier one.
                                if (!vendorInfos.TryGetValue(vendorNo, out var vendorInfo))
                                {
                                    vendorInfo = new VendorInfo() { No = vendorNo };
                                    vendorInfos.Add(vendorNo, vendorInfo);
                                }
                                // Other field names are ignored. The vendor entry has already been
                                // created, so such a vendor still exists with that field null.
                                switch (reader.Item.GetString("FIELDNAME")?.Trim().ToUpper())
                                {
                                    case "NAME1":
                                        vendorInfo.Name = value;
                                        break;
                                    case "KTOKK":
                                        vendorInfo.Type = value;
                                        break;
                                }
                            }
                        }
                    }
                }
                // Vendors of type EMPL and MNFR are left out of the catalog.
                foreach (var vendorInfo in vendorInfos.Where(x => x.Value.Type != "EMPL" && x.Value.Type != "MNFR").Select(x => x.Value))
                {
                    // Example: vendor number 0000012345 gives the id 012345, while its payment
                    // term is looked up under 12345. A vendor with no KTOKK row has a null type
                    // and passes the EMPL/MNFR filter above.
                    string id = TruncateVendorCode(vendorInfo.No);
                    // Payment terms are keyed by the vendor number with every leading zero removed,
                    // while id strips exactly four zeros, so the term is looked up under its own key.
                    string paymentTerm = paymentTermsDict.TryGetValue(vendorInfo.No.Trim().TrimStart('0'), out var term) ? term : "";
                    // Vendors without an LFB1 entry get an empty payment term rather than null.
                    table.Rows.Add(id, vendorInfo.Name, paymentTerm);
                }
                return table;
            }
        }
        /// <summary>
        /// Lists GL accounts for each company code in the ';'-separated compCodes, with one
        /// BAPI_GL_ACC_GETLIST call per code, all on one connection. Description and Type are sent
        /// as empty strings on every row.
        /// </summary>
        public DataTable GetGLCodeTable(string compCodes)
        {
            var table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("GL Code");
            table.Columns.Add("Name");
            table.Columns.Add("Description");
            table.Columns.Add("Type");
            table.Columns.Add("Company Code");

            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                // Example: "1000;2000" runs two lookups, and a null or empty string runs one
                // lookup with an empty company code.
                foreach (var compCode in ExtractMultipleValues(compCodes))
                {
                    var reader = new SapCommand("BAPI_GL_ACC_GETLIST", connection)
                    {
                        Parameters =
                        {
                            { "COMPANYCODE", compCode }
                        }
                    }.ExecuteReader("ACCOUNT_LIST");

                    while (reader.Read())
                    {
                        string code = reader.Item.GetString("GL_ACCOUNT");
                        string longText = reader.Item.GetString("LONG_TEXT")?.Trim();
                        // Accounts without a long text are skipped, so every catalog row has a
                        // name.
                        if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(longText))
                        {
                            // The account loses exactly four leading zeros for display. The Id
                            // also carries the company code, so the same account under two company
                            // codes gets two different Ids.
                            string glCode = TruncateGLCode(code);
                            table.Rows.Add(
                                MultiComponentId(compCode, glCode),
                                glCode,
                                longText,
                                "",
                                "",
                                compCode
                            );
                        }
                    }
                }
                return table;
            }
        }
        /// <summary>
        /// Reads the vendor bank rows from LFBK and returns one row per vendor and bank key of the
        /// given client. No OPTIONS table is sent, so the whole table is requested and the client
        /// filter runs in code.
        /// </summary>
        public DataTable GetVendorPaymentTypeCatalog(string clientID)
        {
            var table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("VendorId");
            table.Columns.Add("BankKey");
            table.Columns.Add("AccountNumber");
            table.Columns.Add("PaymentType");

            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();

                var command = new SapCommand(ReadFunctionName, connection);
                var filter = new DataTable();
                filter.Columns.Add("FIELDNAME");
                filter.Columns.Add("OFFSET");
                filter.Columns.Add("LENGTH");
                // FIELDS rows give the name, offset and length of each column in the row. The
                // values come back joined by ';', so a ';' inside a value shifts every column
                // after it.
                filter.Rows.Add("MANDT", 0, 3);
                filter.Rows.Add("LIFNR", 4, 10);
                filter.Rows.Add("BANKL", 19, 15);
                filter.Rows.Add("BANKN", 35, 18);
                filter.Rows.Add("BVTYP", 57, 4);
                command.Parameters.Add("QUERY_TABLE", "LFBK");
                command.Parameters.Add("DELIMITER", ";");
                command.Parameters.Add("NO_DATA", " ");
                command.Parameters.Add("FIELDS", filter);

                // Only the DATA table is used. Its first column holds the requested fields joined
                // by ';' in FIELDS order.
                DataTable result = command.ExecuteDataSet().Tables["DATA"];
                if (result?.Rows?.Count > 0)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        string[] fields = row[0]?.ToString()?.Split(SEPARATOR);
                        // Rows that split into fewer than five parts are skipped.
                        if (fields.Length >= 5)
                        {
                            string mandt = fields[0]?.Trim() ?? "";
                            // Only leading zeros are stripped here; the number is not trimmed.
                            string vendorId = fields[1]?.TrimStart(new[] { '0' }) ?? "";
                            string bankKey = fields[2]?.Trim() ?? "";
                            string accountNo = fields[3]?.Trim() ?? "";
                            // The payment type is taken as split, without the trimming the other
                            // fields get.
                            string paymentType = fields[4] ?? "";
                            // MANDT is in the row, so only the requested client is kept. The id
                            // joins the vendor number without leading zeros and the bank key.
                            if (mandt.Equals(clientID, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Example: vendor 0000012345 with bank key 5555 gives Id
                                // 123455555, VendorId 12345 and BankKey 5555.
                                table.Rows.Add(vendorId + bankKey, vendorId, bankKey, accountNo, paymentType);
                            }
                        }
                    }
                }
            }
            return table;
        }
        /// <summary>
        /// Reads A053 and returns the distinct jurisdiction and tax code pairs of the given client.
        /// No OPTIONS are sent, so the client filter runs in code, as in
        /// GetVendorPaymentTypeCatalog.
        /// </summary>
        public DataTable GetTaxJurisdictionCatalog(string clientID)
        {
            var table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("Jurisdiction");
            table.Columns.Add("TaxCode");

            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                var command = new SapCommand(ReadFunctionName, connection);
                var filter = new DataTable();
                filter.Columns.Add("FIELDNAME");
                filter.Columns.Add("OFFSET");
                filter.Columns.Add("LENGTH");
                filter.Rows.Add("MANDT", 0, 3);
                filter.Rows.Add("TXJCD", 19, 15);
                filter.Rows.Add("MWSKZ", 16, 2);
                command.Parameters.Add("QUERY_TABLE", "A053");
                command.Parameters.Add("DELIMITER", ";");
                command.Parameters.Add("NO_DATA", " ");
                command.Parameters.Add("FIELDS", filter);

                var result = command.ExecuteDataSet().Tables["DATA"];
                // Holds the concatenated jurisdiction and tax code Ids already added to the table.
                var ids = new HashSet<string>();
                if (result?.Rows?.Count > 0)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        string[] fields = row[0]?.ToString()?.Split(SEPARATOR);
                        // Index 1 is read as TXJCD and index 2 as MWSKZ, matching the order of the
                        // FIELDS rows above. Rows with fewer than three parts are skipped.
                        if (fields.Length >= 3)
                        {
                            string mandt = fields[0]?.Trim() ?? "";
                            string txjcd = fields[1]?.Trim() ?? "";
                            string mwskz = fields[2]?.Trim() ?? "";
                            if (mandt.Equals(clientID, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Duplicate jurisdiction and tax code pairs are skipped. Only the
                                // first row for a pair appears.
                                string id = txjcd + mwskz;
                                if (!ids.Contains(id))
                                {
                                    ids.Add(id);
                                    table.Rows.Add(id, txjcd, mwskz);
                                }
                            }
                        }
                    }
                }
            }
            return table;
        }
        /// <summary>
        /// Lists every project definition, then opens a fresh connection for each one, reloads the
        /// person and department maps, and reads that project's WBS elements into rows with the
        /// columns Id, Name, Profit Center, Responsible Person and Department.
        /// </summary>
        public DataTable GetWBSCatalog()
        {
            // Project definitions are collected first, so the listing connection is closed before
            // the per-project work starts.
            var itemIds = new List<string>();
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                var command = new SapCommand("BAPI_PROJECTDEF_GETLIST", connection);
                var reader = command.ExecuteReader("PROJECT_DEFINITION_LIST");
                while (reader.Read())
                {
                    string wbsElementId = reader.Item.GetString("PROJECT_DEFINITION");
                    if (!string.IsNullOrEmpty(wbsElementId))
                    {
                        itemIds.Add(wbsElementId);
                    }
                }
            }

            var table = new DataTable();
            table.Columns.Add("Id");
            table.Columns.Add("Name");
            table.Columns.Add("Profit Center");
            table.Columns.Add("Responsible Person");
            table.Columns.Add("Department");

            // With N projects this opens N+1 connections and reads TCJ04 and CSKS N times each.
            foreach (string wbsElementId in itemIds)
            {
                using (var connection = new SapConnection(BuildConnectionParams()))
                {
                    connection.Open();

                    // Responsible persons and departments are reloaded for every project.
                    var responsiblePeopleDict = GetResponsiblePersons(connection);
                    var costCenterDepartments = GetAllCostCenterDepartments(connection);

                    var reader = new SapCommand("BAPI_BUS2054_GETDATA", connection)
                    {
                        Parameters =
                        {
                            { "I_PROJECT_DEFINITION", wbsElementId }
                        }
                    }.ExecuteReader("ET_WBS_ELEMENT");
                    while (reader.Read())
                    {
                        // Dots are removed from the WBS id. For example, "A.1000.01.02" becomes
                        // "A10000102", and the length check below applies to that dotless form.
                        string id = reader.Item.GetString("WBS_ELEMENT")?.Replace(".", "");
                        string name = reader.Item.GetString("DESCRIPTION");
                        // Only WBS elements at least 16 characters long after dots are removed are
                        // listed.
                        if (!string.IsNullOrEmpty(id) && id.Length >= 16)
                        {
                            // The profit center loses all its leading zeros, for example
                            // "0000001000" becomes "1000".
                            string profitCenterId = TruncateProfitCenterCode(reader.Item.GetString("PROFIT_CTR"));
                            string responsiblePersonCode = reader.Item.GetString("RESPONSIBLE_NO")?.Trim();
                            // Responsible persons are keyed by the trimmed number. A null number
                            // here makes TryGetValue throw.
                            string responsiblePersonName = responsiblePeopleDict.TryGetValue(responsiblePersonCode, out var p) ? p : null;
                            // CSKS keys have all leading zeros removed, so the cost center is
                            // stripped of all of them too.
                            string departmentCode = TruncateCostCenterCode(reader.Item.GetString("RESPSBL_CCTR"))?.Trim().TrimStart('0');
                            // Example: RESPSBL_CCTR 0000004711 becomes 004711 after truncation and
                            // then 4711 after zero stripping, which matches the key built from a
                            // CSKS row for 0000004711.
                            string department = costCenterDepartments.TryGetValue(departmentCode, out var d) ? d : null;
                            // Missing names, profit centers and departments appear as empty
                            // strings rather than nulls.
                            table.Rows.Add(
                                id,
                                name ?? "",
                                profitCenterId ?? "",
                                responsiblePersonName ?? "",
                                department ?? ""
                            );
                        }
                    }
                }
            }
            return table;
        }
        /// <summary>
        /// Works on the caller's open connection. Reads PAYMENT_METHODS from the COMPANYDETAIL
        /// structure that BAPI_VENDOR_GETDETAIL returns for one vendor and company code.
        /// </summary>
        public string GetVendorPaymentMethod(SapConnection connection, string vendorNo, string companyCode)
        {
            var command = new SapCommand("BAPI_VENDOR_GETDETAIL", connection)
            {
                Parameters =
                {
                    { "VENDORNO", vendorNo },
                    { "COMPANYCODE", companyCode }
                }
            };
            command.ExecuteDataSet();
            // The structure is read only after the call has run.
            var companyDetail = command.GetStructure("COMPANYDETAIL");
            // Returns null rather than an empty string when no method is set.
            string paymentMethod = companyDetail["PAYMENT_METHODS"]?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(paymentMethod))
            {
                return paymentMethod;
            }
            return null;
        }
        /// <summary>
        /// Same BAPI as GetVendorPaymentMethod but reads the BANKDETAIL table. GetPurchaseOrder
        /// uses it to fill VEND_BANK_TYPE.
        /// </summary>
        public string GetVendorPartnerBank(SapConnection connection, string vendorNo, string companyCode)
        {
            var command = new SapCommand("BAPI_VENDOR_GETDETAIL", connection);
            command.Parameters.Add("VENDORNO", vendorNo);
            command.Parameters.Add("COMPANYCODE", companyCode);
            var bankDetail = command.ExecuteDataSet().Tables["BANKDETAIL"];
            // The first bank detail with a partner bank type wins.
            foreach (DataRow row in bankDetail.Rows)
            {
                string v = row["PARTNER_BK"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(v))
                {
                    return v;
                }
            }
            // Gives null when no bank row has a partner bank type.
            return null;
        }
        /// <summary>
        /// Reads QSSKZ from LFB1 for one vendor. No company code condition is sent, so the first
        /// matching row that comes back decides the result. Both posting paths call it with the
        /// vendor already padded by NormalizeVendorCode.
        /// </summary>
        public string GetVendorWTaxCode(SapConnection connection, string vendorNo)
        {
            if (string.IsNullOrWhiteSpace(vendorNo))
            {
                // A blank vendor number returns "" without a call.
                return "";
            }
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("LIFNR");
            fields.Rows.Add("QSSKZ");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            // The vendor number goes into the WHERE text as a quoted literal, with quotes doubled
            // by EscapeLiteral.
            options.Rows.Add("LIFNR = '" + EscapeLiteral(vendorNo) + "'");
            command.Parameters.Add("QUERY_TABLE", "LFB1");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    // Only a row whose LIFNR equals the given number exactly, ignoring case, is
                    // returned. The number must therefore be passed padded as stored.
                    if (fieldValues != null && fieldValues.Length >= 2 && fieldValues[0].Equals(vendorNo, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The code is returned as split, without trimming.
                        return fieldValues[1];
                    }
                }
            }
            // No matching row also gives "", the same as a blank input.
            return "";
        }
        /// <summary>
        /// Loads LIFNR and ZTERM for all vendors in one read, so GetVendorTable needs no call per
        /// vendor. The keys have their leading zeros stripped.
        /// </summary>
        public Dictionary<string, string> GetAllVendorPaymentTerms(SapConnection connection)
        {
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("LIFNR");
            fields.Rows.Add("ZTERM");
            // OPTIONS is sent with no rows, so no WHERE condition is given.
            var options = new DataTable();
            options.Columns.Add("TEXT");
            command.Parameters.Add("QUERY_TABLE", "LFB1");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            var dict = new Dictionary<string, string>();
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    if (fieldValues != null && fieldValues.Length >= 2)
                    {
                        // Example: LIFNR 0000012345 gives the key 12345, and an all-zero number
                        // gives "".
                        var key = fieldValues[0]?.Trim().TrimStart(new[] { '0' }) ?? "";
                        var value = fieldValues[1]?.Trim() ?? "";
                        // The first row per vendor wins. LFB1 is per company code, so the terms
                        // from other company codes are dropped.
                        if (!dict.ContainsKey(key))
                        {
                            dict[key] = value;
                        }
                    }
                }
            }
            return dict;
        }
        /// <summary>
        /// Maps every CSKS cost center to its ABTEI value. No OPTIONS are sent, so rows of all
        /// controlling areas share one key space.
        /// </summary>
        public Dictionary<string, string> GetAllCostCenterDepartments(SapConnection connection)
        {
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("KOSTL");
            fields.Rows.Add("ABTEI");
            command.Parameters.Add("QUERY_TABLE", "CSKS");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            var dict = new Dictionary<string, string>();
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    if (fieldValues != null && fieldValues.Length >= 2)
                    {
                        var key = fieldValues[0]?.Trim().TrimStart(new[] { '0' }) ?? "";
                        var value = fieldValues[1]?.Trim() ?? "";
                        // The first row per cost center wins, and the key has leading zeros
                        // removed.
                        if (!dict.ContainsKey(key))
                        {
                            dict[key] = value;
                        }
                    }
                }
            }
            return dict;
        }
        /// <summary>
        /// Single-vendor form of GetAllVendorPaymentTerms. Both posting paths call it when the
        /// invoice carries no terms, and GetPurchaseOrder calls it to compare against the PO terms.
        /// </summary>
        public string GetVendorPaymentTerms(SapConnection connection, string vendorNo)
        {
            if (string.IsNullOrWhiteSpace(vendorNo))
            {
                return "";
            }
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("LIFNR");
            fields.Rows.Add("ZTERM");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add("LIFNR = '" + EscapeLiteral(vendorNo) + "'");
            command.Parameters.Add("QUERY_TABLE", "LFB1");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    // Same exact-match rule as GetVendorWTaxCode; the value returned is ZTERM.
                    if (fieldValues != null && fieldValues.Length >= 2 && fieldValues[0].Equals(vendorNo, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // ZTERM is returned as split, without trimming.
                        return fieldValues[1];
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Result of CheckPaymentStatus. The header fields come from the first BSEG line and the
        /// clearing fields from the vendor credit line. ClearingDocument and Amount can only be set
        /// from within this assembly.
        /// </summary>
        public class PaymentStatusInfo
        {
            public string CompanyCode { get; set; }
            public string DocumentNumber { get; set; }
            public DateTime? ClearingDate { get; set; }
            public DateTime? ClearingEntryDate { get; set; }
            public string ClearingDocument { get; internal set; }
            public decimal? Amount { get; internal set; }
        }
        /// <summary>
        /// Opens its own connection and delegates. A blank document number returns null without
        /// connecting.
        /// </summary>
        public PaymentStatusInfo CheckPaymentStatus(string docNumberToCheck, string companyCode)
        {
            if (string.IsNullOrWhiteSpace(docNumberToCheck))
            {
                return null;
            }
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                return CheckPaymentStatus(connection, docNumberToCheck, companyCode);
            }
        }
        /// <summary>
        /// Reads the BSEG lines of one accounting document in one company code and extracts its
        /// clearing details. The result is null when no line splits into all nine fields.
        /// </summary>
        private PaymentStatusInfo CheckPaymentStatus(SapConnection connection, string docNumberToCheck, string companyCode)
        {
            try
            {
                var command = new SapCommand(ReadFunctionName, connection);
                var fields = new DataTable();
                fields.Columns.Add("FIELDNAME");
                fields.Rows.Add("BUKRS");
                fields.Rows.Add("BELNR");
                fields.Rows.Add("AUGDT");
                fields.Rows.Add("AUGCP");
                fields.Rows.Add("AUGBL");
                fields.Rows.Add("KOART");
                fields.Rows.Add("SHKZG");
                fields.Rows.Add("LIFNR");
                fields.Rows.Add("WRBTR");
                var options = new DataTable();
                options.Columns.Add("TEXT");
                // The document number is zero-padded to 10 characters, for example "123" becomes
                // "0000000123".
                options.Rows.Add("BELNR = '" + EscapeLiteral(NormalizeAccountDocNumber(docNumberToCheck)) + "' AND BUKRS = '" + EscapeLiteral(companyCode) + "' ");
                command.Parameters.Add("QUERY_TABLE", "BSEG");
                command.Parameters.Add("DELIMITER", ";");
                command.Parameters.Add("NO_DATA", " ");
                command.Parameters.Add("FIELDS", fields);
                command.Parameters.Add("OPTIONS", options);
                DataTable result = command.ExecuteDataSet().Tables["DATA"];
                PaymentStatusInfo info = null;
                if (result?.Rows?.Count > 0)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        // Split on ';' directly, which matches the DELIMITER sent above.
                        var fieldValues = row[0]?.ToString()?.Split(';');
                        // Fields are read by their position in FIELDS order: 0 BUKRS, 1 BELNR, 2
                        // AUGDT, 3 AUGCP, 4 AUGBL, 5 KOART, 6 SHKZG, 7 LIFNR, 8 WRBTR.
                        if (fieldValues != null && fieldValues.Length >= 9)
                        {
                            // Company code and document number come from the first returned line.
                            if (info == null)
                            {
                                info = new PaymentStatusInfo()
                                {
                                    CompanyCode = fieldValues[0],
                                    DocumentNumber = fieldValues[1]
                                };
                            }
                            // Clearing data is taken from the first vendor (K) credit (H) line
                            // that has a vendor number. Later lines are ignored. With no such line
                            // the result has only the header fields.
                            if (fieldValues[5]?.Trim() == "K")
                            {
                                if (fieldValues[6]?.Trim() == "H")
                                {
                                    if (!string.IsNullOrEmpty(fieldValues[7]))
                                    {
                                        // A blank or unparseable date leaves the property null
                                        // instead of failing the whole check.
                                        if (DateTime.TryParseExact(fieldValues[2], "yyyyMMdd", null, DateTimeStyles.None, out var d))
                                        {
                                            info.ClearingDate = d;
                                        }
                                        if (DateTime.TryParseExact(fieldValues[3], "yyyyMMdd", null, DateTimeStyles.None, out var d1))
                                        {
                                            info.ClearingEntryDate = d1;
                                        }
                                        if (!string.IsNullOrEmpty(fieldValues[4]))
                                        {
                                            info.ClearingDocument = fieldValues[4];
                                        }
                                        // WRBTR is parsed as en-US, so '.' is the decimal point.
                                        if (decimal.TryParse(fieldValues[8], NumberStyles.Any, new CultureInfo("en-US"), out var a))
                                        {
                                            info.Amount = a;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                // Still null when no line had nine fields.
                return info;
            }
            catch (Exception ex)
            {
                // Every failure comes back as a plain Exception carrying the chain of inner
                // messages.
                throw new Exception("Check payment status failed:\n" + ExtractMessage(ex));
            } 
        }
        /// <summary>
        /// Asks SAP to compute tax for each invoice item. Returns one SAPTaxResult per returned tax
        /// condition, tagged with the ItemNo of the item it belongs to. Every input line is sent
        /// with the currency USD and the invoice's single tax code.
        /// </summary>
        private List<SAPTaxResult> CALCULATE_TAXES_NET(SapConnection connection, SAPInvoice invoice)
        {
            /* Input */
            var input = new DataTable();
            input.Columns.Add("POSNR");
            input.Columns.Add("BUKRS");
            input.Columns.Add("MWSKZ");
            input.Columns.Add("TXJCD");
            input.Columns.Add("WAERS");
            input.Columns.Add("WRBTR");
            for (int i = 0; i < invoice.Items.Count; i++)
            {
                var item = invoice.Items[i];
                // Each item's jurisdiction is resolved with up to three table reads. An empty
                // result falls back to the invoice header jurisdiction.
                string itemJurisdiction = GetItemJurisdiction(connection, item);
                // POSNR is the 1-based item position; it is mapped back to invoice.Items below.
                input.Rows.Add(
                    (i + 1).ToString(),
                    invoice.CompanyCode,
                    invoice.TaxCode,
                    !string.IsNullOrWhiteSpace(itemJurisdiction) ? itemJurisdiction : invoice.TaxJurisdiction ?? "",
                    "USD",
                    item.Total
                );
            }
            var command = new SapCommand("CALCULATE_TAXES_NET", connection)
            {
                Parameters =
                {
                    { "TAX_ITEM_IN", input }
                }
            };
            DataSet result = command.ExecuteDataSet();
            /* Output */
            var list = new List<SAPTaxResult>();
            // Each output row is one tax condition, so one item can produce several results.
            foreach (DataRow row in result.Tables["TAX_ITEM_OUT"]?.Rows)
            {
                string kschl = row["KSCHL"]?.ToString()?.Trim();
                string ktosl = row["KTOSL"]?.ToString()?.Trim();
                string txjcd = row["TXJCD"]?.ToString()?.Trim();
                string txjcdDeep = row["TXJCD_DEEP"]?.ToString()?.Trim();
                decimal fwste = Convert.ToDecimal(row["FWSTE"]); // tax amount per tax condition
                decimal wrbtr = Convert.ToDecimal(row["WRBTR"]); // tax base per tax condition
                // The rate is later used by PostInvoice_KRKG to split each item's tax across its
                // conditions.
                decimal msatz = Convert.ToDecimal(row["MSATZ"]);
                // Rows without a numeric POSNR are skipped.
                if (int.TryParse(row["POSNR"]?.ToString()?.Trim(), out var posnr))
                {
                    // posnr - 1 indexes back into invoice.Items, so the POSNR values returned must
                    // be the 1-based positions that were sent.
                    list.Add(new SAPTaxResult()
                    {
                        COND_KEY = kschl,
                        ACCT_KEY = ktosl,
                        TaxJurisdiction = txjcd,
                        TaxJurisdictionDeep = txjcdDeep,
                        TaxAmount = fwste,
                        TaxBase = wrbtr,
                        TaxRate = msatz,
                        ItemNo = invoice.Items[posnr - 1].ItemNo
                    });
                }
            }
            return list;
        }
        /// <summary>
        /// Tries the item's cost center first, then the WBS element's own jurisdiction, then the
        /// WBS element's responsible cost center. Returns "" when none of them yields a value.
        /// </summary>
        private string GetItemJurisdiction(SapConnection connection, SAPInvoiceItem item)
        {
            // In logical order. Cost center overrides WBS
            var taxJurByCC = !string.IsNullOrWhiteSpace(item.CostCenterId) ? GetTaxJurByCostCenter(connection, item.CostCenterId) : null;
            if (!string.IsNullOrWhiteSpace(taxJurByCC))
            {
                return taxJurByCC;
            }
            // Holds (TXJCD, FKSTL) of the WBS element, or null when no WBS is given or found.
            var index = !string.IsNullOrWhiteSpace(item.WBSElementId) ? GetTaxJurAndCostCenterByWBS(connection, item.WBSElementId) : null;
            if (!string.IsNullOrWhiteSpace(index?.Item1))
            {
                return index.Item1;
            }
            // When the WBS lookup gave nothing, this becomes a lookup with "" that returns ""
            // without a call.
            return GetTaxJurByCostCenter(connection, index?.Item2 ?? "") ?? "";
        }
        /// <summary>
        /// Reads PRPS by POSID, the WBS id exactly as given. Returns the jurisdiction and
        /// responsible cost center from the first row, or null when no row splits into three parts.
        /// </summary>
        private Tuple<string, string> GetTaxJurAndCostCenterByWBS(SapConnection connection, string wbsElementId)
        {
            if (string.IsNullOrWhiteSpace(wbsElementId))
            {
                return null;
            }
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("PSPNR");
            fields.Rows.Add("TXJCD");
            fields.Rows.Add("FKSTL");

            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add("POSID = '" + EscapeLiteral(wbsElementId) + "'");
            command.Parameters.Add("QUERY_TABLE", "PRPS");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);

            DataTable result = command.ExecuteDataSet()?.Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    if (fieldValues != null && fieldValues.Length >= 3)
                    {
                        // The first returned row is used, as (TXJCD, FKSTL).
                        return Tuple.Create(fieldValues[1], fieldValues[2]);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Reads CSKS by the cost center padded to 10 characters. For example, 4711 is queried as
        /// 0000004711. A blank input returns "" without a call.
        /// </summary>
        private string GetTaxJurByCostCenter(SapConnection connection, string costCenter)
        {
            if (string.IsNullOrWhiteSpace(costCenter))
            {
                return "";
            }
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("KOKRS");
            fields.Rows.Add("KOSTL");
            fields.Rows.Add("TXJCD");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            options.Rows.Add("KOSTL = '" + EscapeLiteral(NormalizeCostCenterCode(costCenter)) + "'");
            command.Parameters.Add("QUERY_TABLE", "CSKS");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet()?.Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    if (fieldValues != null && fieldValues.Length >= 3)
                    {
                        // Only rows in controlling area CLNG are accepted.
                        if (fieldValues[0]?.Trim()?.ToString() == "CLNG")
                        {
                            // The jurisdiction is returned as split, without trimming.
                            return fieldValues[2];
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Runs the custom conversion function on an external WBS id. It is called once per
        /// PO-invoice item and again for each WBS plan group check, each time as a separate RFC
        /// call.
        /// </summary>
        private string GetWBSId(SapConnection connection, string wbsString)
        {
            if (string.IsNullOrWhiteSpace(wbsString))
            {
                return "";
            }
            var command = new SapCommand("ZCONVERSION_EXIT_ABPSP_INPUT", connection)
            {
                Parameters =
                {
                    { "INPUT", wbsString }
                }
            };
            command.ExecuteDataSet();
            // Returns the internal form produced by the conversion function, or "" on empty input.
            return command.GetValue("OUTPUT")?.ToString() ?? "";
        }
        /// <summary>
        /// Reads TCJ04 without a FIELDS list, so every column comes back. The second column becomes
        /// the key and the third the name; the fixed indexes assume the column order noted below.
        /// </summary>
        public Dictionary<string, string> GetResponsiblePersons(SapConnection connection)
        {
            var list = new Dictionary<string, string>();
            var reader = new SapCommand(ReadFunctionName, connection)
            {
                Parameters =
                {
                    { "QUERY_TABLE", "TCJ04" },
                    { "DELIMITER", "|" }
                }
            }.ExecuteReader("DATA");

            while (reader.Read())
            {
                // Without a FIELDS list the row is read from the WA column of DATA.
                string row = reader.Item.GetString("WA");
                if (!string.IsNullOrEmpty(row))
                {
                    // Rows are split on '|', matching the DELIMITER set above; index 2 is taken as
                    // the name.
                    string[] values = row.Split("|".ToCharArray());
                    // CLIENT,PERNR,NACHN,VORNA,...
                    if (values.Length >= 3)
                    {
                        string pernr = values[1]?.Trim();
                        if (!string.IsNullOrEmpty(pernr))
                        {
                            // A later row with the same number overwrites an earlier one.
                            list[pernr] = values[2]?.Trim() ?? "";
                        }
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Fetches several WBS elements in one BAPI_BUS2054_GETDATA call. Returns each dotless id
        /// with its responsible number, which is not trimmed here.
        /// </summary>
        public DataTable FindWBSResponsiblePersons(string[] wbsElements)
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                var result = new DataTable();
                result.Columns.Add("Id");
                result.Columns.Add("ResponsibleNo");

                var itemsTable = new DataTable();
                itemsTable.Columns.Add("WBS_ELEMENT");
                foreach (var item in wbsElements)
                {
                    itemsTable.Rows.Add(item);
                }

                var reader = new SapCommand("BAPI_BUS2054_GETDATA", connection)
                {
                    Parameters =
                    {
                        { "IT_WBS_ELEMENT", itemsTable }
                    }
                }.ExecuteReader("ET_WBS_ELEMENT");

                while (reader.Read())
                {
                    string id = reader.Item.GetString("WBS_ELEMENT")?.Replace(".", "");
                    string responsibleNo = reader.Item.GetString("RESPONSIBLE_NO");
                    if (!string.IsNullOrEmpty(id))
                    {
                        result.Rows.Add(id, responsibleNo ?? "");
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Single-element form that works on the caller's connection. Returns the trimmed number of
        /// the first returned element, or null when nothing comes back.
        /// </summary>
        public string FindWBSResponsiblePerson(SapConnection connection, string wbsElement)
        {
            var itemsTable = new DataTable();
            itemsTable.Columns.Add("WBS_ELEMENT");
            itemsTable.Rows.Add(wbsElement);

            var reader = new SapCommand("BAPI_BUS2054_GETDATA", connection)
            {
                Parameters =
                {
                    { "IT_WBS_ELEMENT", itemsTable }
                }
            }.ExecuteReader("ET_WBS_ELEMENT");

            if (reader.Read())
            {
                return reader.Item.GetString("RESPONSIBLE_NO")?.Trim();
            }
            return null;
        }
        /// <summary>
        /// Reads PERSON_IN_CHARGE from BAPI_COSTCENTER_GETDETAIL1. The cost center is sent exactly
        /// as passed, and an empty value gives null.
        /// </summary>
        public string FindCostCenterBudgetOwner(SapConnection connection, string controllingArea, string costCenter)
        {
            var command = new SapCommand("BAPI_COSTCENTER_GETDETAIL1", connection)
            {
                Parameters =
                {
                    { "CONTROLLINGAREA", controllingArea },
                    { "COSTCENTER", costCenter }
                }
            };

            command.ExecuteDataSet();
            var costCenterDetail = command.GetStructure("COSTCENTERDETAIL");
            string personInCharge = costCenterDetail["PERSON_IN_CHARGE"]?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(personInCharge))
            {
                return personInCharge;
            }
            return null;
        }
        /// <summary>
        /// Same call, but returns PROFIT_CTR with all its leading zeros removed. For example,
        /// 0000001000 gives 1000, and an all-zero value gives null.
        /// </summary>
        public string FindCostCenterProfitCenter(SapConnection connection, string controllingArea, string costCenter)
        {
            var command = new SapCommand("BAPI_COSTCENTER_GETDETAIL1", connection)
            {
                Parameters =
                {
                    { "CONTROLLINGAREA", controllingArea },
                    { "COSTCENTER", costCenter }
                }
            };
            command.ExecuteDataSet();
            var costCenterDetail = command.GetStructure("COSTCENTERDETAIL");
            string profitCenter = TruncateProfitCenterCode(costCenterDetail["PROFIT_CTR"]?.ToString());
            if (!string.IsNullOrEmpty(profitCenter))
            {
                return profitCenter;
            }
            return null;
        }
        /// <summary>
        /// One detail call returns owner, profit center and department together. Unlike the
        /// single-field methods, empty values come back as empty strings rather than null.
        /// </summary>
        private CostCenterAdditionalInfo FindCostCenterAdditionalInfo(SapConnection connection, string controllingArea, string costCenter)
        {
            var command = new SapCommand("BAPI_COSTCENTER_GETDETAIL1", connection)
            {
                Parameters =
                {
                    { "CONTROLLINGAREA", controllingArea },
                    { "COSTCENTER", costCenter }
                }
            };
            command.ExecuteDataSet();
            var costCenterDetail = command.GetStructure("COSTCENTERDETAIL");
            string budgetOwner = costCenterDetail["PERSON_IN_CHARGE"]?.ToString()?.Trim();
            string profitCenter = TruncateProfitCenterCode(costCenterDetail["PROFIT_CTR"]?.ToString());
            string department = costCenterDetail["DEPARTMENT"]?.ToString()?.Trim();
            return new CostCenterAdditionalInfo()
            {
                BudgetOwner = budgetOwner,
                ProfitCenter = profitCenter,
                Department = department
            };
        }
        /// <summary>
        /// Opens a connection and returns the distinct pairs of controlling area and cost center
        /// from the order's settlement rules.
        /// </summary>
        public CostCenterInfo[] FindCostCenterInCOBRB(string orderNumber)
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                return FindCostCenterInCOBRB(connection, orderNumber);
            }
        }
        /// <summary>
        /// Reads COBRB by object number and throws on a null or empty order number.
        /// </summary>
        private CostCenterInfo[] FindCostCenterInCOBRB(SapConnection connection, string orderNumber)
        {
            if (string.IsNullOrEmpty(orderNumber))
            {
                throw new ArgumentNullException(nameof(orderNumber));
            }
            // The order object number is "OR" followed by the order number zero-padded to 12
            // digits. Example: "4711" becomes "OR000000004711".
            string cobrbObjNr = orderNumber.Length >= 14 ? orderNumber : "OR" + NormalizeOrderId(orderNumber);
            var whereClause = new DataTable();
            whereClause.Columns.Add("TEXT");
            // An order of 14 or more characters is taken as a full object number and used as
            // given.
            whereClause.Rows.Add($"OBJNR LIKE '{EscapeLiteral(cobrbObjNr)}'");
            var command = new SapCommand(ReadFunctionName, connection)
            {
                Parameters =
                {
                    { "QUERY_TABLE", "COBRB" },
                    { "DELIMITER", "|" },
                    { "OPTIONS", whereClause }
                }
            };
            DataSet result = command.ExecuteDataSet();
            // With no FIELDS list sent, the returned FIELDS table describes the column order of
            // each DATA row.
            DataTable fieldsTable = result.Tables["FIELDS"];
            // Column positions are looked up by name because no FIELDS list is sent, so every
            // column comes back. A missing name throws.
            int indexKOKRS = FindFieldIndex(fieldsTable, "KOKRS");
            int indexKOSTL = FindFieldIndex(fieldsTable, "KOSTL");
            var list = new List<CostCenterInfo>();
            foreach (DataRow row in result.Tables["DATA"].Rows)
            {
                // Rows are split on '|', which matches the DELIMITER sent above.
                string[] fieldValues = row["WA"]?.ToString().Split("|".ToCharArray());
                // A short row yields null for the missing value, and the check below then skips
                // it.
                string controllingAreaValue = fieldValues != null && fieldValues.Length > indexKOKRS ? fieldValues[indexKOKRS] : null;
                string costCenterValue = fieldValues != null && fieldValues.Length > indexKOSTL ? fieldValues[indexKOSTL] : null;
                // Each controlling area and cost center pair appears only once, whatever number of
                // settlement rules is found.
                if (!string.IsNullOrEmpty(controllingAreaValue) && !string.IsNullOrEmpty(costCenterValue) && !list.Any(m => m.ControllingArea == controllingAreaValue && m.CostCenter == costCenterValue))
                {
                    list.Add(new CostCenterInfo()
                    {
                        ControllingArea = controllingAreaValue,
                        CostCenter = costCenterValue
                    });
                }
            }
            return list.ToArray();
        }
        /// <summary>
        /// Returns the row position of a field in the returned FIELDS table. That position is also
        /// the index of its value in each split DATA row.
        /// </summary>
        private int FindFieldIndex(DataTable fieldsTable, string name)
        {
            for (int i = 0; i < fieldsTable.Rows.Count; i++)
            {
                // Compares with the current culture ignoring case.
                if (String.Equals(fieldsTable.Rows[i]["FIELDNAME"].ToString(), name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return i;
                }
            }
            throw new Exception($"Field '{name}' not found in fields table");
        }
        /// <summary>
        /// Lists cost centers per company code in compCodes, using one connection for all calls.
        /// Each cost center is enriched through FindCostCenterAdditionalInfo with its profit
        /// center, owner and department.
        /// </summary>
        public DataTable GetCostCenterCatalog(string compCodes)
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();

                // ItemId combines the company code with the shortened id, while Id is the cost
                // center without four leading zeros.
                var result = new DataTable();
                result.Columns.Add("ItemId");
                result.Columns.Add("Id");
                result.Columns.Add("Name");
                result.Columns.Add("Profit Center");
                result.Columns.Add("Responsible Person");
                result.Columns.Add("Department");
                result.Columns.Add("Company Code");

                foreach (var compCode in ExtractMultipleValues(compCodes))
                {
                    var reader = new SapCommand("BAPI_COSTCENTER_GETLIST", connection)
                    {
                        Parameters =
                        {
                            { "COMPANYCODE", compCode ?? "" }
                        }
                    }.ExecuteReader("COSTCENTER_LIST");

                    while (reader.Read())
                    {
                        string controllingArea = reader.Item.GetString("CO_AREA");
                        string costCenter = reader.Item.GetString("COSTCENTER");
                        string costCenterName = reader.Item.GetString("COCNTR_TXT");
                        // Entries without a cost center number are skipped.
                        if (!string.IsNullOrEmpty(costCenter))
                        {
                            // This means one extra detail call per cost center.
                            var costCenterAdditionalInfo = FindCostCenterAdditionalInfo(connection, controllingArea, costCenter);
                            // Example: company 1000 and cost center 0000004711 give Id 004711 and
                            // ItemId 1000-004711.
                            var id = TruncateCostCenterCode(costCenter);
                            // The ItemId is null when the company code or id is empty.
                            result.Rows.Add(
                                MultiComponentId(compCode, id),
                                id,
                                costCenterName ?? "",
                                TruncateProfitCenterCode(costCenterAdditionalInfo?.ProfitCenter ?? ""),
                                costCenterAdditionalInfo?.BudgetOwner ?? "",
                                costCenterAdditionalInfo?.Department,
                                compCode
                            );
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Returns the raw DataSet of BAPI_INCOMINGINVOICE_GETLIST with both document flags set. No
        /// filtering or shaping is done here.
        /// </summary>
        public DataSet GetInvoices()
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                var command = new SapCommand("BAPI_INCOMINGINVOICE_GETLIST", connection)
                {
                    Parameters =
                    {
                        { "TM_DOCUMENTS", "X" },
                        { "ERP_DOCUMENTS", "X" },
                    }
                };
                return command.ExecuteDataSet();
            }
        }
        /// <summary>
        /// Returns the raw cost center list for controlling area CLNG.
        /// </summary>
        public DataSet GetCostCenters()
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();

                var command = new SapCommand("BAPI_COSTCENTER_GETLIST", connection)
                {
                    Parameters =
                    {
                        { "CONTROLLINGAREA", "CLNG" },
                    }
                };
                return command.ExecuteDataSet();
            }
        }
        /// <summary>
        /// Looks up the controlling area of a company code. Returns the CONTROLLINGAREAID export as
        /// a string, or null when GetValue gives null.
        /// </summary>
        public string GetControllingArea(string compCode)
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                var cmd = new SapCommand("BAPI_CONTROLLINGAREA_FIND", connection)
                {
                    Parameters =
                    {
                        { "COMPANYCODEID", compCode ?? "" }
                    }
                };
                cmd.ExecuteRfcTables();
                return cmd.GetValue("CONTROLLINGAREAID")?.ToString();
            }
        }
        /// <summary>
        /// Lists the cost elements of a controlling area as Id, Name and Description. Rows without
        /// a cost element number are skipped, and a null name or description becomes "".
        /// </summary>
        public DataTable GetCostElements(string controllingArea)
        {
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                var table = new DataTable();
                table.Columns.Add("Id");
                table.Columns.Add("Name");
                table.Columns.Add("Description");
                var reader = new SapCommand("BAPI_COSTELEM_GETLIST", connection)
                {
                    Parameters =
                    {
                        { "COAREA", controllingArea ?? "" }
                    }
                }.ExecuteReader("COSTELEMENTLIST");
                while (reader.Read())
                {
                    string costElem = reader.Item.GetString("COST_ELEM");
                    string name = reader.Item.GetString("NAME");
                    string descript = reader.Item.GetString("DESCRIPT");
                    if (!string.IsNullOrEmpty(costElem))
                    {
                        table.Rows.Add(
                            costElem,
                            name ?? "",
                            descript ?? ""
                        );
                    }
                }
                return table;
            }
        }
        /// <summary>
        /// Returns the EKBE history rows of one purchase order. A null PO number gives an empty
        /// list without a call.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialDocumentItemsByPO(SapConnection connection, string poNo)
        {
            if (poNo == null)
            {
                return new List<SAP_MaterialDocumentItem>();
            }
            return GetMaterialDocumentItemsQuery(connection, $"EBELN = '{EscapeLiteral(poNo)}'");
        }
        /// <summary>
        /// Returns the EKBE rows whose BELNR equals the given document number as passed. A null
        /// number gives an empty list.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialDocumentItemsByGR(SapConnection connection, string grNo)
        {
            if (grNo == null)
            {
                return new List<SAP_MaterialDocumentItem>();
            }
            return GetMaterialDocumentItemsQuery(connection, $"BELNR = '{EscapeLiteral(grNo)}'");
        }
        /// <summary>
        /// Runs one EKBE read with the given WHERE text. Each row is mapped into
        /// SAP_MaterialDocumentItem by its position in the FIELDS order.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialDocumentItemsQuery(SapConnection connection, string query)
        {
            var list = new List<SAP_MaterialDocumentItem>();
            // A blank but non-null query sends an OPTIONS table with no rows.
            if (query == null)
            {
                return list;
            }
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("EBELN");
            fields.Rows.Add("EBELP");
            fields.Rows.Add("BELNR");
            fields.Rows.Add("GJAHR");
            fields.Rows.Add("BUZEI");
            fields.Rows.Add("LFBNR");
            fields.Rows.Add("LFPOS");
            fields.Rows.Add("WRBTR");
            fields.Rows.Add("MENGE");
            fields.Rows.Add("SHKZG");
            fields.Rows.Add("VGABE");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            if (!string.IsNullOrWhiteSpace(query))
            {
                options.Rows.Add(query);
            }
            command.Parameters.Add("QUERY_TABLE", "EKBE");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    // Rows with fewer than 11 columns are skipped.
                    if (fieldValues?.Length >= fields.Rows.Count)
                    {
                        // Every number field loses its leading zeros, for example EBELP 00010
                        // becomes 10. Amount and quantity are parsed with the current culture and
                        // fall back to 0.
                        list.Add(new SAP_MaterialDocumentItem()
                        {
                            PO = fieldValues[0]?.TrimStart('0') ?? "",
                            POItem = fieldValues[1]?.TrimStart('0') ?? "",
                            MatDocNo = fieldValues[2]?.TrimStart('0') ?? "",
                            MatDocYear = fieldValues[3]?.TrimStart('0') ?? "",
                            MatDocItem = fieldValues[4]?.TrimStart('0') ?? "",
                            ServiceEnterySheet = fieldValues[5]?.TrimStart('0') ?? "",
                            ServiceEnteryItem = fieldValues[6]?.TrimStart('0') ?? "",
                            Amount = decimal.TryParse(fieldValues[7]?.Trim() ?? "", out var amount) ? amount : 0,
                            Quantity = decimal.TryParse(fieldValues[8]?.Trim() ?? "", out var quantity) ? quantity : 0,
                            IsCredit = fieldValues[9]?.Trim() == "H",
                            EventType = int.TryParse(fieldValues[10]?.Trim(), out var eventTypeInt) ? eventTypeInt : (int?)null
                        });
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Fills blank ItemNo values in place on the caller's invoice, numbering only the blank
        /// lines in their order. A null invoice or item list is left alone.
        /// </summary>
        private void UpdateLineNoForEmptyLines(SAPInvoice invoice)
        {
            // Generates LINENO (= ItemNo) for manually added lines
            // Updating original ItemNo might break SAP Dupe Check
            int gen = 1;
            if (invoice?.Items != null)
            {
                foreach (var item in invoice.Items)
                {
                    if (string.IsNullOrWhiteSpace(item.ItemNo))
                    {
                        // Generated numbers start with '#', so they cannot collide with real
                        // numeric item numbers. Example: two blank lines become "#1" and "#2".
                        item.ItemNo = $"#{gen++}";
                    }
                }
            }
        }
	    /// <summary>
	    /// Outcome of a posting attempt. Errors and Messages are null rather than empty when there
	    /// is nothing to report, DocumentNumber is null when SAP returned none, and
	    /// NoFundsAvailable is set only by the funds check in PostInvoice_RE.
	    /// </summary>
	    public class PostInvoiceResult
        {
            public bool NoFundsAvailable { get; set; }
            public string[] Errors { get; set; }
            public string[] Messages { get; set; }
            public string DocumentNumber { get; set; }
            public string LogFilePath { get; set; }
        }
        /// <summary>
        /// Returns whatever the chosen path returns. Exceptions from the accounting path propagate,
        /// while the PO path reports a failed create call inside the result.
        /// </summary>
        public PostInvoiceResult PostInvoice(SAPInvoice invoice, bool requestLogging)
        {
            // This must run before posting, so every item has an ItemNo for tax matching and PO
            // item lookup.
            UpdateLineNoForEmptyLines(invoice);
            // A PO number means a logistics invoice (RE). Without one the document goes through
            // the accounting post as KR for a non-negative total or KG for a negative one.
            if (BuildDocumentType(invoice) == "RE")
            {
                // Example: a PO invoice with total -50.00 goes to the credit memo branch and is
                // posted with total 50.00.
                if (invoice.Total >= decimal.Zero)
                {
                    return PostInvoice_RE(invoice, false, requestLogging);
                }
                else
                {
                    // A negative PO invoice is turned positive in place, including its items, and
                    // posted as a credit memo. The caller's invoice object keeps these absolute
                    // values afterwards.
                    PrepareForCreditMemo(invoice);
                    return PostInvoice_RE(invoice, true, requestLogging);
                }
            }
            else
            {
                return PostInvoice_KRKG(invoice, requestLogging);
            }
        }
        /// <summary>
        /// Makes all amounts and quantities non-negative in place, so items of mixed sign all end
        /// up positive.
        /// </summary>
        private void PrepareForCreditMemo(SAPInvoice invoice)
        {
            invoice.Tax = Math.Abs(invoice.Tax);
            invoice.Freight = Math.Abs(invoice.Freight);
            invoice.Total = Math.Abs(invoice.Total);
            foreach (var item in invoice.Items)
            {
                item.Qty = Math.Abs(item.Qty);
                item.Amount = Math.Abs(item.Amount);
                item.Total = Math.Abs(item.Total);
            }
        }
        /// <summary>
        /// Example: a blank PO number with total -10 gives KG, while any PO number gives RE
        /// whatever the sign.
        /// </summary>
        private static string BuildDocumentType(SAPInvoice invoice)
        {
            // Same rule as BuildDocumentTypeForInvoice.
            return !string.IsNullOrWhiteSpace(invoice.PONumber) ? "RE" : (invoice.Total >= decimal.Zero ? "KR" : "KG");
        }
        /// <summary>
        /// Runs both duplicate checks on demand without posting anything. Returns normally when no
        /// duplicate is found and throws otherwise.
        /// </summary>
        public void CheckInvoiceDeduplication(SAPInvoice invoice)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }
            try
            {
				string userName = _settings.UserLogin;
                using (var connection = new SapConnection(BuildConnectionParams()))
                {
                    connection.Open();
                    var session = new SapSession(connection);
	                // Both checks share one session on one connection.
	                session.StartSession();
                     
	                RunSAPDuplicationCheck(connection, invoice);
					RunSAPZMRMDuplicationCheck(connection, invoice);

	                // EndSession runs only when both checks pass. Otherwise the exception leaves
	                // the block, and the using statement disposes the connection.
	                session.EndSession();
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a duplicate found, is written to the console and raised
                // to the caller.
                Console.WriteLine("Caught exception:\r\n" + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Posts a non-PO invoice as an accounting document. It builds one payable line, one GL
        /// line per item carrying its share of tax, and tax lines per tax condition, numbering
        /// ITEMNO_ACC from 1 across all tables.
        /// </summary>
        public PostInvoiceResult PostInvoice_KRKG(SAPInvoice invoice, bool requestLogging)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            string userName = _settings.UserLogin;
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();

                // The vendor gets four leading zeros when it is shorter than 10 characters, for
                // example 123456 becomes 0000123456.
                string vendorNo = NormalizeVendorCode(invoice.VendorId);

                // Read before posting so that the payable line can carry the withholding code when
                // tax is positive.
                string vendorWTaxCode = GetVendorWTaxCode(connection, vendorNo);
                string partnerBk = invoice.VendorBankType;
                // Zero tax with code I0 and no header jurisdiction posts the payable and GL lines
                // with an empty TAX_CODE. The 0.001 tolerance absorbs tiny non-zero leftovers.
                bool useZeroTax = Math.Abs(invoice.Tax) <= 0.001m
                    && invoice.TaxCode.Equals("I0", StringComparison.InvariantCultureIgnoreCase)
                    && string.IsNullOrWhiteSpace(invoice.TaxJurisdiction);

                // CALCULATE_TAXES_NET is called only when there is positive tax. With no tax the
                // list stays empty and no ACCOUNTTAX or EXTENSION2 tables are sent.
                var taxResults = invoice.Tax > decimal.Zero ? CALCULATE_TAXES_NET(connection, invoice) : new List<SAPTaxResult>();

                // Created here but started only just before the post, after all reads and checks.
                var session = new SapSession(connection);

                // DOCUMENTHEADER is passed as a name-value dictionary of header fields.
                var headerData = new Dictionary<string, object>
                {
                    { "USERNAME", userName },
                    { "HEADER_TXT", invoice.Description ?? "" },
                    { "COMP_CODE", invoice.CompanyCode ?? string.Empty },
                    { "PSTNG_DATE", invoice.PostingDate },
                    { "DOC_DATE", invoice.InvoiceDate ?? "" },
                    { "DOC_TYPE", BuildDocumentType(invoice) },
                    { "REF_DOC_NO", invoice.InvoiceNumber ?? "" },
                };

                // The column names are the field names sent with each row, and values are added
                // positionally in this column order.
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

                // Holds one amount row per ITEMNO_ACC across the payable, GL and tax lines, so its
                // rows must keep in step with counter.
                var currencyAmount = new DataTable();
                currencyAmount.Columns.Add("ITEMNO_ACC");
                currencyAmount.Columns.Add("CURRENCY");
                currencyAmount.Columns.Add("CURRENCY_ISO");
                currencyAmount.Columns.Add("AMT_DOCCUR");
                currencyAmount.Columns.Add("AMT_BASE");
                currencyAmount.Columns.Add("TAX_AMT");

                // Carries the tax base of each tax line as rows of structure name, line number and
                // amount.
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


                // Shared line number for all tables. It goes up once after the payable line, once
                // after each GL line and once after each tax line.
                int counter = 1;

                // Terms come from the invoice, then from the vendor terms carried on the invoice,
                // and only then from LFB1.
                var paymentTerms = !string.IsNullOrWhiteSpace(invoice.PaymentTerms) ? invoice.PaymentTerms
                    : !string.IsNullOrWhiteSpace(invoice.VendorTerms) ? invoice.VendorTerms
                    : GetVendorPaymentTerms(connection, vendorNo);
                // The payable line uses the invoice tax code unless the zero-tax case applies, and
                // sets the withholding code only when tax is positive.
                accountPayable.Rows.Add(
                    counter.ToString(),
                    NormalizeVendorCode(invoice.VendorId) ?? "",
                    invoice.CompanyCode ?? "",
                    invoice.AccountPayableLineText ?? "",
                    partnerBk ?? "",
                    !useZeroTax ? invoice.TaxCode ?? "" : "",
                    paymentTerms,
                    invoice.CreateDate ?? "",
                    invoice.Tax > decimal.Zero ? vendorWTaxCode : ""
                );
                // The payable line carries the total, the base and the tax negated. The GL and tax
                // lines that follow are positive.
                currencyAmount.Rows.Add(
                    counter.ToString(),
                    invoice.Currency ?? "",
                    invoice.Currency ?? "",
                    -invoice.Total,
                    -invoice.Total,
                    -invoice.Tax
                );
                counter++;

                decimal itemTaxAmount = invoice.Tax;
                decimal itemTaxRemainder = itemTaxAmount;
                // Used as the denominator of each item's tax share.
                decimal itemTotalSum = invoice.Items.Sum(x => (decimal?)x.Total) ?? 0;
                var errors = new List<string>();
                for (int itemIndex = 0; itemIndex < invoice.Items.Count; itemIndex++)
                {
                    var item = invoice.Items[itemIndex];
                    // Resolved again for each item, although CALCULATE_TAXES_NET has already
                    // resolved it once for the same item.
                    string itemJurisdiction = GetItemJurisdiction(connection, item);
                    if (string.IsNullOrWhiteSpace(itemJurisdiction))
                    {
                        itemJurisdiction = invoice.TaxJurisdiction ?? "";
                    }
                    // The invoice tax is spread over the items in proportion to their totals, and
                    // the last item takes whatever is left so the parts add up exactly. Example:
                    // tax 10.00 over item totals 30, 30 and 40 gives 3.00, 3.00 and then the
                    // remaining 4.00. If the items sum to zero, this division throws for every
                    // item except the last.
                    decimal itemTax = itemIndex == invoice.Items.Count - 1
                        ? itemTaxRemainder
                        : Math.Round(itemTaxAmount * item.Total / itemTotalSum, 2, MidpointRounding.AwayFromZero);
                    // Rounding up on earlier items can leave less than a rounded share. The share
                    // is then capped at what remains, and any later items get zero tax.
                    if (itemTax > itemTaxRemainder)
                    {
                        itemTax = itemTaxRemainder;
                        itemTaxRemainder = 0;
                    }
                    else
                    {
                        itemTaxRemainder -= itemTax;
                    }
                    // The GL account gets four leading zeros when shorter than 10, and the cost
                    // center and profit center are zero-padded to 10. The order falls back from
                    // OrderId to WorkOrderId and is padded to 12.
                    accountGL.Rows.Add(
                        counter.ToString(),
                        invoice.CompanyCode ?? "",
                        NormalizeGLCode(item.GLAccountId) ?? "",
                        item.Description ?? "",
                        NormalizeCostCenterCode(item.CostCenterId),
                        NormalizeWBS(item.WBSElementId),
                        NormalizeProfitCenterCode(item.ProfitCenterId),
                        !useZeroTax ? invoice.TaxCode ?? "" : "",
                        itemJurisdiction,
                        !string.IsNullOrWhiteSpace(item.OrderId) ? NormalizeOrderId(item.OrderId) : !string.IsNullOrWhiteSpace(item.WorkOrderId) ? NormalizeOrderId(item.WorkOrderId) : ""
                    );
                    // Each GL line posts the item total plus its share of tax, with a zero tax
                    // amount on the line itself.
                    currencyAmount.Rows.Add(
                        counter.ToString(),
                        invoice.Currency ?? "",
                        invoice.Currency ?? "",
                        item.Total + itemTax,
                        item.Total + itemTax,
                        0.00d
                    );
                    counter++;

                    // Adding tax lines
                    if (itemTax > decimal.Zero)
                    {
                        // Tax results are joined back to items by ItemNo. CALCULATE_TAXES_NET sets
                        // that from the 1-based POSNR, so lines numbered "#n" by
                        // UpdateLineNoForEmptyLines match too.
                        var lineTaxResults = taxResults.Where(x => x.ItemNo == item.ItemNo).OrderBy(x => x.TaxRate).ToList();
                        decimal? totalRate = lineTaxResults.Sum(x => (decimal?)x.TaxRate);
                        // Sum over an empty sequence of decimal? returns 0, not null. This guard
                        // therefore fires only when every rate is null, and an item with no tax
                        // conditions at all adds no tax lines.
                        if (totalRate == null)
                        {
                            throw new InvalidOperationException($"Can't split tax amount of {itemTax} for item {item.ItemNo}.");
                        }

                        // The part of this item's tax that is still to be placed on tax lines.
                        decimal itemTaxRemain = itemTax;
                        for (int taxIndex = 0; taxIndex < lineTaxResults.Count; taxIndex++)
                        {
                            var taxResult = lineTaxResults[taxIndex];
                            // The item's tax is split across its tax conditions by rate, from the
                            // lowest rate up, and the last condition takes the remainder. Example:
                            // item tax 4.00 with rates 2 and 6 (total 8) gives 1.00 and then 3.00.
                            decimal taxAmount = taxIndex == lineTaxResults.Count - 1
                                ? itemTaxRemain
                                : Math.Round(itemTax * taxResult.TaxRate / totalRate.Value, 2, MidpointRounding.AwayFromZero);
                            if (taxAmount > itemTaxRemain)
                            {
                                taxAmount = itemTaxRemain;
                                itemTaxRemain = 0;
                            }
                            else
                            {
                                itemTaxRemain -= taxAmount;
                            }

                            // Based on CALCULATE_TAXES_NET result
                            accountTax.Rows.Add(
                                counter.ToString(),
                                "",
                                taxResult.COND_KEY,
                                taxResult.ACCT_KEY,
                                invoice.TaxCode,
                                taxResult.TaxJurisdiction,
                                taxResult.TaxJurisdictionDeep
                            );
                            // Example: a tax amount of 3.00 posts AMT_DOCCUR 3.00 with the
                            // condition's base and TAX_AMT -3.00.
                            currencyAmount.Rows.Add(
                                counter.ToString(),
                                invoice.Currency ?? "",
                                invoice.Currency ?? "",
                                taxAmount,
                                taxResult.TaxBase,
                                -taxAmount
                            );

                            // Base amount per tax condition
                            int extension2LineId = counter - 1;
                            extension2.Rows.Add("TXBHW", extension2LineId, taxResult.TaxBase);
                            extension2.Rows.Add("TXBFW", extension2LineId, taxResult.TaxBase);

                            counter++;
                        }
                    }
                }

                // Duplicate checks run after all lines are built but before anything is posted. A
                // duplicate throws, so nothing is sent to BAPI_ACC_DOCUMENT_POST.
                if (invoice.IsSAPDuplicationCheckEnabled)
                {
                    // Checks for SAP invoice dup and throws exception if dup found
                    RunSAPDuplicationCheck(connection, invoice);

					// Checks for SAP INTEGRATED invoice dup and throws exception if dup found
					RunSAPZMRMDuplicationCheck(connection, invoice);
				}

                var command = new SapCommand("BAPI_ACC_DOCUMENT_POST", connection);
                command.Parameters.Add("DOCUMENTHEADER", headerData);
                command.Parameters.Add("ACCOUNTPAYABLE", accountPayable);
                command.Parameters.Add("ACCOUNTGL", accountGL);
                command.Parameters.Add("CURRENCYAMOUNT", currencyAmount);
                if (invoice.Tax > decimal.Zero)
                {
                    command.Parameters.Add("ACCOUNTTAX", accountTax);
                    command.Parameters.Add("EXTENSION2", extension2);
                }

                // The command is serialized before it runs, so the log file shows what was sent
                // even when the call fails.
                string commandSnapshot = JsonConvert.SerializeObject(command);

                // All reads, line building and duplicate checks are done by now, and only the post
                // and the commit run inside the session.
                session.StartSession();
                var commandResult = command.ExecuteDataSet();
                DataTable returnTable = commandResult.Tables["RETURN"]; 

                // The commit is issued inside the same session whatever RETURN holds. Any errors
                // are only read afterwards.
                new SapCommand("BAPI_TRANSACTION_COMMIT", connection) { Parameters = { { "WAIT", "X" } } }.ExecuteDataSet();
                session.EndSession();

                var resultErrors = new List<string>();
                var resultMessages = new List<string>();
                string documentNumber = null;
                if (returnTable?.Rows?.Count > 0)
                {
                    foreach (DataRow row in returnTable.Rows)
                    {
                        // Each RETURN row becomes "TYPE ID-NUMBER MESSAGE", for example "E XX-123
                        // Some text", and the prefix checks below match against that form.
                        string type = row["TYPE"].ToString();
                        string text = type + " " + row["ID"].ToString() + "-" + row["NUMBER"].ToString() + " " + row["MESSAGE"].ToString();
                        // A message starting "E 00-1" also adds a hint about missing account
                        // assignment. That hint goes into the local errors list, which is not part
                        // of this method's result.
                        if (text.StartsWith("E 00-1"))
                        {
                            errors.Add("Please make sure WBS, CC, WO# or IO# is filled");
                        }
                        // Messages starting "I BK-134 " are left out of both errors and messages.
                        if (!text.StartsWith("I BK-134 "))
                        {
                            if (type == "E" || type == "A")
                            {
                                resultErrors.Add("SAP Error: " + text);
                            }
                            else
                            {
                                resultMessages.Add(text);
                            }
                            // The "S RW-605 " success message carries the new document number
                            // after the BKPFF token.
                            if (text.StartsWith("S RW-605 "))
                            {
                                documentNumber = ParseDocumentNumber(text);
                            }
                        }
                    }
                }

                // Logging writes the serialized command to the temp folder under a name with a UTC
                // timestamp. A write failure is swallowed.
                string logFilePath = null;
                if (requestLogging)
                {
                    try
                    {
                        string fileName = DateTime.UtcNow.ToString("yyyyMMdd HHmmssfff") + "_talrorio_command.txt";
                        logFilePath = Path.Combine(Path.GetTempPath(), fileName);
                        File.WriteAllText(logFilePath, commandSnapshot);
                    }
                    catch (Exception)
                    {
                    }
                }

				// Errors and Messages are null when empty, and NoFundsAvailable stays false on
				// this path.
				return new PostInvoiceResult() {
                    Errors = resultErrors.Count > 0 ? resultErrors.ToArray() : null,
                    Messages = resultMessages.Count > 0 ? resultMessages.ToArray() : null,
                    DocumentNumber = documentNumber,
                    LogFilePath = logFilePath
                };
            }
        }
        /// <summary>
        /// Posts a PO-based invoice or credit memo with BAPI_INCOMINGINVOICE_CREATE. It loads the
        /// PO, checks funds, builds one ITEMDATA row per invoice item with its account lines, runs
        /// the duplicate checks when enabled, then posts and commits.
        /// </summary>
        public PostInvoiceResult PostInvoice_RE(SAPInvoice invoice, bool isCreditMemo, bool requestLogging)
        {
            // Turns a PO value into a decimal. Decimal and double are converted, strings are
            // parsed with the current culture, and anything else, null included, gives 0.
            decimal ConvetToDecimal(object value)
            {
                if (value is decimal decimalValue)
                {
                    return decimalValue;
                }
                if (value is double doubleValue)
                {
                    return Convert.ToDecimal(doubleValue);
                }
                if (value is string stringValue)
                {
                    return decimal.TryParse(stringValue, out var parsed) ? parsed : decimal.Zero;
                }
                return decimal.Zero;
            }
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }
            string userName = _settings.UserLogin;

            // GetPurchaseOrder opens its own connection. With matchMultipleGRDocs false, no trace
            // file is written and no unpaid receipt lists are built.
            var poDetails = GetPurchaseOrder(invoice.PONumber, false);

            // The funds check runs only for invoices. When any line exceeds its funds, the method
            // returns before connecting and nothing is posted.
            if (!isCreditMemo)
            {
                var noFundsItemNoList = new List<string>();
                foreach (var item in invoice.Items)
                {
	                // A PO line counts as matched when its PO_ITEM equals the invoice ItemNo,
	                // ignoring case. TrimStart with an empty array trims whitespace, not zeros, so
	                // "00010" does not match "10". If no line matches, the funds fall back to zero
	                // and any positive item total is reported as having no funds.
	                decimal fundsAvailable = poDetails?.PurchaseOrder?.Items?.FirstOrDefault(x => x?.Values?.ContainsKey("PO_ITEM") == true && x.Values["PO_ITEM"].ToString().TrimStart(new char[0]).Equals(item.ItemNo, StringComparison.InvariantCultureIgnoreCase))?.Values is var i && i != null && i.TryGetValue("FUNDS_AVAILABLE", out var funds) ? ConvetToDecimal(funds) : decimal.Zero;

                    // FUNDS_AVAILABLE is the PO line's net value minus the signed amount already
                    // invoiced, rounded to 2 places. See GetPurchaseOrder.
                    if (item.Total > fundsAvailable)
                    {
                        // The amounts are formatted with the current culture's currency format.
                        noFundsItemNoList.Add($"No available funds for item #{item.ItemNo} (Item amount: {item.Total:C}, Available Funds: {fundsAvailable:C}).");
                    }
                }
                if (noFundsItemNoList.Count > 0)
                {
                    return new PostInvoiceResult()
                    {
                        NoFundsAvailable = true,
                        Errors = noFundsItemNoList.ToArray()
                    };
                }
            }

            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();

                // Same vendor padding, withholding and terms lookups as the accounting path.
                string vendorNo = NormalizeVendorCode(invoice.VendorId);

                string vendorWTaxCode = GetVendorWTaxCode(connection, vendorNo);
                string partnerBk = invoice.VendorBankType;

                var session = new SapSession(connection);

                string paymentTerms = !string.IsNullOrWhiteSpace(invoice.PaymentTerms) ? invoice.PaymentTerms
                    : !string.IsNullOrWhiteSpace(invoice.VendorTerms) ? invoice.VendorTerms
                    : GetVendorPaymentTerms(connection, vendorNo);
                // INVOICE_IND is "X" for an invoice and a space for a credit memo. The company
                // code falls back to the PO's own when the invoice has none.
                var headerData = new Dictionary<string, object>
                {
                    { "INVOICE_IND", isCreditMemo ? " " : "X" },
                    { "DOC_TYPE", "RE" },
                    { "DOC_DATE", invoice.InvoiceDate ?? "" },
                    { "PSTNG_DATE", invoice.PostingDate ?? "" },
                    { "BLINE_DATE", invoice.CreateDate ?? "" },
                    { "REF_DOC_NO", invoice.InvoiceNumber ?? "" },
                    { "COMP_CODE", invoice.CompanyCode ?? poDetails?.PurchaseOrder?.CompanyCode ?? string.Empty },
                    { "CURRENCY", invoice.Currency ?? "" },
                    { "GROSS_AMOUNT", invoice.Total },
                    { "PARTNER_BK", partnerBk ?? "" },
                    { "HEADER_TXT", invoice.Description ?? "" },
                    { "ITEM_TEXT", invoice.AccountPayableLineText ?? "" },
                    { "DEL_COSTS", invoice.Freight },
                    { "PMNTTRMS", paymentTerms }
                };

                // ITEMDATA columns. Each row's INVOICE_DOC_ITEM equals counter, which ties it to
                // its ACCOUNTINGDATA rows.
                var items = new DataTable();
                items.Columns.Add("INVOICE_DOC_ITEM");
                items.Columns.Add("PO_NUMBER");
                items.Columns.Add("PO_ITEM");
                items.Columns.Add("ITEM_AMOUNT");
                items.Columns.Add("ITEM_TEXT");
                items.Columns.Add("SHEET_NO");
                items.Columns.Add("REF_DOC");
                items.Columns.Add("REF_DOC_YEAR");
                items.Columns.Add("REF_DOC_IT");
                items.Columns.Add("QUANTITY");
                items.Columns.Add("PO_UNIT");
                items.Columns.Add("PO_PR_UOM");
                items.Columns.Add("TAX_CODE");
                items.Columns.Add("TAXJURCODE");
                items.Columns.Add("GRIR_CLEAR_SRV");

                var accountAssignments = new DataTable();
                accountAssignments.Columns.Add("INVOICE_DOC_ITEM");
                accountAssignments.Columns.Add("SERIAL_NO");
                accountAssignments.Columns.Add("TAX_CODE");
                accountAssignments.Columns.Add("ITEM_AMOUNT");
                accountAssignments.Columns.Add("GL_ACCOUNT");
                accountAssignments.Columns.Add("COSTCENTER");
                accountAssignments.Columns.Add("PROFIT_CTR");
                accountAssignments.Columns.Add("WBS_ELEM");
                accountAssignments.Columns.Add("ORDERID");
                accountAssignments.Columns.Add("QUANTITY");
                accountAssignments.Columns.Add("PO_UNIT");
                accountAssignments.Columns.Add("PO_PR_UOM");


                var taxData = new DataTable();
                taxData.Columns.Add("TAX_CODE");
                taxData.Columns.Add("TAX_AMOUNT");
                taxData.Columns.Add("TAX_BASE_AMOUNT");

                var table_WITHTAXDATA = new DataTable();
                table_WITHTAXDATA.Columns.Add("SPLIT_KEY");
                table_WITHTAXDATA.Columns.Add("WI_TAX_TYPE");
                table_WITHTAXDATA.Columns.Add("WI_TAX_CODE");
                table_WITHTAXDATA.Columns.Add("WI_TAX_BASE");
                table_WITHTAXDATA.Columns.Add("WI_TAX_AMT");
                table_WITHTAXDATA.Columns.Add("WI_TAX_WITHHELD_AMT");

                // Stays 1, since at most one withholding row is built.
                int splitKey = 1;

                // The withholding base is the goods amount without freight and tax. Example: total
                // 118, freight 8, tax 10 gives a base of 100, with tax amount and withheld amount
                // both 10.
                if (invoice.Tax > decimal.Zero && !string.IsNullOrWhiteSpace(vendorWTaxCode))
                {
                    table_WITHTAXDATA.Rows.Add(
                        splitKey,
                        invoice.TaxCode,
                        vendorWTaxCode,
                        invoice.Total - invoice.Freight - invoice.Tax,
                        invoice.Tax,
                        invoice.Tax
                    );
                }

                // Local validation messages. They do not stop the post and are returned ahead of
                // the SAP errors at the end.
                var errors = new List<string>();
                int counter = 1;
                foreach (var item in invoice.Items)
                {
                    // Called for every item. A blank WBS returns "" without a call.
                    string wbs = GetWBSId(connection, item.WBSElementId);
                    // Same PO line match as in the funds check above.
                    var poItem = poDetails?.PurchaseOrder?.Items?.FirstOrDefault(x => x?.Values?.ContainsKey("PO_ITEM") == true && x.Values["PO_ITEM"].ToString().TrimStart(new char[0]).Equals(item.ItemNo, StringComparison.InvariantCultureIgnoreCase));
                    if (poItem != null && poItem.Values?.ContainsKey("GR_BASEDIV") == true)
                    {
                        // A GR-based line with no goods receipt number is reported as an error,
                        // but the item is still added to the request.
                        if (poItem.Values["GR_BASEDIV"]?.ToString() == "X" && string.IsNullOrWhiteSpace(item.GRDocNo))
                        {
                            errors.Add($"Item #{ item.ItemNo} is marked for GR-Based Invoice Verification but Goods Receipt Number is not provided.");
                        }
                    }
                    // Units default to "" when the PO line or the field is missing.
                    object unit = poItem?.Values?.ContainsKey("UNIT") == true ? poItem.Values["UNIT"] : "";
                    object poPrUom = poItem?.Values?.ContainsKey("ORDERPR_UN") == true ? poItem.Values["ORDERPR_UN"] : "";
                    // SERIAL_NO defaults to "01". A one-character value gets one leading zero, so
                    // "1" becomes "01".
                    string accountSerialNo = poItem?.AccountValues?.ContainsKey("SERIAL_NO") == true ? poItem.AccountValues["SERIAL_NO"]?.ToString() ?? "01" : "01";
                    if (accountSerialNo.Length < 2)
                    {
                        accountSerialNo = "0" + accountSerialNo;
                    }
                    // For a GR-based line these two lookups can read EKBE twice for the same GR
                    // number.
                    string sheetNo = GetSheetNoIfNeeded(connection, poItem, item.GRDocNo);
                    var gruns = GetMaterialInfoListIfNeeded(connection, poItem, item.GRDocNo);
                    // The first EKBE row of that receipt for this PO line, or null.
                    var firstGrn = GetFirstMaterialInfo(gruns, poItem);
                    // Service lines (a sheet number was found) are posted against the entry sheet.
                    // The account lines come from ESKN, or a single line with the whole item total
                    // if ESKN has none. The rest of the loop is skipped for them.
                    if (!string.IsNullOrWhiteSpace(sheetNo))
                    {
                        // Service line with quantity 0, no units and GRIR_CLEAR_SRV "X". The
                        // amount is the item total.
                        items.Rows.Add(
                            counter.ToString(),
                            invoice.PONumber ?? "",
                            item.ItemNo ?? "",
                            item.Total,
                            "",
                            sheetNo,
                            "",
                            "",
                            "",
                            0,
                            "",
                            "",
                            "",
                            "",
                            "X"
                        );
                        var sheetAccountAssignments = GetAccountAssignments(connection, sheetNo);
                        if (sheetAccountAssignments.Count == 0)
                        {
                            // One manual entry
                            sheetAccountAssignments.Add(new SAP_AccountAssignmentItem()
                            {
                                SerialNo = "",
                                AccountAssignmentValue = item.Total
                            });
                        }
                        // Each ESKN line keeps its serial number and net value, while the manual
                        // fallback line has an empty serial number.
                        foreach (var costDataItem in sheetAccountAssignments)
                        {
                            accountAssignments.Rows.Add(
                                counter.ToString(),
                                costDataItem.SerialNo,
                                invoice.TaxCode ?? "",
                                costDataItem.AccountAssignmentValue,
                                "",
                                "",
                                "",
                                "",
                                "",
                                0,
                                "",
                                ""
                            );
                        }
                        counter++;
                        continue;
                    }
					
                    // When a matching goods receipt exists and the PO line has account data, the
                    // header line takes the receipt amount with no tax code. The item total goes
                    // to a separate account line. Without account data the item is still sent, but
                    // with an error.
                    if (!string.IsNullOrWhiteSpace(firstGrn?.MatDocNo))
                    {
                        // poItem cannot be null here, because firstGrn is only found when a PO
                        // line exists.
                        bool accountValuesExists = poItem.AccountValues?.Count > 0;
                        // Example: a receipt amount of 80 and an item total of 100 send
                        // ITEM_AMOUNT 80 on the item row and 100 on the account row.
                        decimal itemAmount = accountValuesExists ? firstGrn.Amount : item.Total;
                        string taxCode = accountValuesExists ? "" : invoice.TaxCode;
                        string taxJurCode = accountValuesExists ? "" : invoice.TaxJurisdiction;
                        items.Rows.Add(
                            counter.ToString(),
                            invoice.PONumber ?? "",
                            item.ItemNo ?? "",
                            itemAmount,
                            "",
                            "",
                            firstGrn.MatDocNo,
                            firstGrn.MatDocYear,
                            firstGrn.MatDocItem,
                            item.Qty,
                            unit,
                            poPrUom,
                            taxCode,
                            taxJurCode ?? "",
                            ""
                        );
                        if (accountValuesExists)
                        {
                            accountAssignments.Rows.Add(
                                counter.ToString(),
                                accountSerialNo,
                                invoice.TaxCode ?? "",
                                item.Total,
                                "",
                                "",
                                "",
                                "",
                                "",
                                item.Qty,
                                unit,
                                poPrUom
                            );
                        }
                        else
                        {
                            errors.Add($"Item #{item.ItemNo} has no assigned cost object.");
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(item.OrderId) || !string.IsNullOrWhiteSpace(item.WorkOrderId))
                    {
                        string orderId = !string.IsNullOrWhiteSpace(item.OrderId) ? item.OrderId : item.WorkOrderId;
                        // A missing liquidity plan group is only reported as an error; the item is
                        // still posted.
                        if (PlanGroupIsMissingForOrder(connection, orderId))
                        {
                            errors.Add("Please validate Internal Order #" + orderId + " has been added to liquidity table (zfi_ff7b)");
                        }
                        var item_cat = poItem?.Values?.TryGetValue("ITEM_CAT", out var value) == true ? (value?.ToString()?.ToUpper() ?? "") : "";
                        // For item categories D, 9, B and 1 the quantity is sent as "0" and the
                        // units as empty. Every other category sends the invoice quantity with the
                        // PO units.
                        var isBlankInDesc = (new[] { "D", "9", "B", "1" }).Contains(item_cat);
                        // The quantity text uses the current culture's number format.
                        string quantity = isBlankInDesc ? "0" : item.Qty.ToString();
                        var unit_value = isBlankInDesc ? "" : unit;
                        var poPrUom_value = isBlankInDesc ? "" : poPrUom;
                        items.Rows.Add(
                                counter.ToString(),
                                invoice.PONumber ?? "",
                                item.ItemNo ?? "",
                                item.Total,
                                "",
                                "",
                                "",
                                "",
                                "",
                                quantity,
                                unit_value,
                                poPrUom_value,
                                "",
                                "",
                                ""
                            );
                        // The order is padded to 12 characters, and the cost center and WBS stay
                        // empty on this branch.
                        accountAssignments.Rows.Add(
                            counter.ToString(),
                            accountSerialNo,
                            invoice.TaxCode ?? "",
                            item.Total,
                            NormalizeGLCode(item.GLAccountId) ?? "",
                            "",
                            NormalizeProfitCenterCode(item.ProfitCenterId) ?? "",
                            "",
                            NormalizeOrderId(orderId) ?? "",
                            quantity,
                            unit_value,
                            poPrUom_value
                        );
                    }
                    else
                    {
                        // Both a cost center and a WBS can be checked for the same item, each
                        // adding its own error.
                        if (PlanGroupIsMissingForCostCenter(connection, item.CostCenterId))
                        {
                            errors.Add("Please validate Cost object " + item.CostCenterId + " has been added to liquidity table (zfi_ff7b)");
                        }
                        if (PlanGroupIsMissingForWBS(connection, item.WBSElementId))
                        {
                            errors.Add("Please validate WBS Element " + item.WBSElementId + " has been added to liquidity table (zfi_ff7b)");
                        }
                        // Same category rule as in the order branch above.
                        var item_cat = poItem?.Values?.TryGetValue("ITEM_CAT", out var value) == true ? (value?.ToString()?.ToUpper() ?? "") : "";
                        var isBlankInDesc = (new[] { "D", "9", "B", "1" }).Contains(item_cat);
                        string quantity = isBlankInDesc ? "0" : item.Qty.ToString();
                        var unit_value = isBlankInDesc ? "" : unit;
                        var poPrUom_value = isBlankInDesc ? "" : poPrUom;

                        items.Rows.Add(
                                counter.ToString(),
                                invoice.PONumber ?? "",
                                item.ItemNo ?? "",
                                item.Total,
                                "",
                                "",
                                "",
                                "",
                                "",
                                quantity,
                                unit_value,
                                poPrUom_value,
                                "",
                                "",
                                ""
                            );
                        // This branch sends the padded cost center, the profit center and the
                        // converted WBS, with no order.
                        accountAssignments.Rows.Add(
                            counter.ToString(),
                            accountSerialNo,
                            invoice.TaxCode ?? "",
                            item.Total,
                            NormalizeGLCode(item.GLAccountId) ?? "",
                            NormalizeCostCenterCode(item.CostCenterId) ?? "",
                            NormalizeProfitCenterCode(item.ProfitCenterId) ?? "",
                            wbs,
                            "",
                            quantity,
                            unit_value,
                            poPrUom_value
                        );
                    }
                    counter++;
                }

                // One tax row for the whole invoice; the base is the total less the tax.
                taxData.Rows.Add(
                    invoice.TaxCode ?? "",
                    invoice.Tax,
                    invoice.Total - invoice.Tax
                );

                // The duplicate checks run outside the try below, so a duplicate throws out of
                // this method instead of becoming an error entry.
                if (invoice.IsSAPDuplicationCheckEnabled)
                {
                    RunSAPDuplicationCheck(connection, invoice);
					RunSAPZMRMDuplicationCheck(connection, invoice);
                }

                var errorsList = new List<string>();
                var messageList = new List<string>();
                string invoiceDocNumber = null;
                string commandSnapshot = null;
                // Only exceptions from building, sending and committing land in the catch. RETURN
                // messages of type E or A become errors without throwing.
                try
                {
                    var command = new SapCommand("BAPI_INCOMINGINVOICE_CREATE", connection);
                    command.Parameters.Add("HEADERDATA", headerData);
                    command.Parameters.Add("ITEMDATA", items);
                    // ACCOUNTINGDATA is left out when no item produced an account line.
                    if (accountAssignments.Rows.Count > 0)
                    {
                        command.Parameters.Add("ACCOUNTINGDATA", accountAssignments);
                    }
                    command.Parameters.Add("TAXDATA", taxData);
                    // Withholding data is sent only for invoices with positive tax and a vendor
                    // withholding code. The WITHTAXDATA row is built for credit memos too but is
                    // not attached to them.
                    if (!isCreditMemo && invoice.Tax > decimal.Zero && !string.IsNullOrWhiteSpace(vendorWTaxCode))
                    {
                        command.Parameters.Add("WITHTAXDATA", table_WITHTAXDATA);
					}

					session.StartSession();
                    // The snapshot is taken after the session starts. If building or starting the
                    // command fails, the log file is written with a null snapshot.
                    commandSnapshot = JsonConvert.SerializeObject(command);
                    DataTable returnTable = command.ExecuteDataSet().Tables["RETURN"];
                    // The document number comes from the export parameter, not from a parsed
                    // message as in the accounting path.
                    invoiceDocNumber = command.GetValue("INVOICEDOCNUMBER")?.ToString();
                    string fiscalYear = command.GetValue("FISCALYEAR")?.ToString();

                    // The commit runs whatever RETURN holds, and its own result is not examined.
                    new SapCommand("BAPI_TRANSACTION_COMMIT", connection) { Parameters = { { "WAIT", "X" } } }.ExecuteDataSet();
                    session.EndSession();
                    if (returnTable?.Rows?.Count > 0)
                    {
                        foreach (DataRow row in returnTable.Rows)
                        {
							string type = row["TYPE"].ToString();
							string text = type + " " + row["ID"].ToString() + "-" + row["NUMBER"].ToString() + " " + row["MESSAGE"].ToString();
                            // Unlike the accounting path, this hint does reach the result, because
                            // errors is merged in below. No message type is filtered out here.
                            if (text.StartsWith("E 00-1"))
                            {
                                errors.Add("Please make sure WBS, CC, WO# or IO# is filled");
                            }

							if (type == "E" || type == "A")
                            {
                                errorsList.Add("SAP Error: " + text);
                            }
                            else
                            {
                                messageList.Add(text);
                            }
                        }
                    }  
                }
                catch (Exception ex)
                {
                    // A failed call is returned as errors instead of thrown. The document number
                    // stays null in that case.
                    errorsList.Add("Failed to send BAPI_INCOMINGINVOICE_CREATE command to SAP.");
                    errorsList.Add(ex.Message);
                }

                string logFilePath = null;
                if (requestLogging)
                {
                    try
                    {
                        string fileName = $"{DateTime.UtcNow:yyyyMMdd HHmmssfff}_talrorio_command.txt";
                        logFilePath = Path.Combine(Path.GetTempPath(), fileName);
                        File.WriteAllText(logFilePath, commandSnapshot);
                    }
                    catch (Exception)
                    {
                    }
                }

                // A blank entry separates local validation errors from SAP errors. Union also
                // drops repeated messages, so the same text appears only once.
                if (errors.Count > 0) { errors.Add(""); };
                // Example: the local error "No cost object" and the SAP error "SAP Error: E XX-1
                // text" give "No cost object", "" and then the SAP error.
                errorsList = errors.Union(errorsList).ToArray().ToList();
                return new PostInvoiceResult() { Errors = errorsList.Count > 0 ? errorsList.ToArray() : null, Messages = messageList.Count > 0 ? messageList.ToArray() : null, DocumentNumber = invoiceDocNumber, LogFilePath = logFilePath };
            }
        }
        /// <summary>
        /// Reads the PP tolerance row of T169G for a company code and returns PROZ1 and PROZ2 as a
        /// two-element array. logData receives the raw rows read, or the error text.
        /// </summary>
        private decimal[] GetToleranceLimits(string companyCode, out string logData)
        {
            var result = new decimal[2];
            StringBuilder sb = new StringBuilder();
            try
            {
                using (var connection = new SapConnection(BuildConnectionParams()))
                {
                    connection.Open();

                    var command = new SapCommand(ReadFunctionName, connection);
                    var fields = new DataTable();
                    fields.Columns.Add("FIELDNAME");
                    fields.Rows.Add("BUKRS");
                    fields.Rows.Add("TOLSL");
                    fields.Rows.Add("PROZ1");
                    fields.Rows.Add("PROZ2");

                    var options = new DataTable();
                    options.Columns.Add("TEXT");
                    options.Rows.Add("BUKRS = '" + EscapeLiteral(companyCode) + "' AND TOLSL = 'PP' ");

                    command.Parameters.Add("QUERY_TABLE", "T169G");
                    command.Parameters.Add("DELIMITER", ";");
                    command.Parameters.Add("NO_DATA", " ");
                    command.Parameters.Add("FIELDS", fields);
                    command.Parameters.Add("OPTIONS", options);

                    DataTable resultTable = command.ExecuteDataSet().Tables["DATA"];
                    if (resultTable?.Rows?.Count > 0)
                    {
                        foreach (DataRow row in resultTable.Rows)
                        {
                            if (row[0] != null)
                            {
                                sb.AppendLine(row[0].ToString());
                            }
                            // Fields by position: 0 BUKRS, 1 TOLSL, 2 PROZ1, 3 PROZ2. Values that
                            // fail to parse leave their slot at 0.
                            string[] fieldValues = row[0]?.ToString()?.Split(';');
                            if (fieldValues != null && fieldValues.Length >= 4)
                            {
                                // PROZ1 and PROZ2 go into slots 0 and 1; a later row overwrites an
                                // earlier one.
                                if (decimal.TryParse(fieldValues[2], NumberStyles.Any, new CultureInfo("en-US"), out var price1))
                                {
                                    result[0] = price1;
                                }
                                if (decimal.TryParse(fieldValues[3], NumberStyles.Any, new CultureInfo("en-US"), out var price2))
                                {
                                    result[1] = price2;
                                }
                            }
                        }
                    }
                    // BUKRS;TOLSL;PROZ1;PROZ2
                    // AA00;PP;000.00;200.00
                    // AA00;PU;10.00;0.00

                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the limits are then zeros.
                sb.AppendLine("Error: " + ex.Message);
            }
            logData = sb.ToString();
            return result;
        }


        /// <summary>
        /// True only when a WBS is given and no plan group covers it. A blank WBS counts as not
        /// missing, so no error is added.
        /// </summary>
        private bool PlanGroupIsMissingForWBS(SapConnection connection, string wbsId)
        {
            if (string.IsNullOrWhiteSpace(wbsId))
            {
                return false;
            }
            return string.IsNullOrWhiteSpace(GetPlanGroup(connection, wbsElement: wbsId));
        }
        /// <summary>
        /// Same rule for cost centers: a blank cost center is never reported.
        /// </summary>
        private bool PlanGroupIsMissingForCostCenter(SapConnection connection, string costCenterId)
        {
            if (string.IsNullOrWhiteSpace(costCenterId))
            {
                return false;
            }
            return string.IsNullOrWhiteSpace(GetPlanGroup(connection, costCenter: costCenterId));
        }
        /// <summary>
        /// Same rule for internal orders.
        /// </summary>
        private bool PlanGroupIsMissingForOrder(SapConnection connection, string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return false;
            }
            return string.IsNullOrWhiteSpace(GetPlanGroup(connection, internalOrder: orderId));
        }
        /// <summary>
        /// Looks up the ZFI_FF7B row whose from/to range contains the given object. The object is
        /// first put into its padded or converted form.
        /// </summary>
        private string GetPlanGroup(SapConnection connection, string wbsElement = null, string costCenter = null, string internalOrder = null)
        {
            // Exactly one criterion is used, in the order WBS, cost center, internal order.
            if (string.IsNullOrWhiteSpace(wbsElement) && string.IsNullOrWhiteSpace(costCenter) && string.IsNullOrWhiteSpace(internalOrder))
            {
                return "";
            }
            var command = new SapCommand(ReadFunctionName, connection);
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

            if (!string.IsNullOrWhiteSpace(wbsElement))
            {
                // The WBS is converted with GetWBSId first, which is an extra RFC call.
                string value = EscapeLiteral(GetWBSId(connection, wbsElement));
                // The value must fall inside the table's from/to range for the object.
                options.Rows.Add("ZPSPNR_FR <= '" + value + "' AND ZPSPNR_TO >= '" + value + "'");
            }
            else if (!string.IsNullOrWhiteSpace(costCenter))
            {
                // The cost center is padded to 10, for example 4711 becomes 0000004711.
                string value = EscapeLiteral(NormalizeCostCenterCode(costCenter));
                options.Rows.Add("ZCOST_C_FR <= '" + value + "' AND ZCOST_C_TO >= '" + value + "'");
            }
            else
            {
                // The order is padded to 12, for example 4711 becomes 000000004711.
                string value = EscapeLiteral(NormalizeOrderId(internalOrder));
                options.Rows.Add("ZIO_FR <= '" + value + "' AND ZIO_TO >= '" + value + "'");
            }
            // 5200;000000001000000012;000000001000000012;;;000000000000000000;999999999999999999
            command.Parameters.Add("QUERY_TABLE", "ZFI_FF7B");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    if (fieldValues != null && fieldValues.Length >= 1)
                    {
                        // The first non-blank group wins; an empty string means no group exists.
                        if (!string.IsNullOrWhiteSpace(fieldValues[0]))
                        {
                            return fieldValues[0];
                        }
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Reads the ESKN account lines of a service package and returns their serial numbers and
        /// net values. A blank sheet number gives an empty list without a call.
        /// </summary>
        private List<SAP_AccountAssignmentItem> GetAccountAssignments(SapConnection connection, string sheetNo)
        {
            var list = new List<SAP_AccountAssignmentItem>();

            if (string.IsNullOrWhiteSpace(sheetNo))
            {
                return list;
            }
            var command = new SapCommand(ReadFunctionName, connection);
            var fields = new DataTable();
            fields.Columns.Add("FIELDNAME");
            fields.Rows.Add("PACKNO");
            fields.Rows.Add("ZEKKN");
            fields.Rows.Add("NETWR");
            var options = new DataTable();
            options.Columns.Add("TEXT");
            // The sheet number arrives from EKBE LFBNR with its leading zeros already removed by
            // GetMaterialDocumentItemsQuery.
            options.Rows.Add("PACKNO = '" + EscapeLiteral(sheetNo) + "'");
            // ESTKZ;PACKNO;ZEKKN;NETWR;MENGE
            // 1000;0000000013;0001;8.3;1
            command.Parameters.Add("QUERY_TABLE", "ESKN");
            command.Parameters.Add("DELIMITER", ";");
            command.Parameters.Add("NO_DATA", " ");
            command.Parameters.Add("FIELDS", fields);
            command.Parameters.Add("OPTIONS", options);
            DataTable result = command.ExecuteDataSet().Tables["DATA"];
            if (result?.Rows?.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
                    if (fieldValues != null && fieldValues.Length >= 3)
                    {
                        // Only rows whose PACKNO equals the given sheet number exactly, ignoring
                        // case, are used.
                        if (fieldValues[0].Equals(sheetNo, StringComparison.InvariantCultureIgnoreCase) && decimal.TryParse(fieldValues[2], NumberStyles.Any, new CultureInfo("en-US"), out var amount))
                        {
                            list.Add(new SAP_AccountAssignmentItem()
                            {
                                SerialNo = fieldValues[1]?.Trim() ?? string.Empty,
                                AccountAssignmentValue = amount
                            });
                        }
                    }
                }
            }
            // Sorts by length, then by text, so "2" comes before "10".
            list = list.OrderBy(x => x.SerialNo.Length).ThenBy(x => x.SerialNo).ToList();
            return list;
        }
        /// <summary>
        /// Returns the service entry sheet number for a PO line from the EKBE rows of the given GR
        /// document, or null when the line does not qualify.
        /// </summary>
        private string GetSheetNoIfNeeded(SapConnection connection, SAP_PurchaseOrderItem poItem, string grItem)
        {
            if (grItem == null)
            {
                return null;
            }
            if (poItem == null || poItem.Values == null || !poItem.Values.ContainsKey("ITEM_CAT"))
            {
                return null;
            }
            string itemCat = (poItem.Values["ITEM_CAT"])?.ToString().ToUpper();
            // Only categories D and 9 are looked up for service entry sheets.
            if (!(new[] { "D", "9" }).Contains(itemCat))
            {
                return null;
            }
            var items = GetMaterialDocumentItemsByGR(connection, grItem);
            if (items == null)
            {
                return null;
            }
            // The first GR row for this PO item is used; its LFBNR is the sheet number.
            var c = items.FirstOrDefault(x => x.POItem?.Equals(poItem.PoItem?.TrimStart('0'), StringComparison.InvariantCultureIgnoreCase) ?? false);
            return c?.ServiceEnterySheet;
        }
        private SAP_MaterialDocumentItem GetFirstMaterialInfo(IEnumerable<SAP_MaterialDocumentItem> items, SAP_PurchaseOrderItem poItem)
        {
            if (items == null)
            {
                return null;
            }
            // poItem must not be null here when items is not null.
            return items.FirstOrDefault(x => x.POItem?.Equals(poItem.PoItem?.TrimStart('0'), StringComparison.InvariantCultureIgnoreCase) ?? false);
        }
        /// <summary>
        /// Same guards as GetSheetNoIfNeeded but without the category filter, so any PO line with a
        /// category and a GR number gets the EKBE rows.
        /// </summary>
        private List<SAP_MaterialDocumentItem> GetMaterialInfoListIfNeeded(SapConnection connection, SAP_PurchaseOrderItem poItem, string grItem)
        {
            if (grItem == null)
            {
                return null;
            }
            if (poItem == null || poItem.Values == null || !poItem.Values.ContainsKey("ITEM_CAT"))
            {
                return null;
            }
            return GetMaterialDocumentItemsByGR(connection, grItem);
        }
        private static string BuildDocumentTypeForInvoice(SAPInvoice invoice)
        {
            return !string.IsNullOrWhiteSpace(invoice.PONumber) ? "RE" : (invoice.Total >= decimal.Zero ? "KR" : "KG");
        }
        /// <summary>
        /// Blank PO numbers return an empty list without connecting. Otherwise returns the PO's
        /// EKBE rows with their number fields stripped of leading zeros.
        /// </summary>
        public List<SAP_MaterialDocumentItem> GetGoodsReceiptForPO(string poNumber)
        {
            if (string.IsNullOrWhiteSpace(poNumber))
            {
                return new List<SAP_MaterialDocumentItem>();
            }
            using (var connection = new SapConnection(BuildConnectionParams()))
            {
                connection.Open();
                return GetMaterialDocumentItemsByPO(connection, poNumber);
            }
        }
        /// <summary>
        /// PurchaseOrder is null when the PO is missing or deleted, and Errors and Warnings are
        /// null when empty. TraceFileName is set only in matching mode and only when the trace was
        /// written.
        /// </summary>
        public class GetPurchaseOrderResult
        {
            public SAP_PurchaseOrder PurchaseOrder { get; set; }
            public string[] Errors { get; set; }
            public string[] Warnings { get; set; }
            public string TraceFileName { get; set; }
		}
		/// <summary>
		/// Reads a PO with its items, account assignments and history in one BAPI_PO_GETDETAIL
		/// call, then enriches each line with its chosen account assignment, budget owner, funds
		/// available and receipt data. matchMultipleGRDocs switches between choosing a single
		/// GOODS_RCPT per line and building full unpaid receipt lists with warnings.
		/// </summary>
		public GetPurchaseOrderResult GetPurchaseOrder(string poNumber, bool matchMultipleGRDocs)
		{
			// Invoice receipts take their amount from IVVAL_FOR and goods receipts from
			// VAL_FORCUR. Otherwise both map the same fields.
			SAP_MaterialDocumentItem CreateInvoiceReceiptItem(Dictionary<string, object> values)
			{
				return CreateMaterialDocumentItem(values, GetDecimalValue(values, "IVVAL_FOR"));
			}
			SAP_MaterialDocumentItem CreateGoodsReceiptItem(Dictionary<string, object> values)
			{
				return CreateMaterialDocumentItem(values, GetDecimalValue(values, "VAL_FORCUR"));
			}
			SAP_MaterialDocumentItem CreateMaterialDocumentItem(Dictionary<string, object> values, decimal amount)
			{
				// H (credit) entries are negated in both quantity and amount.
				decimal sign = GetStringValue(values, "DB_CR_IND") == "H" ? -1 : 1;
				return new SAP_MaterialDocumentItem()
				{
					MatDocNo = GetStringValue(values, "MAT_DOC"),
					MatDocItem = GetStringValue(values, "MATDOC_ITM"),
					RefDoc = GetStringValue(values, "REF_DOC"),
					RefDocItem = GetStringValue(values, "REF_DOC_IT"),
					Quantity = sign * GetDecimalValue(values, "QUANTITY"),
					Amount = sign * amount
				};
			}
			using (var connection = new SapConnection(BuildConnectionParams()))
			{
				connection.Open();
				var command = new SapCommand("BAPI_PO_GETDETAIL", connection);
				command.Parameters.Add("PURCHASEORDER", poNumber ?? "");
				command.Parameters.Add("ITEMS", "X");
				command.Parameters.Add("ACCOUNT_ASSIGNMENT", "X");
				command.Parameters.Add("HISTORY", "X");
				DataSet result = command.ExecuteDataSet();
				DataTable resultTable = result.Tables["RETURN"];
				string matchTracingFileName = null;
				// The raw result is written to a trace file only in matching mode.
				if (matchMultipleGRDocs)
					SaveResult(result,poNumber, out matchTracingFileName);
				bool poNotFound = false;
				var errors = new List<string>();
				var warnings = new List<string>();
				// Every RETURN row other than the not-found one is kept as an error, whatever its
				// type, and processing goes on.
				if (resultTable?.Rows?.Count > 0)
				{
					foreach (DataRow row in resultTable.Rows)
					{
						string messageType = row["TYPE"].ToString();
						string messageId = row["CODE"].ToString();
						// E/W5107 means the PO does not exist. This result carries the errors but
						// no purchase order.
						if ((messageType == "E") && (messageId == "W5107"))
						{
							poNotFound = true;
							continue;
						}
						string messageText = messageType + " " + messageId + "-" + row["MESSAGE"].ToString();
						errors.Add(messageText);
					}
				}
				if (poNotFound)
				{
					errors.Insert(0, "Purchase Order not found");
					return new GetPurchaseOrderResult()
					{
						Errors = errors.ToArray()
					};
				}

				SAP_PurchaseOrder po = null;
				var values = command.GetStructure("PO_HEADER");
				string deleteInd = values["DELETE_IND"].ToString();
				// A deleted PO returns a null PurchaseOrder along with an error.
				if (!string.IsNullOrWhiteSpace(deleteInd))
				{
					errors.Add(string.Format("Purchase Order '{0}' deleted", poNumber));
				}
				else
				{
					decimal? totalNetValue = null;
					decimal? totalGrossValue = null;

					// VendorId loses four leading zeros. The header values are copied with VENDOR
					// and SUPPL_VEND shortened the same way.
					po = new SAP_PurchaseOrder(poNumber)
					{
						PurchaseOrderId = values["PO_NUMBER"].ToString(),
						CompanyCode = values["CO_CODE"].ToString(),
						VendorId = TruncateVendorCode(values["VENDOR"]?.ToString()),
						Values = BuildPurchaseOrderValues(values)
					};
					SAP_POType poType = SAP_POType.PO;
					foreach (DataRow subRow in result.Tables["PO_ITEMS"].Rows)
					{
						// Deleted lines are left out, so they count toward neither the items nor
						// the totals.
						if (!string.IsNullOrWhiteSpace(subRow["DELETE_IND"].ToString()))
						{
							continue;
						}
						string itemLine = subRow["PO_ITEM"]?.ToString() ?? "";
						// Collects all PO_ITEMS columns of the line, which become its Values, with
						// the vendor and profit center codes shortened.
						var accountValues = new Dictionary<string, object>();
						foreach (DataColumn c in subRow.Table.Columns)
						{
							if ("VENDOR".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
							{
								accountValues[c.ColumnName] = TruncateVendorCode(subRow[c]?.ToString());
							}
							else if ("PROFIT_CTR".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
							{
								accountValues[c.ColumnName] = TruncateProfitCenterCode(subRow[c]?.ToString());
							}
							else if ("PARTNER_PC".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
							{
								accountValues[c.ColumnName] = TruncateProfitCenterCode(subRow[c]?.ToString());
							}
							else
							{
								accountValues[c.ColumnName] = subRow[c];
							}
						}

						// A line flagged GR_BASEDIV is typed Unknown, and one such line marks the
						// whole PO Unknown in INV_TYPE.
						SAP_POType itemType = accountValues.ContainsKey("GR_BASEDIV")
							&& accountValues["GR_BASEDIV"]?.ToString() == "X"
								? SAP_POType.Unknown : SAP_POType.PO;
						if (itemType == SAP_POType.Unknown)
							poType = SAP_POType.Unknown;
						po.Items.Add(
							new SAP_PurchaseOrderItem()
							{
								PoItem = itemLine,
								Values = accountValues,
								ItemType = itemType
							}
						);
						var netValue = subRow["NET_VALUE"];
						if (netValue != null)
						{
							// PO totals add up the net and gross values of the lines that are not
							// deleted. A DBNull value makes this conversion throw.
							totalNetValue = (totalNetValue ?? 0) + Convert.ToDecimal(netValue, CultureInfo.InvariantCulture);
						}
						var grossValue = subRow["GROS_VALUE"];
						if (grossValue != null)
						{
							totalGrossValue = (totalGrossValue ?? 0) + Convert.ToDecimal(grossValue, CultureInfo.InvariantCulture);
						}
					}
					// Stored as the enum's integer value.
					po.Values["INV_TYPE"] = (int)poType;
					// Counts accepted account assignments across the whole PO, so only the first
					// one fills the header fields.
					int index = 0;
					foreach (DataRow subRow in result.Tables["PO_ITEM_ACCOUNT_ASSIGNMENT"].Rows)
					{
						string itemLine = subRow["PO_ITEM"]?.ToString();
						// Assignments for deleted lines, or for lines not in the item list, find
						// no item and are skipped.
						var po_item = po.Items.FirstOrDefault(p => p.PoItem == itemLine);
						if (po_item != null)
						{
							string orderNumber = null;
							var accountValues = new Dictionary<string, object>();
							foreach (DataColumn c in subRow.Table.Columns)
							{
								if ("G_L_ACCT".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
								{
									accountValues[c.ColumnName] = TruncateGLCode(subRow[c]?.ToString());
								}
								else if ("COST_CTR".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
								{
									accountValues[c.ColumnName] = TruncateCostCenterCode(subRow[c]?.ToString());
								}
								else if ("PROFIT_CTR".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
								{
									accountValues[c.ColumnName] = TruncateProfitCenterCode(subRow[c]?.ToString());
								}
								else if ("ORDER_NO".Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase))
								{
									// The untrimmed order number is kept for the lookups below,
									// while the stored value has its leading zeros removed.
									orderNumber = subRow[c]?.ToString();
									string trimmed = orderNumber?.TrimStart('0');
									accountValues[c.ColumnName] = trimmed;
								}
								else
								{
									accountValues[c.ColumnName] = subRow[c];
								}
							}
							// An order-based assignment with neither WBS nor cost center borrows
							// both from the order master. The WBS internal number is turned into
							// its external ID.
							if (!string.IsNullOrWhiteSpace(orderNumber))
							{
								if (!accountValues.ContainsKey("WBS_ELEM_E") || string.IsNullOrWhiteSpace(accountValues["WBS_ELEM_E"].ToString()))
								{
									if (!accountValues.ContainsKey("COST_CTR") || string.IsNullOrWhiteSpace(accountValues["COST_CTR"].ToString()))
									{
										// AUFK is queried with the order number as it came from
										// the PO.
										var ccAndWbs = GetCcAndWbsByOrderNo(connection, orderNumber);
										if (!string.IsNullOrWhiteSpace(ccAndWbs.Item1))
										{
											accountValues["COST_CTR"] = ccAndWbs.Item1.TrimStart('0');
										}
										if (!string.IsNullOrWhiteSpace(ccAndWbs.Item2))
										{
											// GetWBSById turns the internal number from PSPEL into
											// the external POSID.
											accountValues["WBS_ELEM_E"] = GetWBSById(connection, ccAndWbs.Item2);
										}
									}
								}
							}

							// The first account assignment of a line is always kept. A later one
							// replaces it only if it has a positive QUANTITY.
							if(po_item.AccountValues != null && po_item.AccountValues.Count > 0)
							{
								if(accountValues.TryGetValue("QUANTITY", out var item_quantity) == false ||
									!decimal.TryParse(item_quantity?.ToString(), out decimal quantity) ||
									quantity <= 0)
								{
									continue;
								}
							}
							po_item.AccountValues = accountValues;
							// The budget owner is resolved once per accepted assignment and may
							// add errors to the PO result.
							po_item.BudgetOwnerName = FindBudgetOwner(connection, accountValues, itemLine, errors);
							// Only the first accepted assignment across the whole PO fills the
							// header-level budget owner, WBS abbreviation and tax jurisdiction.
							if (index == 0)
							{
								po.Values["BUDGET_OWNER_FIRST"] = po_item.BudgetOwnerName;
								po.Values["WBS_ABBR_FIRST"] = GetAbbrFirst(accountValues, itemLine, errors);
								// TAX_JUR_FIRST comes from the item values of that first line, not
								// from its account assignment.
								if (po_item.Values.TryGetValue("TAX_JUR_CD", out var value))
								{
									po.Values["TAX_JUR_FIRST"] = value;
								}
							}
							index++;
						}
					}
					// History rows are grouped by PO_ITEM into each line's ItemHistory.
					foreach (DataRow historyRow in result.Tables["PO_ITEM_HISTORY"].Rows)
					{
						string itemLine = historyRow["PO_ITEM"]?.ToString();
						var po_item = po.Items.FirstOrDefault(p => p.PoItem == itemLine);
						if (po_item == null)
						{
							po_item = new SAP_PurchaseOrderItem() {
								PoItem = itemLine,
							};
						}
						if (po_item.ItemHistory == null)
						{
							po_item.ItemHistory = new List<SAP_PurchaseOrderHistoryItem>();
						}
						var historyItem = new SAP_PurchaseOrderHistoryItem()
						{
							HistoryType = historyRow["HIST_TYPE"]?.ToString()
						};
						foreach (DataColumn c in historyRow.Table.Columns)
						{
							// Every column is copied, so history values keep their SAP column
							// names such as IVVAL_FOR and DB_CR_IND.
							historyItem.Values[c.ColumnName] = historyRow[c];
						}
						po_item.ItemHistory.Add(historyItem);
					}
					// For each line this computes funds available, then either the unpaid receipts
					// in matching mode or a GOODS_RCPT choice.
					foreach (var item in po.Items)
					{
						// A line without NET_VALUE counts as 0.
						decimal itemNetValue = item.Values != null && item.Values.TryGetValue("NET_VALUE", out var netValue)
							&& netValue != null
								? Convert.ToDecimal(netValue, CultureInfo.InvariantCulture) : decimal.Zero;
						decimal invoicedNetValue = 0;
						decimal? quantity = null;
						var goodsReceiptAll = new List<SAP_MaterialDocumentItem>();
						var invoiceReceiptAll = new List<SAP_MaterialDocumentItem>();
						if (item.ItemHistory != null)
						{
							foreach (var historyItem in item.ItemHistory)
							{
								if (historyItem?.HistoryType == "Q") // Invoice
								{
									decimal invoiceAmount = historyItem.Values.TryGetValue("IVVAL_FOR", out var value)
										? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : decimal.Zero;
									decimal sign = (historyItem.Values.TryGetValue("DB_CR_IND", out var drCrInd)
										&& drCrInd?.ToString() == "H") ? -1 : 1;
									// H (credit) invoice history counts negative. Example: net
									// 1000 with invoices of 300 S and 100 H leaves 1000 - (300 -
									// 100) = 800 available.
									invoicedNetValue += sign * invoiceAmount;
									// Without multi-GR matching, invoice history only feeds the
									// invoiced total.
									if (!matchMultipleGRDocs) // Backward compatibility
									{
										continue;
									}
									var receiptItem = CreateInvoiceReceiptItem(historyItem.Values);
									// Item "0" receipts are merged per reference document and
									// item; all others are merged per reference document only.
									// Merged entries add up their signed quantity and amount.
									var matchedItem = receiptItem.MatDocItem == "0"
										? invoiceReceiptAll.FirstOrDefault(x => x.RefDoc == receiptItem.RefDoc && x.RefDocItem == receiptItem.RefDocItem)
										: invoiceReceiptAll.FirstOrDefault(x => x.RefDoc == receiptItem.RefDoc);
									if (matchedItem == null)
									{
										invoiceReceiptAll.Add(receiptItem);
									}
									else
									{
										matchedItem.Quantity += receiptItem.Quantity;
										matchedItem.Amount += receiptItem.Amount;
									}
								}
								else if (historyItem?.HistoryType == "E" && matchMultipleGRDocs) // Goods Receipt
								{
									var receiptItem = CreateGoodsReceiptItem(historyItem.Values);
									var matchedItem = receiptItem.MatDocItem == "0"
										? goodsReceiptAll.FirstOrDefault(x => x.RefDoc == receiptItem.RefDoc && x.RefDocItem == receiptItem.RefDocItem)
										: goodsReceiptAll.FirstOrDefault(x => x.RefDoc == receiptItem.RefDoc);
									if (matchedItem == null)
									{
										goodsReceiptAll.Add(receiptItem);
									}
									else
									{
										matchedItem.Quantity += receiptItem.Quantity;
										matchedItem.Amount += receiptItem.Amount;
									}
								}
							}
						}
						// Example: net 500 and invoiced 120.456 give a FUNDS_AVAILABLE of 379.54.
						decimal fundsAvailable = itemNetValue - invoicedNetValue;
						item.Values["FUNDS_AVAILABLE"] = decimal.Round(fundsAvailable, 2);
						// A line without QUANTITY passes null to SetSingleGRNumber, which then
						// matches no receipt by quantity.
						quantity = item.Values.TryGetValue("QUANTITY", out var q) ? Convert.ToDecimal(q, CultureInfo.InvariantCulture) : (decimal?)null;
						// Non-GR-based lines in matching mode get a single unpaid entry: net value
						// less everything invoiced, added only when positive.
						if (item.ItemType == SAP_POType.PO && matchMultipleGRDocs)
						{
							// Example: net 1000 and invoice receipts totalling 600 give one unpaid
							// entry of 400.
							decimal unpaidAmount = itemNetValue - invoiceReceiptAll.Sum(x => x.Amount);
							if (unpaidAmount > 0)
							{
								item.UnpaidMatDocItems.Add(new SAP_MaterialDocumentItem()
								{
									Amount = unpaidAmount,
								});
							}
						}
						else
						{
							// Only lines with GR_IND "X" get receipt handling. This branch covers
							// GR-based lines in matching mode and all lines outside it.
							if (item.Values.TryGetValue("GR_IND", out var grIndValue) && grIndValue.ToString() == "X")
							{
								if (matchMultipleGRDocs)
								{
									// Example: a receipt of 100 with a matched invoice receipt of
									// 60 leaves 40 unpaid, while one fully invoiced at 100 leaves
									// 0 and is not offered.
									foreach (var grReceipt in goodsReceiptAll)
									{
										var matchedIR = grReceipt.MatDocItem == "0"
											? invoiceReceiptAll.FirstOrDefault(x => x.RefDoc == grReceipt.RefDoc && x.RefDocItem == grReceipt.RefDocItem)
											: invoiceReceiptAll.FirstOrDefault(x => x.RefDoc == grReceipt.RefDoc);
										if (matchedIR != null)
										{
											// Each goods receipt is reduced by its matching
											// invoice receipt, which is then removed, so it cannot
											// be matched to another receipt. Whatever invoice
											// receipts are left over become warnings.
											grReceipt.Quantity = grReceipt.Quantity - matchedIR.Quantity;
											grReceipt.Amount = grReceipt.Amount - matchedIR.Amount;
											invoiceReceiptAll.Remove(matchedIR);
										}
									}
									// Set from all receipts, including those with nothing left to
									// pay.
									item.HasGoodsReceipts = goodsReceiptAll.Count > 0;
									// Only receipts with a positive remaining amount are offered
									// as unpaid.
									item.UnpaidMatDocItems.AddRange(goodsReceiptAll.Where(x => x.Amount > 0));
									if (invoiceReceiptAll.Count > 0)
									{
										foreach (var mmIR in invoiceReceiptAll)
										{
											warnings.Add("Unmatched invoice receipt " + mmIR.MatDocNo + ", GR No " + mmIR.RefDoc + ".");
										}
									}
								}
								else
								{
									// Outside matching mode, a single goods receipt number is
									// chosen from the receipts left after credits are netted.
									var goodsReceiptList = PrepareGoodsReceiptHistoryItems(item.ItemHistory?
										.Where(f => f.HistoryType == "E")
											.Select(m => CreateGRHistoryItem(m)).Where(m => m != null)
												.ToList() ?? new List<GRHistoryItem>());
									SetSingleGRNumber(item, goodsReceiptList, quantity);
								}
							}
						}
					}
					// The totals stay null when no line value was added.
					po.Values["TOTAL_NET_VALUE"] = totalNetValue;
					po.Values["TOTAL_GROS_VALUE"] = totalGrossValue;

					if (!string.IsNullOrWhiteSpace(po.VendorId))
					{
						// The bank type and terms lookups use the vendor padded again with four
						// zeros.
						po.Values["VEND_BANK_TYPE"] = GetVendorPartnerBank(connection, NormalizeVendorCode(po.VendorId), po.CompanyCode);

						string poTerms = po.Values.TryGetValue("PMNTTRMS", out var term)
							? (term != null ? term.ToString() : null) : null;
						string vendorMasterTerms = GetVendorPaymentTerms(connection, NormalizeVendorCode(po.VendorId));
						// PAYMENT_TERMS_OVR is empty when the PO terms equal the vendor master
						// terms, ignoring case. Otherwise it holds the PO terms.
						po.Values["PAYMENT_TERMS_OVR"] = (string.Equals(vendorMasterTerms, poTerms, StringComparison.InvariantCultureIgnoreCase)) ? "" : poTerms;
					}
				}

				return new GetPurchaseOrderResult()
				{
					PurchaseOrder = po,
					Errors = errors.Count > 0 ? errors.ToArray() : null,
					Warnings = warnings.Count > 0 ? warnings.ToArray() : null,
					TraceFileName = matchTracingFileName
				};
			}
		}
		/// <summary>
		/// Chooses one goods receipt number for a GR-based line outside matching mode. Example:
		/// open receipts with quantities 5 and 10 against a line quantity of 10 choose the second
		/// one.
		/// </summary>
		private void SetSingleGRNumber(SAP_PurchaseOrderItem item, List<GRHistoryItem> goodsReceiptList, decimal? itemQuantity)
		{
			string matchingMatDoc = null;
			GRHistoryItem grHistoryItem = null;
			foreach (var grItem in goodsReceiptList)
			{
				// Receipts already referenced by an invoice are skipped. The first receipt whose
				// quantity equals the PO line quantity wins.
				if (!IsInvoiceExists(item.ItemHistory, grItem.MatDocNo))
				{
					if (grItem.Quantity != null && itemQuantity == grItem.Quantity)
					{
						matchingMatDoc = grItem.MatDocNo;
						break;
					}
					if (grHistoryItem == null)
					{
						grHistoryItem = grItem;
					}
				}
			}
			if (!string.IsNullOrEmpty(matchingMatDoc))
			{
				item.Values["GOODS_RCPT"] = matchingMatDoc;
			}
			else
			{
				// "00" means open receipts exist but none match the quantity exactly. An empty
				// value means there are no open receipts.
				item.Values["GOODS_RCPT"] = grHistoryItem != null ? "00" : "";
			}
		}
		/// <summary>
		/// True when any invoice history entry of type Q has a REF_DOC equal to the receipt's
		/// document number.
		/// </summary>
		private bool IsInvoiceExists(List<SAP_PurchaseOrderHistoryItem> itemHistory, string matDocNo)
		{
			return itemHistory.Where(m => m.HistoryType == "Q").Select(m => CreateGRHistoryItem(m))
					.Where(m => m != null).Where(i => i.RefDocNo == matDocNo).Any();
		}
		/// <summary>
		/// Returns the non-credit receipts whose remaining quantity is positive, in their history
		/// order.
		/// </summary>
		private List<GRHistoryItem> PrepareGoodsReceiptHistoryItems(List<GRHistoryItem> items)
		{
			if (items == null)
			{
				return null;
			}
			// Credit (H) receipts are taken off the receipt they reference by document and item.
			// Receipts left at zero or below are dropped. Example: receipt of 10 with a credit of
			// 4 leaves 6.
			var grItems = items.Where(m => !m.IsCredit).ToArray();
			var creditItems = items.Where(m => m.IsCredit).ToArray();
			for (int i = 0; i < creditItems.Length; i++)
			{
				var creditItem = creditItems[i];
				// A credit whose reference matches no receipt is ignored.
				var parentItem = grItems.FirstOrDefault(m => m.MatDocNo == creditItem.RefDocNo && m.MatDocItem == creditItem.RefDocItem);
				if (parentItem != null)
				{
					// A null quantity on either side stays null, and the m.Quantity > 0 filter
					// then drops that receipt.
					parentItem.Quantity -= creditItem.Quantity;
				}
			}
			return grItems.Where(m => m.Quantity > 0).ToList();
        }
        /// <summary>
        /// Copies the receipt fields out of a history row's Values. Missing keys leave their
        /// property null, and IsCredit is false unless DB_CR_IND is "H".
        /// </summary>
        private GRHistoryItem CreateGRHistoryItem(SAP_PurchaseOrderHistoryItem item)
		{
			if (item?.Values == null)
			{
				return null;
			}
			var historyItem = new GRHistoryItem();
			if (item.Values.TryGetValue("MAT_DOC", out var matDoc))
			{
				historyItem.MatDocNo = matDoc?.ToString();
			}
			if (item.Values.TryGetValue("MATDOC_ITM", out var matDocItem))
			{
				historyItem.MatDocItem = matDocItem?.ToString();
			}
			if (item.Values.TryGetValue("QUANTITY", out var quantity))
			{
				// Quantities and amounts are read with the invariant culture, so '.' is the
				// decimal point.
				historyItem.Quantity = Convert.ToDecimal(quantity, CultureInfo.InvariantCulture);
			}
			historyItem.IsCredit = item.Values.TryGetValue("DB_CR_IND", out var drCrIndValue) && (drCrIndValue?.ToString() == "H");
			if (item.Values.TryGetValue("REF_DOC", out var refDocNo))
			{
				historyItem.RefDocNo = refDocNo?.ToString();
			}
			if (item.Values.TryGetValue("REF_DOC_IT", out var refDocItem))
			{
				historyItem.RefDocItem = refDocItem?.ToString();
			}
			if (item.Values.TryGetValue("VAL_FORCUR", out var amt))
			{
				historyItem.Amount = Convert.ToDecimal(amt, CultureInfo.InvariantCulture);
			}
			return historyItem;
        }
        /// <summary>
        /// Working copy of one history row, used only for the single-GR selection. Its Quantity is
        /// changed in place by credit netting.
        /// </summary>
        private class GRHistoryItem
        {
			public string MatDocNo { get; set; }
			public string MatDocItem { get; set; }
			public decimal? Quantity { get; set; }
			public bool IsCredit { get; set; }
			public string RefDocNo { get; set; }
			public string RefDocItem { get; set; }
			public decimal? Amount { get; set; }
		}
		/// <summary>
		/// Returns the POSID for an internal WBS number, untrimmed, or "" when no row matches.
		/// </summary>
		private string GetWBSById(SapConnection connection, string wbsInternalNo)
		{
			if (string.IsNullOrWhiteSpace(wbsInternalNo))
			{
				return "";
			}
			var command = new SapCommand(ReadFunctionName, connection);
			var fields = new DataTable();
			fields.Columns.Add("FIELDNAME");
			fields.Rows.Add("OBJNR");
			fields.Rows.Add("POSID");
			var options = new DataTable();
			options.Columns.Add("TEXT");
			// PRPS.OBJNR is the internal WBS number with the prefix "PR". The same prefixed value
			// is checked on each returned row.
			options.Rows.Add("OBJNR = 'PR" + EscapeLiteral(wbsInternalNo) + "'");
			command.Parameters.Add("QUERY_TABLE", "PRPS");
			command.Parameters.Add("DELIMITER", ";");
			command.Parameters.Add("NO_DATA", " ");
			command.Parameters.Add("FIELDS", fields);
			command.Parameters.Add("OPTIONS", options);
			DataTable result = command.ExecuteDataSet().Tables["DATA"];
			if (result?.Rows?.Count > 0)
			{
				foreach (DataRow row in result.Rows)
				{
					string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
					if (fieldValues != null && fieldValues.Length >= 2)
					{
						if (fieldValues[0]?.Trim().Equals("PR" + wbsInternalNo, StringComparison.InvariantCultureIgnoreCase) == true)
						{
							return fieldValues[1];
						}
					}
				}
			}
			return "";
		}
		/// <summary>
		/// Reads the order in AUFK and returns (KOSTL, PSPEL), or two empty strings. It never
		/// returns null, so callers can read Item1 and Item2 directly.
		/// </summary>
		private Tuple<string, string> GetCcAndWbsByOrderNo(SapConnection connection, string orderNo)
		{
			if (string.IsNullOrWhiteSpace(orderNo))
			{
				return Tuple.Create("", "");
			}
			var command = new SapCommand(ReadFunctionName, connection);
			var fields = new DataTable();
			fields.Columns.Add("FIELDNAME");
			fields.Rows.Add("AUFNR");
			fields.Rows.Add("KOSTL");
			fields.Rows.Add("PSPEL");
			var options = new DataTable();
			options.Columns.Add("TEXT");
			options.Rows.Add("AUFNR = '" + EscapeLiteral(orderNo) + "'");

			command.Parameters.Add("QUERY_TABLE", "AUFK");
			command.Parameters.Add("DELIMITER", ";");
			command.Parameters.Add("NO_DATA", " ");
			command.Parameters.Add("FIELDS", fields);
			command.Parameters.Add("OPTIONS", options);
			DataTable result = command.ExecuteDataSet().Tables["DATA"];
			if (result?.Rows?.Count > 0)
			{
				foreach (DataRow row in result.Rows)
				{
					string[] fieldValues = row[0]?.ToString()?.Split(SEPARATOR);
					if (fieldValues != null && fieldValues.Length >= 3)
					{
						// Only a row whose AUFNR equals the order number exactly, ignoring case,
						// is used. A padded number in AUFK will not match an unpadded one.
						if (fieldValues[0].Equals(orderNo, StringComparison.InvariantCultureIgnoreCase))
						{
							return Tuple.Create(fieldValues[1], fieldValues[2]);
						}
					}
				}
			}
			return Tuple.Create("", "");
		}
		/// <summary>
		/// Copies the PO_HEADER values into a new dictionary, so keys added to po.Values later do
		/// not touch the structure's own dictionary. The two vendor fields are shortened on the
		/// way.
		/// </summary>
		private Dictionary<string, object> BuildPurchaseOrderValues(Dictionary<string, object> values)
		{
			var dict = new Dictionary<string, object>();
			foreach (var key in values.Keys)
			{
				if (new[] { "VENDOR", "SUPPL_VEND" }.Any(name => name.Equals(key, StringComparison.OrdinalIgnoreCase)))
				{
					dict[key] = TruncateVendorCode(values[key]?.ToString());
				}
				else
				{
					dict[key] = values[key];
				}
			}
			return dict;
		}
		/// <summary>
		/// Derives the abbreviation from the WBS of the first accepted account assignment. Example:
		/// "LFI-1000" gives LFI, "e01.2" gives E01 because case is ignored, and "X100" gives EX. A
		/// missing WBS adds an error and gives null.
		/// </summary>
		private string GetAbbrFirst(Dictionary<string, object> accountValues, string itemLine, List<string> resultErrors)
		{
			if (accountValues.TryGetValue("WBS_ELEM_E", out var valueWbs)
				&& !string.IsNullOrEmpty(valueWbs?.ToString()))
			{
				string wbs = valueWbs.ToString();
				// Rules:
				// If WBS starts with E01 -> E01
				// If WBS starts with LCE -> LCE
				// If WBS starts with LEC -> LEC
				// If WBS starts with LFI -> LFI
				// If WBS starts with LOP -> LOP
				// Else -> EX
				if (wbs.StartsWith("E01", StringComparison.InvariantCultureIgnoreCase))
				{
					return "E01";
				}
				if (wbs.StartsWith("LCE", StringComparison.InvariantCultureIgnoreCase))
				{
					return "LCE";
				}
				if (wbs.StartsWith("LEC", StringComparison.InvariantCultureIgnoreCase))
				{
					return "LEC";
				}
				if (wbs.StartsWith("LFI", StringComparison.InvariantCultureIgnoreCase))
				{
					return "LFI";
				}
				if (wbs.StartsWith("LOP", StringComparison.InvariantCultureIgnoreCase))
				{
					return "LOP";
				}
				return "EX";
			}
			else
			{
				resultErrors.Add($"Item '{itemLine}'. Find WBS Abbreviation failed.");
			}
			return null;
		}
		/// <summary>
		/// Resolves a line's budget owner from its account assignment. It tries the WBS responsible
		/// person first, then the cost center's person in charge, then the cost center that the
		/// order settles to.
		/// </summary>
		private string FindBudgetOwner(SapConnection connection, Dictionary<string, object> accountValues, string itemLine, List<string> resultErrors)
		{
			string budgetOwnerName = null;
			if (accountValues.TryGetValue("WBS_ELEM_E", out var valueWbs))
			{
				if (!string.IsNullOrEmpty(valueWbs?.ToString()))
				{
					string wbsWithDots = valueWbs.ToString();
					// Both caches live as long as this provider. Responsible person numbers are
					// cached per WBS and the name table is loaded once, so later data changes are
					// not seen.
					if (responsiblePersonNumberCache == null)
					{
						responsiblePersonNumberCache = new Dictionary<string, string>();
					}
					if (!responsiblePersonNumberCache.TryGetValue(wbsWithDots, out var responsiblePerson))
					{
						// The WBS is sent with its dots, as held in WBS_ELEM_E.
						responsiblePerson = FindWBSResponsiblePerson(connection, wbsWithDots);
						if (!string.IsNullOrEmpty(responsiblePerson))
						{
							responsiblePersonNumberCache[wbsWithDots] = responsiblePerson;
						}
					}
					if (responsiblePersonNameCache == null)
					{
						responsiblePersonNameCache = GetResponsiblePersons(connection);
					}
					// When a WBS is present, cost center and order are never consulted, even if no
					// name is found.
					if (responsiblePersonNameCache.TryGetValue(responsiblePerson, out var responsiblePersonName))
					{
						return responsiblePersonName;
					}
					return budgetOwnerName;
				}
			}
			// Cost center owners need a controlling area; without CO_AREA this step is skipped.
			if (accountValues.TryGetValue("COST_CTR", out var valueCc))
			{
				if (!string.IsNullOrWhiteSpace(valueCc?.ToString()))
				{
					if (accountValues.TryGetValue("CO_AREA", out var valueArea))
					{
						if (!string.IsNullOrWhiteSpace(valueArea?.ToString()))
						{
							// The cost center was shortened earlier, so it is padded back to 10
							// here.
							return FindCostCenterBudgetOwner(connection, valueArea.ToString(), NormalizeCostCenterCode(valueCc.ToString()));
						}
					}
				}
			}
			if (accountValues.TryGetValue("ORDER_NO", out var valueNr))
			{
				if (!string.IsNullOrWhiteSpace(valueNr?.ToString()))
				{
					// The order was stored without leading zeros, and FindCostCenterInCOBRB pads
					// it to 12 again.
					var infos = FindCostCenterInCOBRB(connection, valueNr.ToString());
					// The budget owner is resolved only when the order settles to exactly one cost
					// center. Zero or several are reported as errors.
					if (infos.Length == 1)
					{
						// The COBRB values are passed on as read, without padding.
						return FindCostCenterBudgetOwner(connection, infos[0].ControllingArea, infos[0].CostCenter);
					}
					else if (infos.Length > 1)
					{
						resultErrors.Add($"Item '{itemLine}'. Several cost centers found for order '{valueNr}': {string.Join(", ", infos.Select(m => $"[{m.ControllingArea}:{m.CostCenter}]"))}");
					}
					else
					{
						resultErrors.Add($"Item '{itemLine}'. Cost center not found for order '{valueNr}'");
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Looks up earlier documents with the same reference under each document type and checks
		/// each one for the same vendor. The first hit throws.
		/// </summary>
		private void RunSAPDuplicationCheck(SapConnection connection, SAPInvoice invoice)
		{
			// Invoices with this reference under KR, KG and RE are all checked. Union removes
			// document numbers found under more than one type.
			var docList = GetInvoicesByNumber(connection, "KR", invoice.InvoiceNumber)
				.Union(GetInvoicesByNumber(connection, "KG", invoice.InvoiceNumber))
				.Union(GetInvoicesByNumber(connection, "RE", invoice.InvoiceNumber))
				.ToList();
			foreach (string docNumber in docList)
			{
				CheckForDupliateAndThrow(connection, invoice, docNumber);
			}
		}
		/// <summary>
		/// Reads the BSEG lines of one document in the invoice's company code and throws when any
		/// line carries the invoice's vendor. Every exception comes back wrapped with a fixed
		/// prefix and the message chain.
		/// </summary>
		private void CheckForDupliateAndThrow(SapConnection connection, SAPInvoice invoice, string docNumberToCheck)
		{
			try
			{
				string normalizedVendorCode = NormalizeVendorCode(invoice.VendorId);
				var command = new SapCommand(ReadFunctionName, connection);
				var fields = new DataTable();
				fields.Columns.Add("FIELDNAME");
				fields.Rows.Add("BELNR"); // Acct Doc #
				fields.Rows.Add("LIFNR"); // Vend #
				fields.Rows.Add("WRBTR"); // Amount

				var options = new DataTable();
				options.Columns.Add("TEXT");
				options.Rows.Add("BELNR = '" + EscapeLiteral(docNumberToCheck) + "' AND BUKRS = '" + EscapeLiteral(invoice.CompanyCode) + "' ");

				command.Parameters.Add("QUERY_TABLE", "BSEG");
				command.Parameters.Add("DELIMITER", ";");
				command.Parameters.Add("NO_DATA", " ");
				command.Parameters.Add("FIELDS", fields);
				command.Parameters.Add("OPTIONS", options);
				DataTable result = command.ExecuteDataSet().Tables["DATA"];
				if (result?.Rows?.Count > 0)
				{
					foreach (DataRow row in result.Rows)
					{
						string[] fieldValues = row[0]?.ToString()?.Split(';');
						if (fieldValues != null && fieldValues.Length >= 3)
						{
							string accountDocNumber = fieldValues[0];
							string vendorNumber = fieldValues[1];
							// A document counts as a duplicate only when one of its lines has the
							// same padded vendor number. The amount is read but not compared.
							if (!string.IsNullOrWhiteSpace(vendorNumber) && vendorNumber == normalizedVendorCode)
							{
								// This exception is caught just below and rethrown with the
								// duplicate-check prefix.
								throw new Exception("Duplicate document found #" + accountDocNumber);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				string message = ExtractMessage(ex);
				throw new Exception("Invoice Duplicate Check throw an exception:\n" + message);
			}
		}
		/// <summary>
		/// Returns the BKPF document numbers of one document type whose reference equals the
		/// normalized invoice number. BUKRS is not in the condition, so documents of every company
		/// code are returned.
		/// </summary>
		private List<string> GetInvoicesByNumber(SapConnection connection, string docType, string invoiceNumber)
		{
			List<string> result = new List<string>();
			try
			{
				var command = new SapCommand(ReadFunctionName, connection);
				var fields = new DataTable();
				fields.Columns.Add("FIELDNAME");
				fields.Rows.Add("BELNR"); // Acct Doc #

				var options = new DataTable();
				options.Columns.Add("TEXT");
				// XBLNR is compared to the reference upper-cased and padded or cut to 16
				// characters.
				string where = "BLART = '" + EscapeLiteral(docType) + "' AND XBLNR = '" + EscapeLiteral(NormalizeInvoiceNo(invoiceNumber)) + "'";
				options.Rows.Add(where);

				command.Parameters.Add("QUERY_TABLE", "BKPF");
				command.Parameters.Add("DELIMITER", ";");
				command.Parameters.Add("NO_DATA", " ");
				command.Parameters.Add("FIELDS", fields);
				command.Parameters.Add("OPTIONS", options);
				DataTable fetchResult = command.ExecuteDataSet().Tables["DATA"];
				if (fetchResult?.Rows?.Count > 0)
				{
					foreach (DataRow row in fetchResult.Rows)
					{
						string[] fieldValues = row[0]?.ToString()?.Split(';');
						if (fieldValues != null && fieldValues.Length >= 0)
						{
							// Only the first field is used, since BELNR is the only FIELDS entry.
							string accountDocNumber = fieldValues[0];
							if (!string.IsNullOrWhiteSpace(accountDocNumber))
							{
								result.Add(accountDocNumber);
							}
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				string message = ExtractMessage(ex);
				throw new Exception("Invoice Duplicate check throw an exception:\n" + message);
			}
		}
		/// <summary>
		/// Calls the custom duplicate check with the company code, padded vendor, reference,
		/// invoice date, total and document type. Any exception from the call is rethrown with its
		/// message chain.
		/// </summary>
		private void RunSAPZMRMDuplicationCheck(SapConnection connection, SAPInvoice invoice)
		{
			try
			{
				// The total is formatted with two decimals and any comma is replaced by a dot, so
				// a culture that uses ',' as the decimal separator still sends "1234.50".
				new SapCommand("ZMRM_DUPLICATE_INVOICE_CHECK", connection)
				{
					Parameters =
					{
						{ "I_BUKRS", invoice.CompanyCode },
						{ "I_LIFNR", NormalizeVendorCode(invoice.VendorId) },
						{ "I_WAERS", "USD" },
						{ "I_XBLNR", invoice.InvoiceNumber },
						{ "I_BLDAT", invoice.InvoiceDate } ,
						{ "I_RMWWR", invoice.Total.ToString("0.00").Replace(",", ".") },
						{ "I_XRECH", "X" },
						{ "I_BLART", BuildDocumentType(invoice) }
					}
				}.ExecuteRfcOrThrow();
			}
			catch (Exception ex)
			{
				string message = ExtractMessage(ex);
				throw new Exception("ZMRM_DUPLICATE_INVOICE_CHECK throw an exception:\n" + message);
			}
		}
		/// <summary>
		/// Joins the messages of an exception and all its inner exceptions, one per line, outermost
		/// first.
		/// </summary>
		private string ExtractMessage(Exception ex)
		{
			var sb = new StringBuilder();
			while (ex != null)
			{
				sb.AppendLine((ex.Message ?? ""));
				ex = ex.InnerException;
			}
			return sb.ToString();
		}
		/// <summary>
		/// Each connection gets its own NAME built from a new GUID. Server defaults to localhost
		/// and instance to "00".
		/// </summary>
		private Dictionary<string, string> BuildConnectionParams()
		{
			// Every other value is copied from the settings or fixed, and the pool size and idle
			// timeout are the same for every connection.
			return new Dictionary<string, string>()
			{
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
		private string TruncateGLCode(string accountCode)
		{
			// Removes exactly four leading zeros, so "0000123456" becomes "123456" and "000123" is
			// left as it is.
			if (accountCode?.StartsWith("0000") == true)
			{
				return accountCode.Substring(4);
			}
			return accountCode;
		}
		private string NormalizeGLCode(string accountCode)
		{
			// Adds exactly four zeros, not padding to 10. "123456" becomes "0000123456", but
			// "12345" becomes "000012345".
			if (string.IsNullOrEmpty(accountCode) || accountCode.Length >= 10)
			{
				return accountCode;
			}
			return "0000" + accountCode;
		}
		/// <summary>
		/// Same four-zero rule as TruncateGLCode. For example, 0000012345 becomes 012345, and null
		/// stays null.
		/// </summary>
		private string TruncateVendorCode(string vendorId)
		{
			if (vendorId?.StartsWith("0000") == true)
			{
				return vendorId.Substring(4);
			}
			return vendorId;
		}
		/// <summary>
		/// Adds four zeros below 10 characters, so TruncateVendorCode undoes it. Null and empty
		/// input come back unchanged.
		/// </summary>
		private string NormalizeVendorCode(string vendorId)
		{
			if (string.IsNullOrEmpty(vendorId) || vendorId.Length >= 10)
			{
				return vendorId;
			}
			return "0000" + vendorId;
		}
		/// <summary>
		/// Four-zero rule again, whereas NormalizeCostCenterCode pads to 10. So 0000004711 becomes
		/// 004711 here and pads back to 0000004711.
		/// </summary>
		private string TruncateCostCenterCode(string costCenterCode)
		{
			if (costCenterCode?.StartsWith("0000") == true)
			{
				return costCenterCode.Substring(4);
			}
			return costCenterCode;
		}
		private string NormalizeCostCenterCode(string costCenterCode)
		{
			return Normalize(costCenterCode, 10);
		}
		private string TruncateProfitCenterCode(string profitCenterCode)
		{
			// Removes all leading zeros after trimming, unlike the four-zero Truncate methods.
			return profitCenterCode?.Trim()?.TrimStart('0');
		}
		/// <summary>
		/// Pads to 10 with zeros, and null or empty input gives "".
		/// </summary>
		private string NormalizeProfitCenterCode(string profitCenterCode)
		{
			return Normalize(profitCenterCode, 10);
		}
		private string NormalizeOrderId(string orderId)
		{
			return Normalize(orderId, 12);
		}
		private string NormalizeInvoiceNo(string invoiceNumber)
		{
			StringBuilder tmp = new StringBuilder();
			tmp.Append(invoiceNumber.ToUpperInvariant());
			while (tmp.Length < 16)
			{
				tmp.Append(" ");
			}
			// Upper-cases the reference and pads or cuts it to 16 characters. Example: "ab12"
			// becomes "AB12" plus 12 spaces. A null reference throws.
			return tmp.ToString().Substring(0, 16);
		}
		private string NormalizeAccountDocNumber(string docNumber)
		{
			return Normalize(docNumber, 10);
		}
		private static string EscapeLiteral(string value)
		{
			// Doubles single quotes so values cannot break out of the WHERE literal. Example:
			// O'Neil becomes O''Neil.
			return value?.Replace("'", "''");
		}
		private string Normalize(string code, int count)
		{
			if (string.IsNullOrEmpty(code))
			{
				// Null and empty input both give "". Example: Normalize("45", 10) gives
				// "0000000045", and longer values are returned unchanged.
				return "";
			}
			if (code.Length >= count)
			{
				return code;
			}
			return new string('0', count - code.Length) + code;
		}
		/// <summary>
		/// Turns null or blank into "" and returns anything else unchanged, without trimming.
		/// </summary>
		private string NormalizeWBS(string code)
		{
			if (string.IsNullOrWhiteSpace(code))
			{
				return "";
			}
			return code;
		}
		/// <summary>
		/// Splits the message on single spaces and looks for the exact token BKPFF. Example: a
		/// following token of 12345678901000 gives 1234567890.
		/// </summary>
		private string ParseDocumentNumber(string text)
		{
			var list = text.Split(' ').ToList();
			int pos = list.IndexOf("BKPFF");
			if (pos != -1 && list.Count > pos + 1)
			{
				string value = list[pos + 1];
				// The token after BKPFF must be longer than 10 characters, and its first 10 are
				// returned. A shorter token gives null.
				return value?.Length > 10 ? value.Substring(0, 10) : null;
			}
			return null;
		}
		private static string[] ExtractMultipleValues(string values)
		{
			// Null or empty input gives a single empty value, so the loops still run once.
			return (values ?? string.Empty).Split(SEPARATOR);
		}
		private static string MultiComponentId(params string[] values)
		{
			// Joins the parts with '-', for example ("1000", "400100") gives "1000-400100". Any
			// empty part gives null.
			return values.All(x => !string.IsNullOrEmpty(x)) ? string.Join("-", values) : null;
		}

		/// <summary>
		/// Copies a PO line so that the copy's dictionaries and history list can change without
		/// touching the original. ItemType and the receipt data are not copied.
		/// </summary>
		private static SAP_PurchaseOrderItem CloneSapPOItem(SAP_PurchaseOrderItem item)
		{
			if (item == null)
			{
				return null;
			}
			var clone = new SAP_PurchaseOrderItem()
			{
				PoItem = item.PoItem,
				BudgetOwnerName = item.BudgetOwnerName,
				Values = item.Values?.ToDictionary(x => x.Key, x => x.Value),
				AccountValues = item.AccountValues?.ToDictionary(x => x.Key, x => x.Value),
				ItemHistory = new List<SAP_PurchaseOrderHistoryItem>()
			};
			// Item history must not be null here. Values are copied shallowly.
			foreach (var mm in item.ItemHistory)
			{
				var historyItem = new SAP_PurchaseOrderHistoryItem()
				{
					HistoryType = mm.HistoryType
				};
				foreach (var pair in mm.Values)
				{
					historyItem.Values.Add(pair.Key, pair.Value);
				}
				clone.ItemHistory.Add(historyItem);
			}
			return clone;
		}
		/// <summary>
		/// Writes the BAPI result's XML schema and then its XML data into one file in a folder
		/// under the temp path. A null part is written as the text "null".
		/// </summary>
		private void SaveResult(DataSet commandResult, string poNumber, out string traceFileName)
		{
			string GetAlphaNumericString(string value)
			{
				if (string.IsNullOrEmpty(value))
				{
					return string.Empty;
				}
				return new string(value.Where(p => Char.IsLetterOrDigit(p)).ToArray());
			}
			string tracePath = Path.Combine(Path.GetTempPath(), @"TalroRioLogs\SAPConnector");
			string schemaXml = commandResult?.GetXmlSchema();
			string xml = commandResult?.GetXml();
			try
			{
				if (!Directory.Exists(tracePath))
				{
					Directory.CreateDirectory(tracePath);
				}
				// The PO number is cut down to letters and digits so it is safe in a file name. On
				// any write failure the name comes back null.
				traceFileName = Path.Combine(tracePath, $"sap-po-{GetAlphaNumericString(poNumber)}-{DateTime.Now:yyyyMMdd-HHmmss}.xml");
				File.WriteAllText(traceFileName, schemaXml == null ? "null" : schemaXml);
				File.AppendAllText(traceFileName, xml == null ? "null" : xml);
			}
			catch
			{
				traceFileName = null;
			}
		}
		/// <summary>
		/// A missing key and a null value both give null.
		/// </summary>
		private string GetStringValue(Dictionary<string, object> values, string key)
		{
			if (!values.TryGetValue(key, out var value))
			{
				return null;
			}
			return (value == null ? null : value.ToString());
		}
		/// <summary>
		/// A missing key or a null value gives 0.
		/// </summary>
		private decimal GetDecimalValue(Dictionary<string, object> values, string key)
		{
			if (values.TryGetValue(key, out var value) && value != null)
			{
				// Uses the invariant culture; a non-numeric value throws.
				return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
			}
			return decimal.Zero;
		}
	}
}
