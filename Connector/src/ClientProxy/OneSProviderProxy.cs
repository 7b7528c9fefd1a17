/*
 * Client-side wrapper for the OneS provider operations that validates required arguments before
 * delegating. Every method first throws ArgumentNullException for a null data file, and for a null
 * second object parameter where there is one. Only then does it pack the arguments into an object
 * array and pass the array with the operation name to an inherited helper. Synchronous methods use
 * CallService. CheckDataFileAsync hands its cancellation token to
 * CallServiceWithCancellationAsync, while the other Async methods use CallServiceAsync and take no
 * token.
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
    public class OneSProviderProxy : ConnectorClientBaseProxy<IOneSProvider>, IOneSProviderAsync, IOneSProvider
    {
        /// <summary>
        /// The client goes to the base class, whose call helpers every method below uses; this
        /// class adds no fields.
        /// </summary>
        public OneSProviderProxy(ConnectorClient client)
            : base(client)
        {
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CheckDataFile"]/*' />
        public CheckDataFileResult CheckDataFile(OneSDataFile dataFile)
        {
            // A null data file never reaches the helper, and the exception names the parameter so
            // callers can tell which argument failed.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            return CallService<CheckDataFileResult>("CheckDataFile", new object[] {dataFile});
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CheckDataFile"]/*' />
        public System.Threading.Tasks.Task<CheckDataFileResult> CheckDataFileAsync(OneSDataFile dataFile, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // This method is not marked async, so the ArgumentNullException is thrown
            // synchronously at the call site instead of being stored in a returned task.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            // The helper's task is returned directly rather than awaited, so its result, faults
            // and cancellation pass through unchanged. With the default token, which is
            // CancellationToken.None, cancellation can never be requested.
            return CallServiceWithCancellationAsync<CheckDataFileResult>(cancellationToken, "CheckDataFile", new object[] { dataFile });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="GetContractors"]/*' />
        public ContractorsResult GetContractors(OneSDataFile dataFile)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            return CallService<ContractorsResult>("GetContractors", new object[] {dataFile});
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="GetContractors"]/*' />
        public async Task<ContractorsResult> GetContractorsAsync(OneSDataFile dataFile)
        {
            // In this async method the exception from the null check does not escape the call
            // itself; it is stored in the returned task and surfaces when that task is awaited.
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            // No cancellation token is accepted or forwarded here, so the call goes through
            // CallServiceAsync rather than the cancellation-aware helper.
            return await CallServiceAsync<ContractorsResult>("GetContractors", new object[] { dataFile });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CreateContractor"]/*' />
        public CreateContractorResult CreateContractor(OneSDataFile dataFile, CreateContractorParams contractor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            // Both objects are required. The data file is checked first, so when both are null the
            // reported parameter is dataFile.
            if (contractor == null)
            {
                throw new ArgumentNullException("contractor");
            }
            return CallService<CreateContractorResult>("CreateContractor", new object[] { dataFile, contractor });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CreateContractor"]/*' />
        public async Task<CreateContractorResult> CreateContractorAsync(OneSDataFile dataFile, CreateContractorParams contractor)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (contractor == null)
            {
                throw new ArgumentNullException("contractor");
            }
            // Array order, dataFile then contractor, matches the synchronous version, so both
            // forms send the same arguments under the same operation name.
            return await CallServiceAsync<CreateContractorResult>("CreateContractor", new object[] { dataFile, contractor });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CreateVendorInvoice"]/*' />
        public CreateVendorInvoiceResult CreateVendorInvoice(OneSDataFile dataFile, CreateVendorInvoiceParams invoice)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            // As with contractors, the second argument is validated only after the data file
            // passes its own check.
            if (invoice == null)
            {
                throw new ArgumentNullException("invoice");
            }
            return CallService<CreateVendorInvoiceResult>("CreateVendorInvoice", new object[] { dataFile, invoice });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CreateVendorInvoice"]/*' />
        public async Task<CreateVendorInvoiceResult> CreateVendorInvoiceAsync(OneSDataFile dataFile, CreateVendorInvoiceParams invoice)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (invoice == null)
            {
                throw new ArgumentNullException("invoice");
            }
            return await CallServiceAsync<CreateVendorInvoiceResult>("CreateVendorInvoice", new object[] { dataFile, invoice });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CreateSaleOfServices"]/*' />
        public CreateSaleOfServicesResult CreateSaleOfServices(OneSDataFile dataFile, CreateSaleOfServicesParams sale)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (sale == null)
            {
                throw new ArgumentNullException("sale");
            }
            return CallService<CreateSaleOfServicesResult>("CreateSaleOfServices", new object[] { dataFile, sale });
        }

        /// <include file='../Connector/Interfaces/IOneSProvider.xml' path='//Function[@name="CreateSaleOfServices"]/*' />
        public async Task<CreateSaleOfServicesResult> CreateSaleOfServicesAsync(OneSDataFile dataFile, CreateSaleOfServicesParams sale)
        {
            if (dataFile == null)
            {
                throw new ArgumentNullException("dataFile");
            }
            if (sale == null)
            {
                throw new ArgumentNullException("sale");
            }
            // The awaited result is returned without further handling, so any exception from
            // CallServiceAsync propagates through this method's task.
            return await CallServiceAsync<CreateSaleOfServicesResult>("CreateSaleOfServices", new object[] { dataFile, sale });
        }


    }
}
