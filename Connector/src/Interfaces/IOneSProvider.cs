/*
 * Contract for OneS operations on a OneSDataFile passed with every call: check the file, list
 * contractors, and create a contractor, vendor invoice or sale of services from a params object.
 * In IOneSProviderAsync only CheckDataFileAsync takes a CancellationToken. It defaults to an
 * uncancellable token, so callers may omit it; the other async members offer no token at all.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Connector.Interfaces {
	public interface IOneSProvider {
		CheckDataFileResult	CheckDataFile(OneSDataFile dataFile);
		ContractorsResult	GetContractors(OneSDataFile dataFile);
		CreateContractorResult CreateContractor(OneSDataFile dataFile, CreateContractorParams contractor);
		CreateVendorInvoiceResult CreateVendorInvoice(OneSDataFile dataFile, CreateVendorInvoiceParams invoice);
		CreateSaleOfServicesResult CreateSaleOfServices(OneSDataFile dataFile, CreateSaleOfServicesParams sale);
	}

	public interface IOneSProviderAsync : IOneSProvider {
		Task<CheckDataFileResult> CheckDataFileAsync(OneSDataFile dataFile, CancellationToken cancellationToken = default(CancellationToken));
		Task<ContractorsResult> GetContractorsAsync(OneSDataFile dataFile);
		Task<CreateContractorResult> CreateContractorAsync(OneSDataFile dataFile, CreateContractorParams contractor);
		Task<CreateVendorInvoiceResult> CreateVendorInvoiceAsync(OneSDataFile dataFile, CreateVendorInvoiceParams invoice);
		Task<CreateSaleOfServicesResult> CreateSaleOfServicesAsync(OneSDataFile dataFile, CreateSaleOfServicesParams sale);
	}
}
