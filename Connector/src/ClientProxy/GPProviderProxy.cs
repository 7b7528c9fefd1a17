/*
 * Client-side wrapper for the GP provider operations. Each public method packs its arguments, in
 * parameter order, into an object array and passes that array with an operation name string to a
 * helper inherited from ConnectorClientBaseProxy, then returns the helper's typed result.
 * Synchronous methods go through CallService. The Async variants go through
 * CallServiceWithCancellationAsync, with the caller's token as the first argument. No argument is
 * checked here, so nulls reach the helper unchanged, and the class keeps no state beyond what its
 * base receives in the constructor.
 */
using Connector.Client;
using Connector.Interfaces;

using System.Threading;

using System;
using System.Threading.Tasks;

namespace Connector.ClientProxy
{
    /// <summary>
    /// Helper proxy class. Allows to avoid including excess client interface into client code
    /// </summary>
    public class GPProviderProxy : ConnectorClientBaseProxy<IGPProvider>, IGPProviderAsync, IGPProvider
    {
        /// <summary>
        /// The client goes straight to the base proxy, and every call below relies on it through
        /// the inherited helpers.
        /// </summary>
        public GPProviderProxy(ConnectorClient client) : base(client)
        {
        }

        /// <include file='../Connector/Interfaces/IGPProvider.xml' path='//Function[@name="TestConnection"]/*' />
        public GP_ProviderResult TestConnection(string connectionString)
        {
            // TestConnection has no Async counterpart in this class; the connection string is
            // forwarded as the only array element.
            return CallService<GP_ProviderResult>("TestConnection", new object[] { connectionString });
        }
        
        /// <include file='../Connector/Interfaces/IGPProvider.xml' path='//Function[@name="CreatePMTransactionEntity"]/*' />
        public GP_ProviderResult CreatePMTransactionEntity(string connectionString, GP_PMTransactionType transaction)
        {
            return CallService<GP_ProviderResult>("CreatePMTransactionEntity", new object[] { connectionString, transaction });
        }

        /// <include file='../Connector/Interfaces/IGPProvider.xml' path='//Function[@name="CreatePMTransactionEntity"]/*' />
        public async Task<GP_ProviderResult> CreatePMTransactionEntityAsync(string connectionString, GP_PMTransactionType transaction, CancellationToken cancellationToken)
        {
            // The token is the helper's first argument, ahead of the operation name. Awaiting
            // re-raises any failure or cancellation from the helper inside this method's own task.
            return await CallServiceWithCancellationAsync<GP_ProviderResult>(cancellationToken, "CreatePMTransactionEntity", new object[] { connectionString, transaction });
        }

        /// <include file='../Connector/Interfaces/IGPProvider.xml' path='//Function[@name="GetPMNextVoucherNumber"]/*' />
        public GP_NextVoucherResult GetPMNextVoucherNumber(string connectionString)
        {
            return CallService<GP_NextVoucherResult>("GetPMNextVoucherNumber", new object[] { connectionString });
        }
        
        /// <include file='../Connector/Interfaces/IGPProvider.xml' path='//Function[@name="GetPMNextVoucherNumber"]/*' />
        public async Task<GP_NextVoucherResult> GetPMNextVoucherNumberAsync(string connectionString, CancellationToken cancellationToken)
        {
            return await CallServiceWithCancellationAsync<GP_NextVoucherResult>(cancellationToken, "GetPMNextVoucherNumber", new object[] { connectionString });
        }

        /// <summary>
        /// Same shape as GetPMNextVoucherNumber: one connection string in and a typed result out,
        /// with the operation name string and result type as the only differences.
        /// </summary>
        public GP_NextReceiptResult GetNextPOPReceiptNumber(string connectionString)
        {
            return CallService<GP_NextReceiptResult>("GetNextPOPReceiptNumber", new object[] { connectionString });
        }

        public async Task<GP_NextReceiptResult> GetNextPOPReceiptNumberAsync(string connectionString, CancellationToken cancellationToken)
        {
            return await CallServiceWithCancellationAsync<GP_NextReceiptResult>(cancellationToken, "GetNextPOPReceiptNumber", new object[] { connectionString });
        }

        public GP_ProviderResult CreateMatchInvoiceTransactionEntity(string connectionString, GP_POPEnterMatchInvoiceType transaction)
        {
            // Array order, connection string then transaction, mirrors the parameter order; the
            // GP_POPEnterMatchInvoiceType object is passed as is, without a null check.
            return CallService<GP_ProviderResult>("CreateMatchInvoiceTransactionEntity", new object[] { connectionString, transaction });
        }

        public async Task<GP_ProviderResult> CreateMatchInvoiceTransactionEntityAsync(string connectionString, GP_POPEnterMatchInvoiceType transaction, CancellationToken cancellationToken)
        {
            return await CallServiceWithCancellationAsync<GP_ProviderResult>(cancellationToken, "CreateMatchInvoiceTransactionEntity", new object[] { connectionString, transaction });
        }
        
    }
}
