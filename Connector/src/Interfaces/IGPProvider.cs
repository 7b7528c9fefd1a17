/*
 * Contract for GP operations, each given a connection string on every call. It can test the
 * connection, fetch the next PM voucher or POP receipt number, and create PM or match-invoice
 * transactions. IGPProviderAsync adds task-returning forms with a CancellationToken for every
 * member except TestConnection, which has only its synchronous form.
 */
using System.Threading.Tasks;

namespace Connector.Interfaces {
	public interface IGPProvider {
		GP_ProviderResult TestConnection(string connectionString);
		GP_NextVoucherResult GetPMNextVoucherNumber(string connectionString);
		GP_ProviderResult CreatePMTransactionEntity(string connectionString, GP_PMTransactionType transaction);
		GP_NextReceiptResult GetNextPOPReceiptNumber(string connectionString);
		GP_ProviderResult CreateMatchInvoiceTransactionEntity(string connectionString, GP_POPEnterMatchInvoiceType transaction);
	}


	public interface IGPProviderAsync : IGPProvider {
		Task<GP_NextVoucherResult> GetPMNextVoucherNumberAsync(string connectionString, System.Threading.CancellationToken cancellationToken);
		Task<GP_ProviderResult> CreatePMTransactionEntityAsync(string connectionString, GP_PMTransactionType transaction, System.Threading.CancellationToken cancellationToken);
		Task<GP_NextReceiptResult> GetNextPOPReceiptNumberAsync(string connectionString, System.Threading.CancellationToken cancellationToken);
		Task<GP_ProviderResult> CreateMatchInvoiceTransactionEntityAsync(string connectionString, GP_POPEnterMatchInvoiceType transaction, System.Threading.CancellationToken cancellationToken);
	}
}
