/*
 * Contract for InfV operations: test a connection, load a catalog of a given InfVCatalogType,
 * create an invoice, find a purchase order and check an invoice's payment. Each member takes an
 * InfVConnectionSettings as its last argument, or just before the token in the async forms.
 * CreateInvoice also takes a plain bool, checkForDuplicate, beside the invoice. Unlike
 * IGPProviderAsync, IInfVProviderAsync gives every member, TestConnection included, a
 * task-returning form that accepts a CancellationToken.
 */
using System.Threading.Tasks;

namespace Connector.Interfaces {
	public interface IInfVProvider {
		InfVTestConnectionResult TestConnection(InfVConnectionSettings settings);
		InfVCatalogResult LoadCatalog(InfVCatalogType catalogType, InfVConnectionSettings settings);
		InfVCreateInvoiceResult CreateInvoice(InfVInvoice invoice, bool checkForDuplicate, InfVConnectionSettings settings);
		InfVFindPurchaseOrderResult FindPurchaseOrder(InfVFindPurchaseOrderRequest request, InfVConnectionSettings settings);
		InfVCheckInvoicePaymentResult CheckInvoicePayment(InfVCheckInvoicePaymentRequest request, InfVConnectionSettings settings);
	}


	public interface IInfVProviderAsync : IInfVProvider {
		Task<InfVTestConnectionResult> TestConnectionAsync(InfVConnectionSettings settings, System.Threading.CancellationToken cancellationToken);
		Task<InfVCatalogResult> LoadCatalogAsync(InfVCatalogType catalogType, InfVConnectionSettings settings, System.Threading.CancellationToken cancellationToken);
		Task<InfVCreateInvoiceResult> CreateInvoiceAsync(InfVInvoice invoice, bool checkForDuplicate, InfVConnectionSettings settings, System.Threading.CancellationToken cancellationToken);
		Task<InfVFindPurchaseOrderResult> FindPurchaseOrderAsync(InfVFindPurchaseOrderRequest request, InfVConnectionSettings settings, System.Threading.CancellationToken cancellationToken);
		Task<InfVCheckInvoicePaymentResult> CheckInvoicePaymentAsync(InfVCheckInvoicePaymentRequest request, InfVConnectionSettings settings, System.Threading.CancellationToken cancellationToken);
	}
}
