using System;
using System.Threading;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;

namespace Connector.ClientProxy
{
	public class InfVProviderProxy : ConnectorClientBaseProxy<IInfVProvider>, IInfVProviderAsync
	{
		public InfVProviderProxy(ConnectorClient client) : base(client)
		{
		}

		public InfVTestConnectionResult TestConnection(InfVConnectionSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallService<InfVTestConnectionResult>(nameof(TestConnection), settings);
		}


		/// <summary>
		/// This method is not marked async, so a null settings throws straight to the caller
		/// instead of being placed in a task. The returned task comes directly from the base-class
		/// call.
		/// </summary>
		public Task<InfVTestConnectionResult> TestConnectionAsync(InfVConnectionSettings settings, CancellationToken cancellationToken)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallServiceWithCancellationAsync<InfVTestConnectionResult>(cancellationToken, nameof(TestConnection), settings);
		}


		public InfVCatalogResult LoadCatalog(InfVCatalogType catalogType, InfVConnectionSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			// catalogType is forwarded without any check and comes before settings.
			return CallService<InfVCatalogResult>(nameof(LoadCatalog), catalogType, settings);
		}

		public Task<InfVCatalogResult> LoadCatalogAsync(InfVCatalogType catalogType, InfVConnectionSettings settings, CancellationToken cancellationToken)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallServiceWithCancellationAsync<InfVCatalogResult>(cancellationToken, nameof(LoadCatalog), catalogType, settings);
		}


		public InfVCreateInvoiceResult CreateInvoice(InfVInvoice invoice, bool checkForDuplicate, InfVConnectionSettings settings)
		{
			// invoice is checked before settings, so when both are null the exception names
			// invoice.
			if (invoice == null)
				throw new ArgumentNullException(nameof(invoice));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			// checkForDuplicate is forwarded as given. This proxy does no duplicate detection
			// itself.
			return CallService<InfVCreateInvoiceResult>(nameof(CreateInvoice), invoice, checkForDuplicate, settings);
		}

		public Task<InfVCreateInvoiceResult> CreateInvoiceAsync(InfVInvoice invoice, bool checkForDuplicate, InfVConnectionSettings settings, CancellationToken cancellationToken)
		{
			if (invoice == null)
				throw new ArgumentNullException(nameof(invoice));

			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallServiceWithCancellationAsync<InfVCreateInvoiceResult>(cancellationToken, nameof(CreateInvoice), invoice, checkForDuplicate, settings);
		}


		public InfVFindPurchaseOrderResult FindPurchaseOrder(InfVFindPurchaseOrderRequest request, InfVConnectionSettings settings)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallService<InfVFindPurchaseOrderResult>(nameof(FindPurchaseOrder), request, settings);
		}

		public Task<InfVFindPurchaseOrderResult> FindPurchaseOrderAsync(InfVFindPurchaseOrderRequest request, InfVConnectionSettings settings, CancellationToken cancellationToken)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			// Uses the name FindPurchaseOrder, not FindPurchaseOrderAsync, so both forms reach one
			// operation.
			return CallServiceWithCancellationAsync<InfVFindPurchaseOrderResult>(cancellationToken, nameof(FindPurchaseOrder), request, settings);
		}


		public InfVCheckInvoicePaymentResult CheckInvoicePayment(InfVCheckInvoicePaymentRequest request, InfVConnectionSettings settings)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallService<InfVCheckInvoicePaymentResult>(nameof(CheckInvoicePayment), request, settings);
		}

		public Task<InfVCheckInvoicePaymentResult> CheckInvoicePaymentAsync(InfVCheckInvoicePaymentRequest request, InfVConnectionSettings settings, CancellationToken cancellationToken)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallServiceWithCancellationAsync<InfVCheckInvoicePaymentResult>(cancellationToken, nameof(CheckInvoicePayment), request, settings);
		}
	}
}
