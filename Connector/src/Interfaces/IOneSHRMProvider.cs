/*
 * Contract for OneS HRM reads from a OneSDataFile: check the file, list employees, or get person
 * information, optionally with vacation days. The async interface mirrors all three without
 * cancellation tokens.
 */
using System.Threading.Tasks;

namespace Connector.Interfaces {
	public interface IOneSHRMProvider {
		CheckDataFileResult CheckDataFile(OneSDataFile dataFile);
		PersonsInformationResult GetPersonsInformation(OneSDataFile dataFile, bool withVacationDays);
		EmployeesResult GetEmployees(OneSDataFile dataFile);

	}
	
	
	
	public interface IOneSHRMProviderAsync : IOneSHRMProvider {
		Task<CheckDataFileResult> CheckDataFileAsync(OneSDataFile dataFile);
		Task<PersonsInformationResult> GetPersonsInformationAsync(OneSDataFile dataFile, bool withVacationDays);
		Task<EmployeesResult> GetEmployeesAsync(OneSDataFile dataFile);
	}
}
