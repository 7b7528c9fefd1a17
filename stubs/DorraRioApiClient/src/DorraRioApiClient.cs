// Stand-in for the DorraRio cloud API client, for builds and tests here.
// The "server" is a JSON data file (GO_Data) named by the server URL (a path or a file:// URI). It is
// loaded once per file and kept in memory; saved invoice batches are added to it and written back.
// The API key and client id given to the client must match the file's, else calls are refused.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZenleMex.Api
{
    public class DorraRioApiClient
    {
        private static readonly ConcurrentDictionary<string, GO_Data> Stores = new ConcurrentDictionary<string, GO_Data>(StringComparer.OrdinalIgnoreCase);

        private readonly string _serverUrl;
        private readonly string _apiKey;
        private readonly string _clientId;

        public DorraRioApiClient(string serverUrl, string apiKey, string clientId)
        {
            _serverUrl = serverUrl;
            _apiKey = apiKey;
            _clientId = clientId;
        }

        private string DataFilePath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_serverUrl))
                    throw new InvalidOperationException("DorraRio server URL is not set.");
                if (Uri.TryCreate(_serverUrl, UriKind.Absolute, out var uri))
                {
                    if (uri.IsFile)
                        return uri.LocalPath;
                    throw new InvalidOperationException($"DorraRio server '{_serverUrl}' cannot be reached (this stand-in serves local data files only).");
                }
                return Path.GetFullPath(_serverUrl);
            }
        }

        private GO_Data Open()
        {
            var path = DataFilePath;
            var data = Stores.GetOrAdd(path, p =>
            {
                if (!File.Exists(p))
                    throw new FileNotFoundException($"DorraRio data file '{p}' not found.", p);
                return JsonConvert.DeserializeObject<GO_Data>(File.ReadAllText(p)) ?? new GO_Data();
            });
            if (!string.Equals(data.apiKey ?? "", _apiKey ?? "", StringComparison.Ordinal)
                || (!string.IsNullOrEmpty(data.clientId) && !string.Equals(data.clientId, _clientId, StringComparison.OrdinalIgnoreCase)))
                throw new UnauthorizedAccessException("DorraRio API: invalid API key or client id.");
            return data;
        }

        /// <summary>
        /// The vendor side of the account paying a voucher: records a check for the invoice exported
        /// with externalNumber (as the DorraRio back office would), kept with the account's data.
        /// </summary>
        public void AddCheck(GO_Check check)
        {
            var data = Open();
            lock (data)
            {
                data.checks = (data.checks ?? new GO_Check[0]).Concat(new[] { check }).ToArray();
                File.WriteAllText(DataFilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }

        private static bool SameCompany(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        public Task<GO_AuthorizedCompany[]> GetAuthorizedCompaniesAsync() =>
            Task.FromResult((Open().companies ?? new GO_AuthorizedCompany[0]).ToArray());

        public Task<GO_Vendor[]> GetVendorsAsync(string companyCode) =>
            Task.FromResult((Open().vendors ?? new GO_Vendor[0]).Where(v => SameCompany(v.companyCode, companyCode)).ToArray());

        public Task<GO_Account[]> GetChartOfAccountsAsync(string companyCode) =>
            Task.FromResult((Open().accounts ?? new GO_Account[0]).Where(a => SameCompany(a.companyCode, companyCode)).ToArray());

        public Task<GO_AccountingLevel[]> GetAccountingLevelsAsync(string companyCode, int level) =>
            Task.FromResult((Open().accountingLevels ?? new GO_AccountingLevel[0])
                .Where(l => SameCompany(l.companyCode, companyCode) && l.level == level).ToArray());

        public Task<GO_Location[]> GetLocationsAsync(IEnumerable<string> companyCodes)
        {
            var codes = (companyCodes ?? Enumerable.Empty<string>()).ToArray();
            return Task.FromResult((Open().locations ?? new GO_Location[0])
                .Where(l => codes.Any(c => SameCompany(l.companyCode, c))).ToArray());
        }

        /// <summary>
        /// Looks for a check paid against the voucher exported for a task. Not found (isFound
        /// false) while no check exists; errors list what is wrong with the request.
        /// </summary>
        public Task<GO_CheckDocument> GetCheckDocumentAsync(string companyCode, int externalNumber)
        {
            var data = Open();
            var errors = new List<string>();
            if (!(data.companies ?? new GO_AuthorizedCompany[0]).Any(c => SameCompany(c.code, companyCode)))
                errors.Add($"Company '{companyCode}' is not authorized.");
            lock (data)
            {
                if (!(data.invoiceBatches ?? new List<GO_InvoiceBatch>()).Any(b => SameCompany(b.companyCode, companyCode)
                        && (b.vouchers ?? new GO_InvoiceBatchVoucher[0]).Any(v => v.externalNumber == externalNumber)))
                    errors.Add($"No invoice with external number {externalNumber} in company '{companyCode}'.");
            }
            var check = (data.checks ?? new GO_Check[0]).FirstOrDefault(c => SameCompany(c.companyCode, companyCode) && c.externalNumber == externalNumber);
            return Task.FromResult(new GO_CheckDocument
            {
                isFound = check != null,
                errors = errors.ToArray(),
                checkNumber = check?.checkNumber,
                checkDate = check?.checkDate,
                checkAmount = check?.checkAmount,
                fileData = string.IsNullOrEmpty(check?.fileBase64) ? null : Convert.FromBase64String(check.fileBase64)
            });
        }

        /// <summary>
        /// Checks and stores an invoice batch: the company must be authorized, every voucher's
        /// vendor must exist in it, and the distributions of each invoice must add up to its amount.
        /// </summary>
        public Task<GO_InvoiceBatchResult> SaveInvoiceBatchAsync(GO_InvoiceBatch batch)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            var data = Open();
            if (!(data.companies ?? new GO_AuthorizedCompany[0]).Any(c => SameCompany(c.code, batch.companyCode)))
                throw new InvalidOperationException($"DorraRio API: company '{batch.companyCode}' is not authorized.");
            foreach (var voucher in batch.vouchers ?? new GO_InvoiceBatchVoucher[0])
            {
                if (!(data.vendors ?? new GO_Vendor[0]).Any(v => SameCompany(v.companyCode, batch.companyCode) && string.Equals(v.code, voucher.vendorCode, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"DorraRio API: vendor '{voucher.vendorCode}' not found in company '{batch.companyCode}'.");
                var distributed = (voucher.invoice?.distributions ?? new GO_InvoiceBatchDistribution[0]).Sum(d => d.distributionAmount);
                if (voucher.invoice != null && voucher.invoice.distributions?.Length > 0 && distributed != voucher.invoice.invoiceAmount)
                    throw new InvalidOperationException($"DorraRio API: invoice '{voucher.invoice.invoiceNumber}' amount {voucher.invoice.invoiceAmount} differs from its distributions {distributed}.");
            }
            int number;
            lock (data)
            {
                data.invoiceBatches = data.invoiceBatches ?? new List<GO_InvoiceBatch>();
                data.invoiceBatches.Add(batch);
                number = data.invoiceBatches.Count;
                File.WriteAllText(DataFilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            return Task.FromResult(new GO_InvoiceBatchResult { batchNumber = number, companyCode = batch.companyCode, numberOfInvoices = batch.vouchers?.Length ?? 0 });
        }
    }
}
