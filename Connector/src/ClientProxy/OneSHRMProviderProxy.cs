/*
 * Checks a data file, reads person information and lists employees. Each method forwards a
 * OneSDataFile to the base class's CallService or CallServiceAsync under the sync method's name.
 * Every method rejects a null data file first. In the async variants that exception arrives
 * through the returned task rather than at call time.
 */
using System;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;


namespace Connector.ClientProxy
{
	public class OneSHRMProviderProxy : ConnectorClientBaseProxy<IOneSHRMProvider>, IOneSHRMProviderAsync
	{
		public OneSHRMProviderProxy(ConnectorClient client) : base(client)
		{
		}


		public CheckDataFileResult CheckDataFile(OneSDataFile dataFile)
		{
			if (dataFile == null)
				throw new ArgumentNullException(nameof(dataFile));

			return CallService<CheckDataFileResult>(nameof(CheckDataFile), dataFile);
		}

		public async Task<CheckDataFileResult> CheckDataFileAsync(OneSDataFile dataFile)
		{
			if (dataFile == null)
				throw new ArgumentNullException(nameof(dataFile));

			return await CallServiceAsync<CheckDataFileResult>(nameof(CheckDataFile), dataFile);
		}


		/// <summary>
		/// withVacationDays is passed through unchanged after the data file. The proxy does not
		/// interpret it.
		/// </summary>
		public PersonsInformationResult GetPersonsInformation(OneSDataFile dataFile, bool withVacationDays)
		{
			if (dataFile == null)
				throw new ArgumentNullException(nameof(dataFile));

			return CallService<PersonsInformationResult>(nameof(GetPersonsInformation), dataFile, withVacationDays);
		}

		/// <summary>
		/// Awaits the base call, so any failure from it surfaces when this task is awaited.
		/// </summary>
		public async Task<PersonsInformationResult> GetPersonsInformationAsync(OneSDataFile dataFile, bool withVacationDays)
		{
			if (dataFile == null)
				throw new ArgumentNullException(nameof(dataFile));

			return await CallServiceAsync<PersonsInformationResult>(nameof(GetPersonsInformation), dataFile, withVacationDays);
		}


		public EmployeesResult GetEmployees(OneSDataFile dataFile)
		{
			if (dataFile == null)
				throw new ArgumentNullException(nameof(dataFile));

			return CallService<EmployeesResult>(nameof(GetEmployees), dataFile);
		}

		public async Task<EmployeesResult> GetEmployeesAsync(OneSDataFile dataFile)
		{
			if (dataFile == null)
				throw new ArgumentNullException(nameof(dataFile));

			return await CallServiceAsync<EmployeesResult>(nameof(GetEmployees), dataFile);
		}
	}
}
