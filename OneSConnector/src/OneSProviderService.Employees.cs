/*
 * Builds employee and person-information results from a data source opened through OpenConnection.
 * GetPersonsInformation reads employees and, on request, vacation balances, then reads current
 * positions, identity documents and work schedules, and merges them into one PersonInformation
 * record per person. GetEmployees maps employee records directly. Neither method lets an exception
 * escape; failures go to CatchOneSException together with the result object. When vacation days
 * are requested, the same array object is passed first to GetEmployees and then to
 * GetVacationBalances, so that call order must stay as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Connector.Interfaces;
using OneSConnector.HRM;

namespace OneSConnector
{
    /// <summary>Реализует интерфейсы IOneSProvider, IOneSHRMProvider
    /// </summary>
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        /// <summary>Возвращает информацию по сотрудникам 
        /// </summary>
        /// <param name="dataFile">Источник данных 
        /// </param>
        /// <param name="withVacationDays">Заполнять информацию о количестве остатаче отпуска 
        /// </param>
        public PersonsInformationResult GetPersonsInformation(OneSDataFile dataFile, bool withVacationDays)
        {
            PersonsInformationResult result = new PersonsInformationResult();

            try
            {
                // The time is taken once, so balances, positions and documents are all queried as
                // of the same moment, and that moment is reported as result.Date.
                DateTime date = DateTime.Now;
                // The using block disposes the connection even when a query throws, before the
                // catch below runs.
                using (IOneSConnection connection = OpenConnection(dataFile))
                {
                    IReadOnlyCollection<VacationBalance> vacationBalances = Array.Empty<VacationBalance>();
                    // Holds the codes of persons already built from a balance record, so the
                    // second branch of the merge skips them.
                    HashSet<string> codes = new HashSet<string>();
                    // Stays null unless vacation days are requested; otherwise the one object
                    // created here is shared by the employee and balance queries.
                    object structArray = null;
                    if (withVacationDays)
                    {
                        structArray = connection.Connection.NewObject("Массив");
                    }
                    // ToDictionary throws on a duplicate Code; that exception is caught below and
                    // turned into an error result.
                    Dictionary<string, OneSConnector.HRM.Employee> employees = OneSHRM.GetEmployees(connection, true, structArray).ToDictionary(m => m.Code, m => m);
                    if (withVacationDays)
                    {
                        // Receives the employee dictionary built above, so the employees must be
                        // loaded before the balances.
                        vacationBalances = OneSHRM.GetVacationBalances(connection, date, structArray, employees);
                        foreach (VacationBalance balance in vacationBalances)
                        {
                            codes.Add(balance.Code);
                        }
                    }
                    IDictionary<string, EmployeePosition> employeesPositions = OneSHRM.GetEmployeesPosition(connection, date);
                    IDictionary<string, OneSConnector.HRM.PersonDocument> personDocuments = OneSHRM.GetPersonDocuments(connection, date);
                    IDictionary<string, EmployeeWorkSchedule> workSchedules = OneSHRM.GetEmployeesWorkSchedule(connection);
                    result.Date = date;
                    // Balance-backed records come first, then every employee without a balance,
                    // with DaysCount 0. For example, with employees A, B and C and a balance only
                    // for A, A comes from Build and B and C come from BuildPersonInformation.
                    // Without vacation days, the balances are empty and all employees take the
                    // second path. Union also drops entries that are equal under
                    // PersonInformation's equality.
                    result.Persons = vacationBalances.Select(m => Build(m, employees, employeesPositions, personDocuments, workSchedules))
                                                     .Union(employees.Values.Where(m => !codes.Contains(m.Code))
                                                           .Select(m => BuildPersonInformation(m, employeesPositions, personDocuments, workSchedules))).ToArray();
                    // Set only after every query and the merge have finished without throwing.
                    result.Error = OneSError.OK;
                }
            }
            catch (Exception exc)
            {
                // The failure is recorded on the result instead of being rethrown, so callers must
                // check result.Error.
                CatchOneSException(exc, result);
            }
            return result;
        }

        /// <summary>Возвращает информацию по сотрудникам
        /// </summary>
        /// <param name="dataFile">Источник данных
        /// </param>        
        public EmployeesResult GetEmployees(OneSDataFile dataFile)
        {
            EmployeesResult result = new EmployeesResult();

            try
            {
                using (IOneSConnection connection = OpenConnection(dataFile))
                {
                    // Called with false and no array, unlike the call in GetPersonsInformation.
                    IReadOnlyCollection<OneSConnector.HRM.Employee> employees = OneSHRM.GetEmployees(connection, false, null);
                    // Uses the single-argument Build overload that produces
                    // Connector.Interfaces.Employee.
                    result.Employees = employees.Select(Build).ToArray();
                    result.Error = OneSError.OK;
                }
            }
            catch (Exception exc)
            {
                CatchOneSException(exc, result);
            }
            return result;
        }

        /// <summary>
        /// Starts from the balance's own name, SNILS, days and birthday. The name parts,
        /// department, position and address are added only when the balance code matches a loaded
        /// employee; otherwise they stay unset.
        /// </summary>
        private static PersonInformation Build(VacationBalance balance, Dictionary<string, OneSConnector.HRM.Employee> employees,
                                               IDictionary<string, EmployeePosition> employeesPositions,
                                               IDictionary<string, OneSConnector.HRM.PersonDocument> personDocuments,
                                               IDictionary<string, EmployeeWorkSchedule> workSchedules)
        {
            PersonInformation result = new PersonInformation()
            {
                Code = balance.Code,
                Name = balance.Name,
                NationalId = balance.SNILS,
                DaysCount = balance.DaysCount,
                Birthday = balance.Birthday
            };

            if (employees.TryGetValue(result.Code, out OneSConnector.HRM.Employee employee))
            {
                result.FirstName = employee.FirstName;
                result.LastName = employee.LastName;
                result.MiddleName = employee.MiddleName;
                result.Department = employee.Department;
                result.Position = employee.Position;
                result.PositionFullName = employee.BuildPositionFullName();
                result.RegistrationAddress = employee.RegistrationAddress;
            }
            // This runs after the employee fields are copied, so position data found here
            // overwrites the employee's department and position.
            FillPersonInformationFields(result, employeesPositions, personDocuments, workSchedules);
            return result;
        }

        /// <summary>
        /// Builds a record for an employee with no balance record, which is why DaysCount is fixed
        /// at 0.
        /// </summary>
        private static PersonInformation BuildPersonInformation(OneSConnector.HRM.Employee employee,
                                                                IDictionary<string, EmployeePosition> employeesPositions,
                                                                IDictionary<string, OneSConnector.HRM.PersonDocument> personDocuments,
                                                                IDictionary<string, EmployeeWorkSchedule> workSchedules)
        {
            PersonInformation result = new PersonInformation()
            {
                Code = employee.Code,
                Name = employee.Name,
                NationalId = employee.SNILS,
                DaysCount = 0,
                Birthday = employee.Birthday,
                FirstName = employee.FirstName,
                LastName = employee.LastName,
                MiddleName = employee.MiddleName,
                Department = employee.Department,
                Position = employee.Position,
                PositionFullName = employee.BuildPositionFullName(),
                RegistrationAddress = employee.RegistrationAddress,
            };

            FillPersonInformationFields(result, employeesPositions, personDocuments, workSchedules);
            return result;
        }

        private static void FillPersonInformationFields(
            PersonInformation result, IDictionary<string, EmployeePosition> employeesPositions,
            IDictionary<string, OneSConnector.HRM.PersonDocument> personDocuments, IDictionary<string, EmployeeWorkSchedule> workSchedules)
        {
            // A position record keyed by Code replaces the department, position and full position
            // name taken from the employee.
            if (employeesPositions.TryGetValue(result.Code, out EmployeePosition position))
            {
                result.Department = position.Department;
                result.Position = position.Position;
                result.PositionFullName = position.PositionFullName;
            }

            // Identity documents are looked up by NationalId (SNILS), not by Code. A person with
            // no match keeps PersonDocument unset.
            if (personDocuments.TryGetValue(result.NationalId, out OneSConnector.HRM.PersonDocument document))
            {
                result.PersonDocument = BuildPersonDocument(document);
            }

            // Only the calendar name is taken from the schedule, and only when one exists for this
            // code.
            if (workSchedules.TryGetValue(result.Code, out EmployeeWorkSchedule schedule))
            {
                result.WorkCalendarName = schedule.WorkCalendarName;
            }
        }

        /// <summary>
        /// Copies the HRM document into the interface type field by field.
        /// </summary>
        private static Connector.Interfaces.PersonDocument BuildPersonDocument(OneSConnector.HRM.PersonDocument personDocument)
        {
            return new Connector.Interfaces.PersonDocument
            {
                Series = personDocument.Series,
                Number = personDocument.Number,
                IssueDate = personDocument.IssueDate,
                IssueAuthority = personDocument.IssueAuthority,
                IssueAuthorityCode = personDocument.IssueAuthorityCode
            };
        }

        /// <summary>
        /// Maps an employee for GetEmployees, carrying INN, organization and the archived flag,
        /// which the person-information records do not carry.
        /// </summary>
        private static Connector.Interfaces.Employee Build(OneSConnector.HRM.Employee employee)
        {
            return new Connector.Interfaces.Employee
            {
                Code = employee.Code,
                FirstName = employee.FirstName,
                LastName = employee.LastName,
                MiddleName = employee.MiddleName,
                SNILS = employee.SNILS,
                INN = employee.INN,
                Organization = employee.Organization,
                Department = employee.Department,
                Position = employee.Position,
                IsArchived = employee.IsArchived,
            };
        }
    }
}
