/*
 * Takes QuickBooks catalog, purchase-order, estimate and export requests from callers, queues
 * them, and runs them one batch at a time on a single background loop; it also writes a byte array
 * to a file. Each Do... method adds a queue item under a lock on the shared list and signals an
 * event that wakes the loop. The loop takes the head item, runs it through a lazily created
 * connector proxy, then removes up to 20 more items for the same company file and runs them on
 * that same proxy. Every request ends in a result sent through AsyncServiceClient. If a request
 * fails while its company file was not opened, the shared per-batch context makes the rest of the
 * batch skip the connector: those items are either requeued or reported as errors.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalroRio.Models
{
    /// <summary>
    /// The pending list is the only state shared between caller threads and the loop, and every
    /// read or write of it locks on the list itself. Callers never see processing results directly;
    /// they arrive later through the service client.
    /// </summary>
    public class ClientCallback : ICallbackContract
    {
        /// <summary>
        /// Holds the background loop started in the constructor. The loop catches every exception
        /// inside its while (true), so the task does not finish on its own.
        /// </summary>
        private readonly Task quickBooksProcessingLoopTask;
        /// <summary>
        /// Auto-reset, so each Set releases one wait and the event then clears itself. It only
        /// shortens the loop's 10-second idle wait; the list, not the event, decides whether there
        /// is work.
        /// </summary>
        private readonly AutoResetEvent quickBooksItemsQueueEvent;
        /// <summary>
        /// A List rather than a Queue because duplicates are removed from the middle and items for
        /// one file are taken out of order. Index 0 is the next item to run; new and requeued items
        /// go to the end.
        /// </summary>
        private readonly List<QuickBooksQueueItem> quickBooksItemsQueue;

        /// <summary>
        /// The list and event are assigned before Task.Run on purpose, because the loop reads both
        /// as soon as it starts.
        /// </summary>
        public ClientCallback()
        {
            quickBooksItemsQueue = new List<QuickBooksQueueItem>();
            quickBooksItemsQueueEvent = new AutoResetEvent(false);
            quickBooksProcessingLoopTask = Task.Run(QuickBooksImportExportProcessingLoop);
        }

        /// <summary>
        /// Writes only when the data is non-empty and the target folder already exists; it never
        /// creates folders. Every failure is logged and swallowed, so callers get no exception and
        /// no return value.
        /// </summary>
        public void SaveFile(byte[] file, string path)
        {
            Logger.Info($"Starting to save file {path}.");
            if (file == null || file.Length == 0 || string.IsNullOrWhiteSpace(path))
            {
                Logger.Info($"File {path} is empty.");
                return;
            }

            // A bare file name has no folder part. For example "report.pdf" gives an empty folder,
            // so the check below returns without writing.
            var folder = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(folder))
            {
                Logger.Info($"Directory to save file is empty.");
                return;
            }

            if (!Directory.Exists(folder))
            {
                Logger.Info($"Directory to save file does not exist.");
                return;
            }

            // Write errors such as denied access or a locked file are logged with the formatted
            // message instead of being thrown.
            try
            {
                File.WriteAllBytes(path, file);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, string.Format(SyncText.AccessToFileDeniedFormat, path, ex.Message));
            }
        }

        /// <summary>
        /// The four Do... methods share one pattern: reject null, add the item under the lock, then
        /// signal the loop. The caller returns at once and the result is sent later by the loop.
        /// </summary>
        public void DoQuickBooksCatalogImport(QBCatalogImportRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            lock (quickBooksItemsQueue)
            {
                // One queue item carries exactly one request. Its FileName groups it with other
                // requests for the same company file.
                AddOrUpdateIfDuplicate(new QuickBooksQueueItem(request.FileName)
                {
                    CatalogImportRequest = request,
                });
            }
            // The signal comes after the lock is released, so the woken loop does not block on the
            // list.
            quickBooksItemsQueueEvent.Set();
        }

        /// <summary>
        /// Same pattern as the catalog import. Duplicates are matched on form id and task id.
        /// </summary>
        public void DoQuickBooksPOImport(QBPOImportRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            lock (quickBooksItemsQueue)
            {
                AddOrUpdateIfDuplicate(new QuickBooksQueueItem(request.FileName)
                {
                    POImportRequest = request,
                });
            }
            quickBooksItemsQueueEvent.Set();
        }

        /// <summary>
        /// Same pattern as the catalog import. Duplicates are matched on form id and task id.
        /// </summary>
        public void DoQuickBooksEstimateImport(QBEstimateImportRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            lock (quickBooksItemsQueue)
            {
                AddOrUpdateIfDuplicate(new QuickBooksQueueItem(request.FileName)
                {
                    EstimateImportRequest = request,
                });
            }
            quickBooksItemsQueueEvent.Set();
        }

        /// <summary>
        /// Same pattern. Export duplicates also require the same export type, and requests with
        /// task id 0 are never deduplicated.
        /// </summary>
        public void DoQuickBooksExport(QBExportRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            lock (quickBooksItemsQueue)
            {
                AddOrUpdateIfDuplicate(new QuickBooksQueueItem(request.FileName)
                {
                    ExportRequest = request,
                });
            }
            quickBooksItemsQueueEvent.Set();
        }

        /// <summary>
        /// The caller must already hold the lock on the list. Earlier queued items with the same
        /// file name and the same key fields are removed, then the new item is appended at the end,
        /// so a replaced request loses its place in line. Example: queue [A(file "X", catalog 5,
        /// type T), B]; a new catalog request for "x", id 5, type T removes A and leaves [B, new].
        /// Items with a null or empty file name skip deduplication and are only appended.
        /// </summary>
        private void AddOrUpdateIfDuplicate(QuickBooksQueueItem queueItem)
        {
            if (!string.IsNullOrEmpty(queueItem.FileName))
            {
                // Replacing duplicate 'QBCatalogImportRequest'.
                if (queueItem.CatalogImportRequest is QBCatalogImportRequest request)
                {
                    // File names are compared ignoring case. CatalogId is nullable, and in C# two
                    // null ids compare equal, so two requests that both lack an id count as
                    // duplicates.
                    int removedCount = quickBooksItemsQueue.RemoveAll(m =>
                        m.CatalogImportRequest != null &&
                        string.Equals(m.FileName, queueItem.FileName, StringComparison.OrdinalIgnoreCase) &&
                        m.CatalogImportRequest.CatalogId == request.CatalogId &&
                        m.CatalogImportRequest.CatalogType == request.CatalogType);
                    if (removedCount > 0)
                        Logger.Info($"QuickBooks duplicate request replaced for catalog {request.CatalogId.GetValueOrDefault()} of type {request.CatalogType}");
                }

                // Replacing duplicate 'QBPOImportRequest'.
                if (queueItem.POImportRequest is QBPOImportRequest poRequest)
                {
                    // A purchase-order duplicate needs the same file, form id and task id as the
                    // new request.
                    int removedCount = quickBooksItemsQueue.RemoveAll(m =>
                        m.POImportRequest != null &&
                        string.Equals(m.FileName, queueItem.FileName, StringComparison.OrdinalIgnoreCase) &&
                        m.POImportRequest.FormId == poRequest.FormId &&
                        m.POImportRequest.TaskId == poRequest.TaskId);
                    if (removedCount > 0)
                        Logger.Info($"QuickBooks duplicate request replaced for PO import for form {poRequest.FormId}, task #{poRequest.TaskId}");
                }

                // Replacing duplicate 'QBEstimateImportRequest'.
                if (queueItem.EstimateImportRequest is QBEstimateImportRequest estimateRequest)
                {
                    // An estimate duplicate uses the same key as a purchase-order duplicate, but
                    // is checked only against other estimate items.
                    int removedCount = quickBooksItemsQueue.RemoveAll(m =>
                        m.EstimateImportRequest != null &&
                        string.Equals(m.FileName, queueItem.FileName, StringComparison.OrdinalIgnoreCase) &&
                        m.EstimateImportRequest.FormId == estimateRequest.FormId &&
                        m.EstimateImportRequest.TaskId == estimateRequest.TaskId);
                    if (removedCount > 0)
                        Logger.Info($"QuickBooks duplicate request replaced for Estimate import for form {estimateRequest.FormId}, task #{estimateRequest.TaskId}");
                }

                // Replacing duplicate 'QBExportRequest'.
                if (queueItem.ExportRequest is QBExportRequest exportRequest)
                {
                    // A task id of 0 turns off deduplication for exports, so every such request is
                    // queued and run.
                    if (exportRequest.TaskId != 0)
                    {
                        int removedCount = quickBooksItemsQueue.RemoveAll(m =>
                            m.ExportRequest != null &&
                            string.Equals(m.FileName, queueItem.FileName, StringComparison.OrdinalIgnoreCase) &&
                            m.ExportRequest.FormId == exportRequest.FormId &&
                            m.ExportRequest.TaskId == exportRequest.TaskId &&
                            m.ExportRequest.ExportType == exportRequest.ExportType);
                        if (removedCount > 0)
                            Logger.Info($"QuickBooks duplicate request replaced for {exportRequest.ExportType} export for form {exportRequest.FormId}, task #{exportRequest.TaskId}");
                    }
                }
            }

            // Reached on every path, so the new item is always queued even when nothing was
            // removed.
            quickBooksItemsQueue.Add(queueItem);
        }

        /// <summary>
        /// Runs without end. Each pass takes one item or waits. A pass that finds work opens one
        /// connector proxy, shares it across a batch of up to 21 requests for one file, and
        /// disposes it at the end.
        /// </summary>
        private async Task QuickBooksImportExportProcessingLoop()
        {
            while (true)
            {
                try
                {
                    var queuedItem = GetTopRequestItem();
                    if (queuedItem == null)
                    {
                        // Waits for a signal or 10 seconds, whichever comes first, then checks the
                        // list again. The timeout also catches requeued items, because requeuing
                        // does not signal.
                        quickBooksItemsQueueEvent.WaitOne(10000);
                        continue;
                    }

                    // A fresh context for each batch, so the proxy and the skip state never carry
                    // over to the next batch.
                    var context = new QuickBookProcessingContext();
                    QuickBooksQueueItem[] queueItems = null;
                    int startedCount = 0;
                    try
                    {
                        // The head item runs first and is what creates the proxy. If proxy
                        // creation fails, the error becomes a result, Proxy stays null, and no
                        // batch is formed.
                        await ProcessQuickBooksQueueItemAsync(context, queuedItem);
                        if (context.Proxy != null && !string.IsNullOrEmpty(queuedItem.FileName))
                        {
                            // This match is ordinal and case-sensitive, unlike the
                            // case-insensitive match used for deduplication. The items are removed
                            // from the list now, so a crash further down must requeue them.
                            queueItems = GetRequestItemsToTheFile(queuedItem.FileName, maxCount: 20);
                            foreach (var request in queueItems)
                            {
                                // Counted before the item is handled, so the catch below requeues
                                // only items that were never touched. Example: 5 items with an
                                // exception on the third gives startedCount 3, and Skip(3)
                                // requeues items 4 and 5.
                                startedCount++;
                                // Set by the first request in this batch that failed while its
                                // company file was not opened. Later items are then not sent to
                                // the connector.
                                if (context.SkipAllItemsForCompany)
                                {
                                    request.FailAttemptsCount += 1;
                                    // With MaxFailAttemptsBeforeError at 3, a skipped item is
                                    // requeued on its first and second skip and reported as an
                                    // error on its third. An access-denied or access-revoked
                                    // failure reports the error at once.
                                    if (context.NoAccess || request.FailAttemptsCount >= ClientCallback.MaxFailAttemptsBeforeError)
                                    {
                                        await SendQuickBooksErrorAsResultAsync(request, context.ErrorCode, context.ErrorMessage);
                                    }
                                    else
                                    {
                                        // The same object goes back to the end of the list, so its
                                        // FailAttemptsCount survives until its next batch.
                                        RequeueItem(request);
                                    }
                                }
                                else
                                {
                                    // Reuses the batch's proxy. This item's own failure can switch
                                    // on skipping for the items after it.
                                    await ProcessQuickBooksQueueItemAsync(context, request);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Handles failures that escape the per-request handlers, for example a
                        // failure while sending a result. The item in progress is not requeued,
                        // but the items not yet started are.
                        Logger.Error(ex);
                        if (queueItems != null)
                        {
                            foreach (var remaining in queueItems.Skip(startedCount))
                                RequeueItem(remaining);
                        }
                    }
                    finally
                    {
                        // Disposed on every path, including failures, so each batch opens its own
                        // connector proxy.
                        context.Proxy?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Last-chance handler that keeps the loop alive, for example when logging
                    // inside the inner catch throws.
                    Logger.Error(ex, "QuickBooks task queue processing error:");
                }
            }
        }

        /// <summary>
        /// Appends under the lock without signalling, because only the loop itself calls this and
        /// it checks the list again on its next pass.
        /// </summary>
        private void RequeueItem(QuickBooksQueueItem queueItem)
        {
            lock (quickBooksItemsQueue)
            {
                quickBooksItemsQueue.Add(queueItem);
            }
        }

        /// <summary>
        /// Reports a skipped item without contacting the connector. Each non-null request on the
        /// item gets a result carrying the batch's recorded error code and message.
        /// </summary>
        private async Task SendQuickBooksErrorAsResultAsync(QuickBooksQueueItem queuedItem, QBProcessorError? errorCode, string errorMessage)
        {
            if (queuedItem.CatalogImportRequest != null)
                await SendQuickBooksErrorAsResultAsync(queuedItem.CatalogImportRequest, errorCode, errorMessage);
            if (queuedItem.POImportRequest != null)
                await SendQuickBooksErrorAsResultAsync(queuedItem.POImportRequest, errorCode, errorMessage);
            if (queuedItem.EstimateImportRequest != null)
                await SendQuickBooksErrorAsResultAsync(queuedItem.EstimateImportRequest, errorCode, errorMessage);
            if (queuedItem.ExportRequest != null)
                await SendQuickBooksErrorAsResultAsync(queuedItem.ExportRequest, errorCode, errorMessage);
        }

        /// <summary>
        /// Sends a catalog result that has only the request and the error filled in, with no data
        /// and CompanyFileOpened left at its default.
        /// </summary>
        private async Task SendQuickBooksErrorAsResultAsync(QBCatalogImportRequest request, QBProcessorError? errorCode, string errorMessage)
        {
            var result = new QBCatalogImportResult()
            {
                Request = request,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
            };
            await AsyncServiceClient.QuickBooksCatalogImportResultAsync(result);
        }

        /// <summary>
        /// Sends a purchase-order result with only the request and the error set.
        /// </summary>
        private async Task SendQuickBooksErrorAsResultAsync(QBPOImportRequest request, QBProcessorError? errorCode, string errorMessage)
        {
            var result = new QBPOImportResult()
            {
                Request = request,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
            };
            await AsyncServiceClient.QuickBooksPOImportResultAsync(result);
        }

        /// <summary>
        /// Sends an estimate result with only the request and the error set.
        /// </summary>
        private async Task SendQuickBooksErrorAsResultAsync(QBEstimateImportRequest request, QBProcessorError? errorCode, string errorMessage)
        {
            var result = new QBEstimateImportResult()
            {
                Request = request,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
            };
            await AsyncServiceClient.QuickBooksEstimateImportResultAsync(result);
        }

        /// <summary>
        /// Sends an export result with only the request and the error set.
        /// </summary>
        private async Task SendQuickBooksErrorAsResultAsync(QBExportRequest request, QBProcessorError? errorCode, string errorMessage)
        {
            var result = new QBExportResult()
            {
                Request = request,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
            };
            await AsyncServiceClient.QuickBooksExportResultAsync(result);
        }

        /// <summary>
        /// Items built by the Do... methods hold one request each, so one branch runs. All four are
        /// checked in a fixed order.
        /// </summary>
        private async Task ProcessQuickBooksQueueItemAsync(QuickBookProcessingContext context, QuickBooksQueueItem queuedItem)
        {
            if (queuedItem.CatalogImportRequest != null)
                await ProcessQuickBookCatalogImportRequestAsync(context, queuedItem.CatalogImportRequest);
            if (queuedItem.POImportRequest != null)
                await ProcessQuickBookPOImportRequestAsync(context, queuedItem.POImportRequest);
            if (queuedItem.EstimateImportRequest != null)
                await ProcessQuickBookEstimateImportRequestAsync(context, queuedItem.EstimateImportRequest);
            if (queuedItem.ExportRequest != null)
                await ProcessQuickBookExportRequestAsync(context, queuedItem.ExportRequest);
        }

        /// <summary>
        /// Every exception is turned into an error code on the result, and the result is always
        /// reported to the context and then sent. The context must see it first, so a failure here
        /// can stop the rest of the batch.
        /// </summary>
        private async Task ProcessQuickBookCatalogImportRequestAsync(QuickBookProcessingContext context, QBCatalogImportRequest request)
        {
            var result = new QBCatalogImportResult()
            {
                Request = request ?? throw new ArgumentNullException(nameof(request)),
            };
            try
            {
                // Created only by the first request in a batch and reused by later ones. It waits
                // up to 15 minutes for a free connector and requests the x86 platform.
                context.Proxy = context.Proxy ?? Connector.Client.ConnectorFactory.CreateProxy<Connector.Interfaces.IQBProviderAsync>(Connector.Client.PlatformBitness.x86, WaitForFreeQBConnectorTime);

                // Each connector call gets its own 15-minute cancellation deadline, on top of the
                // wait for the proxy.
                var cts = new CancellationTokenSource(QBOperationTimeout);
                var catalogResult = await context.Proxy.Connector.LoadCatalogAsync(request.CatalogType, request.CompanyName, request.FileName, cts.Token);
                result.ErrorCode = catalogResult.Error;
                result.ErrorMessage = catalogResult.ErrorMessage;
                result.CompanyFileOpened = catalogResult.CompanyFileOpened;
                // Data is copied only on success, so an error result never carries a partial
                // table.
                if (result.ErrorCode == null)
                {
                    result.Data = catalogResult.Data?.ToDataTable();
                }
            }
            catch (Connector.ConnectorException ex) when (ex.Code == Connector.ConnectorExceptionCode.ConnectorProcessIsBusy)
            {
                // A busy connector gets its own error code so the receiver can tell it apart from
                // a general failure.
                result.ErrorCode = QBProcessorError.ConnectorProcessIsBusy;
                result.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                // Everything else becomes a general error, including a timeout. Unlike the other
                // handlers, this one takes no screenshots.
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
            }

            // Skipping is driven by ErrorCode and CompanyFileOpened, so an error after the file
            // was opened does not stop the batch.
            context.ProcessResultErrorCode(result.ErrorCode, result.ErrorMessage, result.CompanyFileOpened);
            await AsyncServiceClient.QuickBooksCatalogImportResultAsync(result);
        }

        /// <summary>
        /// Has the same shape as the catalog import but adds screen captures. The purchase-order
        /// data is copied only when there is no error.
        /// </summary>
        private async Task ProcessQuickBookPOImportRequestAsync(QuickBookProcessingContext context, QBPOImportRequest request)
        {
            var result = new QBPOImportResult()
            {
                Request = request ?? throw new ArgumentNullException(nameof(request)),
            };
            try
            {
                context.Proxy = context.Proxy ?? Connector.Client.ConnectorFactory.CreateProxy<Connector.Interfaces.IQBProviderAsync>(Connector.Client.PlatformBitness.x86, WaitForFreeQBConnectorTime);

                var cts = new CancellationTokenSource(QBOperationTimeout);
                var purchaseOrderResult = await context.Proxy.Connector.ImportPurchaseOrderAsync(request.PONumber, request.FileName, cts.Token);
                result.ErrorCode = purchaseOrderResult.Error;
                result.ErrorMessage = purchaseOrderResult.ErrorMessage;
                // Screenshots from the connector are kept even on error, and a timeout adds more
                // below.
                result.CapturedScreenFiles = purchaseOrderResult.CapturedScreenFiles;
                result.CompanyFileOpened = purchaseOrderResult.CompanyFileOpened;
                if (result.ErrorCode == null)
                {
                    result.PurchaseOrderNotFound = purchaseOrderResult.PurchaseOrderNotFound;
                    result.PurchaseOrder = purchaseOrderResult.PurchaseOrder;
                }
            }
            catch (Connector.ConnectorException ex) when (ex.Code == Connector.ConnectorExceptionCode.ConnectorProcessIsBusy)
            {
                result.ErrorCode = QBProcessorError.ConnectorProcessIsBusy;
                result.ErrorMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
                // A timeout adds screenshots of QuickBooks processes in this session and of this
                // process to any files already returned.
                result.CapturedScreenFiles = CaptureQBScreen(result.CapturedScreenFiles);
            }
            catch (Exception ex)
            {
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
            }

            context.ProcessResultErrorCode(result.ErrorCode, result.ErrorMessage, result.CompanyFileOpened);
            await AsyncServiceClient.QuickBooksPOImportResultAsync(result);
        }

        /// <summary>
        /// Has the same shape as the purchase-order import, keyed by customer id and transaction
        /// date.
        /// </summary>
        private async Task ProcessQuickBookEstimateImportRequestAsync(QuickBookProcessingContext context, QBEstimateImportRequest request)
        {
            var result = new QBEstimateImportResult()
            {
                Request = request ?? throw new ArgumentNullException(nameof(request)),
            };
            try
            {
                context.Proxy = context.Proxy ?? Connector.Client.ConnectorFactory.CreateProxy<Connector.Interfaces.IQBProviderAsync>(Connector.Client.PlatformBitness.x86, WaitForFreeQBConnectorTime);

                var cts = new CancellationTokenSource(QBOperationTimeout);
                var estimateResult = await context.Proxy.Connector.ImportEstimateAsync(request.CustomerId, request.TxnDate, request.FileName, cts.Token);
                result.ErrorCode = estimateResult.Error;
                result.ErrorMessage = estimateResult.ErrorMessage;
                result.CapturedScreenFiles = estimateResult.CapturedScreenFiles;
                result.CompanyFileOpened = estimateResult.CompanyFileOpened;
                if (result.ErrorCode == null)
                {
                    result.EstimateNotFound = estimateResult.EstimateNotFound;
                    result.Estimates = estimateResult.Estimates;
                }
            }
            catch (Connector.ConnectorException ex) when (ex.Code == Connector.ConnectorExceptionCode.ConnectorProcessIsBusy)
            {
                result.ErrorCode = QBProcessorError.ConnectorProcessIsBusy;
                result.ErrorMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
                result.CapturedScreenFiles = CaptureQBScreen(result.CapturedScreenFiles);
            }
            catch (Exception ex)
            {
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
            }

            context.ProcessResultErrorCode(result.ErrorCode, result.ErrorMessage, result.CompanyFileOpened);
            await AsyncServiceClient.QuickBooksEstimateImportResultAsync(result);
        }

        /// <summary>
        /// One export request runs one connector operation chosen by ExportType, sometimes after a
        /// validation or duplicate check. A break inside a check's if block leaves the whole
        /// switch, so the result keeps the check's outcome and the add never runs.
        /// </summary>
        private async Task ProcessQuickBookExportRequestAsync(QuickBookProcessingContext context, QBExportRequest request)
        {
            var result = new QBExportResult()
            {
                Request = request ?? throw new ArgumentNullException(nameof(request)),
            };
            try
            {
                context.Proxy = context.Proxy ?? Connector.Client.ConnectorFactory.CreateProxy<Connector.Interfaces.IQBProviderAsync>(Connector.Client.PlatformBitness.x86, WaitForFreeQBConnectorTime);

                var cts = new CancellationTokenSource(QBOperationTimeout);

                // Any failure in a case, including an unknown type, lands in the catches below,
                // and a result is still sent.
                switch (request.ExportType)
                {
                    case QBExportType.AddVendorCredit:

                        if (request.IsCheckDuplicate)
                        {
                            var checkResult = await context.Proxy.Connector.CheckVendorCreditDuplicateExistsAsync(request.Bill, request.CheckDuplicateSinceModifiedDate, request.FileName, cts.Token);
                            // Returns false on a connector error or when a duplicate is found.
                            // Either way the vendor credit is not added.
                            if (!FillDuplicateResult(result, checkResult))
                            {
                                break;
                            }
                        }
                        {
                            var addResult = await context.Proxy.Connector.AddVendorCreditAsync(request.Bill, request.FileName, cts.Token);
                            FillBillResult(result, addResult);
                        }
                        break;

                    case QBExportType.CheckVendorCreditDuplicate:

                        // The check-only cases pass null in place of the request's
                        // CheckDuplicateSinceModifiedDate.
                        var checkDuplicateResult = await context.Proxy.Connector.CheckVendorCreditDuplicateExistsAsync(request.Bill, null, request.FileName, cts.Token);
                        FillDuplicateResult(result, checkDuplicateResult);
                        break;

                    // Up to three steps in order: 2-way-match validation if requested, a duplicate
                    // check if requested, then the add. Each step can stop the ones after it.
                    case QBExportType.AddBill:

                        if (request.IsBillValidate)
                        {
                            var validateResult = await context.Proxy.Connector.ValidateBill2WayMatchingAsync(request.Bill, request.FileName, request.ValidateBillOptions, cts.Token);
                            // A validation message stops the add, but it does not set ErrorCode,
                            // so it never makes the batch skip later items.
                            if (!FillValidateResult(result, validateResult))
                            {
                                break;
                            }
                        }
                        if (request.IsCheckDuplicate)
                        {
                            var checkResult = await context.Proxy.Connector.CheckBillDuplicateExistsAsync(request.Bill, request.CheckDuplicateSinceModifiedDate, request.FileName, cts.Token);
                            if (!FillDuplicateResult(result, checkResult))
                            {
                                break;
                            }
                        }
                        {
                            var addResult = await context.Proxy.Connector.AddBillAsync(request.Bill, request.FileName, cts.Token);
                            FillBillResult(result, addResult);
                        }
                        break;

                    case QBExportType.CheckBillDuplicate:

                        var checkDuplicateBillResult = await context.Proxy.Connector.CheckBillDuplicateExistsAsync(request.Bill, null, request.FileName, cts.Token);
                        FillDuplicateResult(result, checkDuplicateBillResult);
                        break;

                    case QBExportType.AddCreditMemo:

                        if (request.IsCheckDuplicate)
                        {
                            var checkResult = await context.Proxy.Connector.CheckCreditMemoDuplicateExistsAsync(request.Invoice, request.CheckDuplicateSinceModifiedDate, request.FileName, cts.Token);
                            if (!FillDuplicateResult(result, checkResult))
                            {
                                break;
                            }
                        }
                        {
                            var addResult = await context.Proxy.Connector.AddCreditMemoAsync(request.Invoice, request.FileName, cts.Token);
                            FillInvoiceResult(result, addResult);
                        }
                        break;

                    case QBExportType.CheckCreditMemoDuplicate:

                        var checkDuplicateCMResult = await context.Proxy.Connector.CheckCreditMemoDuplicateExistsAsync(request.Invoice, null, request.FileName, cts.Token);
                        FillDuplicateResult(result, checkDuplicateCMResult);
                        break;

                    case QBExportType.AddInvoice:

                        if (request.IsCheckDuplicate)
                        {
                            var checkResult = await context.Proxy.Connector.CheckInvoiceDuplicateExistsAsync(request.Invoice, request.CheckDuplicateSinceModifiedDate, request.FileName, cts.Token);
                            if (!FillDuplicateResult(result, checkResult))
                            {
                                break;
                            }
                        }
                        {
                            var addResult = await context.Proxy.Connector.AddInvoiceAsync(request.Invoice, request.FileName, cts.Token);
                            FillInvoiceResult(result, addResult);
                        }
                        break;

                    case QBExportType.CheckInvoiceDuplicate:

                        var checkDuplicateInvoiceResult = await context.Proxy.Connector.CheckInvoiceDuplicateExistsAsync(request.Invoice, null, request.FileName, cts.Token);
                        FillDuplicateResult(result, checkDuplicateInvoiceResult);
                        break;

                    case QBExportType.AddPurchaseOrder:

                        var purchaseOrderResult = await context.Proxy.Connector.AddPurchaseOrderAsync(request.PurchaseOrder, request.FileName, cts.Token);
                        FillPurchaseOrderResult(result, purchaseOrderResult);
                        break;

                    case QBExportType.CheckBillPaidStatus:

                        // Each task gets a new GUID as its request id, so the statuses the
                        // connector returns can be matched back to their tasks in
                        // FillPaidStatusResult.
                        var paidStatusTasks = new Dictionary<string, QBBillPaidStatusTask>();
                        var paidStatusRequests = new List<QBBillPaidStatusRequest>();
                        foreach (var paidStatusTask in request.BillPaidStatusTasks)
                        {
                            var statusRequest = new QBBillPaidStatusRequest()
                            {
                                RequestId = Guid.NewGuid().ToString(),
                                Bill = paidStatusTask.Bill,
                            };
                            paidStatusTasks[statusRequest.RequestId] = paidStatusTask;  // Add task to map.
                            paidStatusRequests.Add(statusRequest);
                        }

                        // All bills are sent in one connector call, with one result for the whole
                        // set.
                        var paidResult = await context.Proxy.Connector.CheckBillPaidStatusAsync(paidStatusRequests.ToArray(), request.FileName, cts.Token);
                        FillPaidStatusResult(result, paidStatusTasks, paidResult);
                        break;

                    // Unlike the other add cases, timesheets are always checked first. If an
                    // existing entry is found or the check errors, nothing is added.
                    case QBExportType.AddTimesheet:

                        {
                            var checkResult = await context.Proxy.Connector.CheckTimesheetExistsAsync(request.Timesheets, request.FileName, cts.Token);
                            if (!FillDuplicateResult(result, checkResult))
                            {
                                break;
                            }
                        }
                        {
                            var addResult = await context.Proxy.Connector.AddTimesheetsAsync(request.Timesheets, request.FileName, cts.Token);
                            FillTimesheetResult(result, addResult);
                        }
                        break;

                    case QBExportType.AddSalesOrder:

                        var addSalesOrderResult = await context.Proxy.Connector.AddSalesOrderAsync(request.SalesOrder, request.FileName, cts.Token);
                        FillSalesOrderResult(result, addSalesOrderResult);
                        break;

                    case QBExportType.AddEstimate:

                        var addEstimateResult = await context.Proxy.Connector.AddEstimateAsync(request.Estimate, request.FileName, cts.Token);
                        FillEstimateResult(result, addEstimateResult);
                        break;

                    case QBExportType.ModifyEstimate:

                        var modifyEstimateResult = await context.Proxy.Connector.ModifyEstimateAsync(request.EstimateMod, request.FileName, cts.Token);
                        FillEstimateModResult(result, modifyEstimateResult);
                        break;

                    case QBExportType.ModifySalesOrder:

                        var modifySalesOrderResult = await context.Proxy.Connector.ModifySalesOrderAsync(request.SalesOrderMod, request.FileName, cts.Token);
                        FillSalesOrderModResult(result, modifySalesOrderResult);
                        break;

                    case QBExportType.ModifyPurchaseOrder:

                        var modifyPurchaseOrderResult = await context.Proxy.Connector.ModifyPurchaseOrderAsync(request.PurchaseOrderMod, request.FileName, cts.Token);
                        FillPurchaseOrderModResult(result, modifyPurchaseOrderResult);
                        break;

                    default:
                        // The message becomes ErrorMessage through the general catch, with
                        // QBGeneralError as the code.
                        throw new Exception($"invalid export type {request.ExportType}");
                }
            }
            catch (Connector.ConnectorException ex) when (ex.Code == Connector.ConnectorExceptionCode.ConnectorProcessIsBusy)
            {
                result.ErrorCode = QBProcessorError.ConnectorProcessIsBusy;
                result.ErrorMessage = ex.Message;
            }
            catch (OperationCanceledException ex)
            {
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
                result.CapturedScreenFiles = CaptureQBScreen(result.CapturedScreenFiles);
            }
            catch (Exception ex)
            {
                result.ErrorCode = QBProcessorError.QBGeneralError;
                result.ErrorMessage = ex.Message;
            }

            // Runs after the switch on every path, so the batch sees each export outcome before
            // the result goes out.
            context.ProcessResultErrorCode(result.ErrorCode, result.ErrorMessage, result.CompanyFileOpened);
            await AsyncServiceClient.QuickBooksExportResultAsync(result);
        }

        /// <summary>
        /// Removes and returns the oldest item, or null when the list is empty. Because it is taken
        /// off the list, the item must be requeued if it is to run again.
        /// </summary>
        private QuickBooksQueueItem GetTopRequestItem()
        {
            lock (quickBooksItemsQueue)
            {
                if (quickBooksItemsQueue.Count > 0)
                {
                    var item = quickBooksItemsQueue[0];
                    // The queue item class does not override Equals, so Remove matches by
                    // reference and takes out exactly this object.
                    quickBooksItemsQueue.Remove(item);
                    return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Removes and returns up to maxCount items whose file name is non-empty and exactly equal
        /// to fileName, in list order. Example: with 25 matches and maxCount 20, the first 20 are
        /// returned and the last 5 stay queued.
        /// </summary>
        private QuickBooksQueueItem[] GetRequestItemsToTheFile(string fileName, int maxCount)
        {
            var result = new List<QuickBooksQueueItem>();
            lock (quickBooksItemsQueue)
            {
                result.AddRange(
                    quickBooksItemsQueue
                        .Where(m => !string.IsNullOrEmpty(m.FileName) && string.Equals(m.FileName, fileName))
                        .Take(maxCount));
                result.ForEach(m => quickBooksItemsQueue.Remove(m));
            }
            return result.ToArray();
        }

        /// <summary>
        /// The Fill... methods share one shape: copy CompanyFileOpened, then either the error
        /// fields with screenshots or the created record's identifiers. Error and data are never
        /// both filled.
        /// </summary>
        private void FillInvoiceResult(QBExportResult result, InvoiceAddResult addResult)
        {
            result.CompanyFileOpened = addResult.CompanyFileOpened;
            if (addResult?.Error != null)
            {
                result.ErrorCode = addResult.Error;
                result.ErrorMessage = addResult.ErrorMessage;
                result.CapturedScreenFiles = addResult.CapturedScreenFiles;
            }
            else
            {
                result.RefNumber = addResult?.RefNumber;
                result.TxnDate = addResult?.TxnDate;
                result.DueDate = addResult?.DueDate;
                result.TermsFullName = addResult?.TermsFullName;
            }
        }

        /// <summary>
        /// On success the bill's reference number, transaction id and transaction number are
        /// copied.
        /// </summary>
        private void FillBillResult(QBExportResult result, BillAddResult addResult)
        {
            result.CompanyFileOpened = addResult.CompanyFileOpened;
            if (addResult?.Error != null)
            {
                result.ErrorCode = addResult.Error;
                result.ErrorMessage = addResult.ErrorMessage;
                result.CapturedScreenFiles = addResult.CapturedScreenFiles;
            }
            else
            {
                result.RefNumber = addResult?.RefNumber;
                result.TxnID = addResult?.TxnID;
                result.TxnNumber = addResult?.TxnNumber;
            }
        }

        /// <summary>
        /// Returns true only when there is no error and no duplicate, and only then is
        /// DuplicateFound written as false. A found duplicate sets DuplicateFound but no ErrorCode.
        /// </summary>
        private bool FillDuplicateResult(QBExportResult result, CheckDuplicateResult checkResult)
        {
            result.CompanyFileOpened = checkResult.CompanyFileOpened;
            if (checkResult?.Error != null)
            {
                result.ErrorCode = checkResult.Error;
                result.ErrorMessage = checkResult.ErrorMessage;
                result.CapturedScreenFiles = checkResult.CapturedScreenFiles;
                return false;
            }

            if (checkResult?.DuplicateFound == true)
            {
                result.DuplicateFound = true;
                return false;
            }

            result.DuplicateFound = false;
            return true;
        }

        /// <summary>
        /// Returns false on a connector error or a validation message. Only the connector error
        /// sets ErrorCode.
        /// </summary>
        private bool FillValidateResult(QBExportResult result, ValidateBillResult validateResult)
        {
            result.CompanyFileOpened = validateResult.CompanyFileOpened;
            if (validateResult?.Error != null)
            {
                result.ErrorCode = validateResult.Error;
                result.ErrorMessage = validateResult.ErrorMessage;
                result.CapturedScreenFiles = validateResult?.CapturedScreenFiles;
                return false;
            }

            if (validateResult?.ValidateErrorMessage != null)
            {
                result.BillValidateErrorMessage = validateResult.ValidateErrorMessage;
                return false;
            }

            return true;
        }

        /// <summary>
        /// On success the reference number and transaction number are copied, but not the
        /// transaction id.
        /// </summary>
        private void FillPurchaseOrderResult(QBExportResult result, PurchaseOrderAddResult addResult)
        {
            result.CompanyFileOpened = addResult.CompanyFileOpened;
            if (addResult?.Error != null)
            {
                result.ErrorCode = addResult.Error;
                result.ErrorMessage = addResult.ErrorMessage;
                result.CapturedScreenFiles = addResult.CapturedScreenFiles;
            }
            else
            {
                result.RefNumber = addResult?.RefNumber;
                result.TxnNumber = addResult?.TxnNumber;
            }
        }

        /// <summary>
        /// Each status is mapped back to its task through the GUID map. A status whose RequestId is
        /// not in the map is dropped. When BillPaidStatuses is null and there is no error,
        /// PaidStatuses stays unset.
        /// </summary>
        private void FillPaidStatusResult(QBExportResult result, Dictionary<string, QBBillPaidStatusTask> paidStatusTasks, CheckBillPaidStatusResult paidResult)
        {
            result.CompanyFileOpened = paidResult.CompanyFileOpened;
            if (paidResult?.Error != null)
            {
                result.ErrorCode = paidResult.Error;
                result.ErrorMessage = paidResult.ErrorMessage;
                result.CapturedScreenFiles = paidResult.CapturedScreenFiles;
            }
            else if (paidResult?.BillPaidStatuses != null)
            {
                // Mapping the status results back to the original tasks' IDs.
                var paidStatuses = new List<QBPaidStatus>();
                foreach (var paidStatus in paidResult.BillPaidStatuses)
                {
                    if (paidStatusTasks.TryGetValue(paidStatus.RequestId, out var statusTask))
                    {
                        // MultipleBillsCount is set only when multiple bills were found and is
                        // null otherwise.
                        paidStatuses.Add(new QBPaidStatus()
                        {
                            TaskId = statusTask.TaskId,
                            IsMultipleBillsFound = paidStatus.IsMultipleBillsFound,
                            MultipleBillsCount = paidStatus.IsMultipleBillsFound ? paidStatus.MultipleBillsCount : (int?)null,
                            IsPaid = paidStatus.IsPaid,
                            AmountDue = paidStatus.AmountDue,
                            Payments = FillPaidStatusPayments(paidStatus.Payments),
                            LogDetails = paidStatus.LogDetails,
                        });
                    }
                }
                result.PaidStatuses = paidStatuses.ToArray();
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when payments is null or empty.
        /// </summary>
        private QBBillLinkedPaymentInfo[] FillPaidStatusPayments(List<BillLinkedPaymentInfo> payments)
        {
            if (payments?.Any() == true)
            {
                var result = new List<QBBillLinkedPaymentInfo>();
                foreach (var payment in payments)
                {
                    result.Add(new QBBillLinkedPaymentInfo()
                    {
                        PaymentType = payment.PaymentType,
                        PaymentDate = payment.PaymentDate,
                        RefNumber = payment.RefNumber,
                        Amount = payment.Amount,
                    });
                }
                return result.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Keeps the incoming file names and appends new captures of every QBW32 process in this
        /// session plus this process.
        /// </summary>
        private string[] CaptureQBScreen(string[] capturedScreenFiles)
        {
            var result = new List<string>(capturedScreenFiles ?? Enumerable.Empty<string>());

            var processesToCapture = new List<System.Diagnostics.Process>();
            processesToCapture.AddRange(GetCurrentSessionQBProcesses());
            processesToCapture.Add(System.Diagnostics.Process.GetCurrentProcess());

            var files = Connector.Tools.ProcessScreenCapture.CaptureProcessScreens(processesToCapture.ToArray(), null, true);
            result.AddRange(files);

            return result.ToArray();
        }

        /// <summary>
        /// Limits capture to this process's session, so QuickBooks windows in other sessions are
        /// left out.
        /// </summary>
        private static Process[] GetCurrentSessionQBProcesses()
        {
            int currentSessionId = GetProcessSessionId(Process.GetCurrentProcess());
            return Process.GetProcessesByName("QBW32")
                .Where(m => GetProcessSessionId(m) == currentSessionId)
                .ToArray();
        }

        /// <summary>
        /// When reading SessionId throws, 0 is used. Such a process then matches only if this
        /// process's own session also reads as 0.
        /// </summary>
        private static int GetProcessSessionId(System.Diagnostics.Process process)
        {
            try { return process.SessionId; } catch { }
            return 0;
        }

        /// <summary>
        /// On success only the transaction id is copied.
        /// </summary>
        private void FillTimesheetResult(QBExportResult result, TimesheetAddResult addResult)
        {
            result.CompanyFileOpened = addResult.CompanyFileOpened;
            if (addResult?.Error != null)
            {
                result.ErrorCode = addResult.Error;
                result.ErrorMessage = addResult.ErrorMessage;
                result.CapturedScreenFiles = addResult.CapturedScreenFiles;
            }
            else
            {
                result.TxnID = addResult?.TxnID;
            }
        }

        /// <summary>
        /// On success the transaction id and reference number are copied.
        /// </summary>
        private void FillSalesOrderResult(QBExportResult result, SalesOrderAddResult addResult)
        {
            result.CompanyFileOpened = addResult.CompanyFileOpened;
            if (addResult?.Error != null)
            {
                result.ErrorCode = addResult.Error;
                result.ErrorMessage = addResult.ErrorMessage;
                result.CapturedScreenFiles = addResult.CapturedScreenFiles;
            }
            else
            {
                result.TxnID = addResult?.TxnID;
                result.RefNumber = addResult?.RefNumber;
            }
        }

        /// <summary>
        /// Same shape as the sales-order result, with the transaction id and reference number.
        /// </summary>
        private void FillEstimateResult(QBExportResult result, EstimateAddResult addResult)
        {
            result.CompanyFileOpened = addResult.CompanyFileOpened;
            if (addResult?.Error != null)
            {
                result.ErrorCode = addResult.Error;
                result.ErrorMessage = addResult.ErrorMessage;
                result.CapturedScreenFiles = addResult.CapturedScreenFiles;
            }
            else
            {
                result.TxnID = addResult?.TxnID;
                result.RefNumber = addResult?.RefNumber;
            }
        }

        /// <summary>
        /// Same shape for a changed estimate.
        /// </summary>
        private void FillEstimateModResult(QBExportResult result, EstimateModResult modResult)
        {
            result.CompanyFileOpened = modResult.CompanyFileOpened;
            if (modResult?.Error != null)
            {
                result.ErrorCode = modResult.Error;
                result.ErrorMessage = modResult.ErrorMessage;
                result.CapturedScreenFiles = modResult.CapturedScreenFiles;
            }
            else
            {
                result.TxnID = modResult?.TxnID;
                result.RefNumber = modResult?.RefNumber;
            }
        }

        /// <summary>
        /// Same shape for a changed sales order.
        /// </summary>
        private void FillSalesOrderModResult(QBExportResult result, SalesOrderModResult modResult)
        {
            result.CompanyFileOpened = modResult.CompanyFileOpened;
            if (modResult?.Error != null)
            {
                result.ErrorCode = modResult.Error;
                result.ErrorMessage = modResult.ErrorMessage;
                result.CapturedScreenFiles = modResult.CapturedScreenFiles;
            }
            else
            {
                result.TxnID = modResult?.TxnID;
                result.RefNumber = modResult?.RefNumber;
            }
        }

        /// <summary>
        /// Same shape for a changed purchase order.
        /// </summary>
        private void FillPurchaseOrderModResult(QBExportResult result, PurchaseOrderModResult modResult)
        {
            result.CompanyFileOpened = modResult.CompanyFileOpened;
            if (modResult?.Error != null)
            {
                result.ErrorCode = modResult.Error;
                result.ErrorMessage = modResult.ErrorMessage;
                result.CapturedScreenFiles = modResult.CapturedScreenFiles;
            }
            else
            {
                result.TxnID = modResult?.TxnID;
                result.RefNumber = modResult?.RefNumber;
            }
        }

        /// <summary>
        /// FileName is fixed at construction and is the key for both deduplication and batching.
        /// FailAttemptsCount counts only skips inside a batch and travels with the object when it
        /// is requeued.
        /// </summary>
        private class QuickBooksQueueItem
        {
            public QuickBooksQueueItem(string fileName)
            {
                FileName = fileName;
            }

            public string FileName { get; }

            public QBCatalogImportRequest CatalogImportRequest { get; set; }
            public QBPOImportRequest POImportRequest { get; set; }
            public QBEstimateImportRequest EstimateImportRequest { get; set; }
            public QBExportRequest ExportRequest { get; set; }

            public int FailAttemptsCount { get; set; }
        }

        /// <summary>
        /// Lives for one batch. Proxy is set by the first request handler, and the error fields are
        /// written by ProcessResultErrorCode.
        /// </summary>
        private class QuickBookProcessingContext
        {
            public Connector.Client.ConnectorProxy<Connector.Interfaces.IQBProviderAsync> Proxy { get; set; }

            public bool SkipAllItemsForCompany { get; private set; }

            public QBProcessorError? ErrorCode { get; private set; }

            public string ErrorMessage { get; private set; }

            public bool NoAccess { get; private set; }

            /// <summary>
            /// Records only the first failure with the company file not opened. Later failures
            /// never overwrite it. Example: a first request fails with QBApprovalDenied and the
            /// file is not opened, so SkipAllItemsForCompany and NoAccess are set and every later
            /// item in the batch gets that error at once.
            /// </summary>
            public void ProcessResultErrorCode(QBProcessorError? errorCode, string errorMessage, bool companyFileOpened)
            {
                if (errorCode != null && !companyFileOpened && !SkipAllItemsForCompany)
                {
                    SkipAllItemsForCompany = true;
                    ErrorCode = errorCode;
                    ErrorMessage = errorMessage;
                    NoAccess = errorCode.In(
                        QBProcessorError.QBApprovalDenied,
                        QBProcessorError.QBAccessRevokedOrServerImosedOnTheConnection);
                }
            }
        }

        /// <summary>
        /// How long proxy creation waits for a connector to come free.
        /// </summary>
        private static readonly TimeSpan WaitForFreeQBConnectorTime = TimeSpan.FromMinutes(15);
        /// <summary>
        /// The number of batch skips after which a skipped item is reported as an error instead of
        /// requeued.
        /// </summary>
        private static int MaxFailAttemptsBeforeError = 3;
        /// <summary>
        /// The per-call cancellation deadline for each connector operation.
        /// </summary>
        private static readonly TimeSpan QBOperationTimeout = TimeSpan.FromMinutes(15);
    }
}
