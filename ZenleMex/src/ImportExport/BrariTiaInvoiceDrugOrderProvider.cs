/*
 * Reads the page and number of each drug on an invoice from an ODBC data source, keyed by NDC and
 * RX number. PreloadDrugOrder can load every invoice into memory with one query;
 * GetInvoiceDrugOrder answers from that cache and queries a single invoice when the cache lacks it
 * or was never loaded. One connection is opened on first need and kept across calls; any failure
 * closes and drops it so the next call reconnects, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;

namespace ZenleMex.ImportExport
{
    class BrariTiaInvoiceDrugOrderProvider : IDisposable
    {
        const string dsnName = "MySQL Invoice Order";
        OdbcConnection _connection;
        /// <summary>
        /// Set only when PreloadDrugOrder finishes; null sends every lookup to the database.
        /// </summary>
        Dictionary<int, Dictionary<string, DrugOrder>> _invoiceOrders;

        /// <summary>
        /// Gets total time spend to search drug order.
        /// </summary>
        public Stopwatch StopWatch { get; private set; }

        public BrariTiaInvoiceDrugOrderProvider()
        {
            StopWatch = new Stopwatch();
        }

        /// <summary>
        /// Gets a page and number drugs order in laker invoice..
        /// </summary>
        public InvoiceDrugOrder GetInvoiceDrugOrder(int invoice)
        {
            try
            {
                Dictionary<string, DrugOrder> cachedOrder = null;
                // Cache hits return without touching the stopwatch or connection; an invoice
                // absent from a loaded cache falls through to a query rather than counting as
                // empty.
                if (_invoiceOrders?.TryGetValue(invoice, out cachedOrder) ?? false)
                    return new InvoiceDrugOrder(invoice, cachedOrder);

                // Start resumes rather than resets, so the elapsed time adds up across calls.
                StopWatch.Start();
                EnsureConnected();
                var result = new InvoiceDrugOrder(invoice);
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = "select ndc, rx_number, page, drug_number from order_listing where laker_invoice = ? order by page, drug_number";
                    command.CommandType = CommandType.Text;

                    // ODBC binds ? markers by position, so the parameter name plays no part in
                    // binding.
                    command.Parameters.Add("@id", OdbcType.BigInt).Value = invoice;
                    using (var rd = command.ExecuteReader())
                        while (rd.Read())
                        {
                            // Rows come sorted by page and drug number, so a repeated NDC and RX
                            // pair keeps its last row; page and drug_number must fit in a byte.
                            var key = DrugOrder.BuildKey(rd.GetString(0), rd.GetString(1));
                            var order = new DrugOrder
                            {
                                Page = rd.GetByte(2),
                                Number = rd.GetByte(3)
                            };
                            result.DrugOrder[key] = order;
                        }
                }
                StopWatch.Stop();
                return result;
            }
            catch (Exception)
            {
                // Stopping keeps the timer from running after a failed query; the connection is
                // dropped so the next call starts fresh, and the exception goes on to
                // GetDrugOrder's handler.
                StopWatch.Stop();
                CloseConnection();
                throw;
            }
        }

        public void Dispose()
        {
            CloseConnection();
        }

        private void EnsureConnected()
        {
            if (_connection == null)
            {
                // The field is set only after Open succeeds, so a failed open leaves _connection
                // null.
                var connection = new OdbcConnection($"DSN={dsnName}");
                connection.Open();
                _connection = connection;
            }
        }

        private void CloseConnection()
        {
            if (_connection != null)
            {
                // Only an open connection is closed; clearing the field lets EnsureConnected
                // reconnect.
                if (_connection.State == ConnectionState.Open)
                    _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// Builds the whole cache with one query sorted by invoice, so rows of one invoice arrive
        /// together; the cache is published only after every row is read, and a failure leaves any
        /// earlier cache in place.
        /// </summary>
        internal void PreloadDrugOrder()
        {
            try
            {
                EnsureConnected();
                var invoiceOrders = new Dictionary<int, Dictionary<string, DrugOrder>>();
                int? prevInvoice = null;
                Dictionary<string, DrugOrder> prevOrders = null;
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = "select laker_invoice, ndc, rx_number, page, drug_number from order_listing order by laker_invoice, page, drug_number";
                    command.CommandType = CommandType.Text;

                    using (var rd = command.ExecuteReader())
                        while (rd.Read())
                        {
                            var inv = rd.GetInt32(0);
                            var key = DrugOrder.BuildKey(rd.GetString(1), rd.GetString(2));
                            var order = new DrugOrder
                            {
                                Page = rd.GetByte(3),
                                Number = rd.GetByte(4)
                            };
                            // The target dictionary changes only when the invoice does, e.g. rows
                            // for invoices 5, 5, 7 do two lookups: at the first 5 and at 7.
                            if (prevInvoice != inv)
                            {
                                // An invoice seen again after another one merges into its existing
                                // dictionary instead of replacing it.
                                if (!invoiceOrders.TryGetValue(inv, out prevOrders))
                                    invoiceOrders[inv] = prevOrders = new Dictionary<string, DrugOrder>(2);
                                prevInvoice = inv;
                            }
                            prevOrders[key] = order;
                        }
                }
                _invoiceOrders = invoiceOrders;
            }
            catch(Exception)
            {
                CloseConnection();
                throw;
            }
        }

        /// <summary>
        /// GetDrugOrder compares Invoice with the next row's invoice to decide whether to fetch
        /// again.
        /// </summary>
        public class InvoiceDrugOrder
        {
            public int Invoice { get; private set; }
            public Dictionary<string, DrugOrder> DrugOrder { get; private set; }

            public InvoiceDrugOrder(int invoice)
                : this(invoice, new Dictionary<string, DrugOrder>(2))
            {
            }

            public InvoiceDrugOrder(int invoice, Dictionary<string, DrugOrder> order)
            {
                Invoice = invoice;
                DrugOrder = order;
            }
        }

        /// <summary>
        /// Being a value type lets GetDrugOrder return it as a nullable.
        /// </summary>
        public struct DrugOrder
        {
            public byte Page;
            public byte Number;

            public static string BuildKey(string ndc, string rxNumber)
            {
                // Loading and lookup both build keys here, so the same NDC and RX text always map
                // to one entry.
                return ndc + ":" + rxNumber;
            }
        }
    }
}
