/*
 * Prints HR data fetched through OneSHRM or OneSProviderService to the console as numbered lines,
 * one listing per method, each under a "==" header. The public methods take an IOneSConnection and
 * sort the results before numbering them. The persons listing instead calls the provider service,
 * checks the result with CheckSuccess and reports the elapsed time. The methods share no state, so
 * they can be called in any order.
 */
using System;
using Connector.Interfaces;
using System.Diagnostics;
using OneSConnector.HRM;
using System.Linq;

namespace OneSConnector.HRM
{
    public static class TestShow
    {
        public static void ShowEmployees(IOneSConnection connection)
        {
            Console.WriteLine("== Employees");
            // The counter is post-incremented in the loop, so numbering starts at "1." and follows
            // the sorted order.
            var i = 1;
            foreach (var emp in OneSHRM.GetEmployees(connection).OrderBy(m => m.Code))
            {
                Console.WriteLine($"{i++}. [{emp.Code}] {emp.Name} - {emp.LastName}/{emp.FirstName}/{emp.MiddleName} - BD:{emp.Birthday} - {emp.SNILS}/{emp.INN} - FD:{emp.FireDate} -  {emp.Organization}/{emp.Department}/{emp.Position} - {emp.IsArchived} - {emp.RegistrationAddress}");
            }
        }

        public static void ShowEmployeesWorkSchedule(IOneSConnection connection)
        {
            Console.WriteLine("== Employees work schedule");
            var i = 1;
            // Entries are ordered by dictionary key and only the values are kept, so numbering
            // follows key order rather than schedule.Code.
            foreach (var schedule in OneSHRM.GetEmployeesWorkSchedule(connection).OrderBy(m => m.Key).Select(m => m.Value))
            {
                Console.WriteLine($"{i++}. [{schedule.Code}] {schedule.Period} - {schedule.WorkScheduleName} / {schedule.WorkCalendarName}");
            }
        }

        public static void ShowInitialVacationBalances(IOneSConnection connection)
        {
            Console.WriteLine("== InitialVacationBalances");
            var i = 1;
            foreach (var vb in OneSHRM.GetInitialVacationBalances(connection).OrderBy(m => m.Code))
            {
                Console.WriteLine($"{i++}. [{vb.Code}] {vb.Name} - {vb.Date} - {vb.BeginWorkYear} - {vb.EndWorkYear} - {vb.DaysCount}");
            }
        }

        public static void ShowVacationBalances(IOneSConnection connection)
        {
            Console.WriteLine("== VacationBalances");
            var i = 1;
            // Balances are requested as of today, with the time of day cut off by .Date.
            foreach (var vb in OneSHRM.GetVacationBalances(connection, DateTime.Now.Date).OrderBy(m => m.Code))
            {
                Console.WriteLine($"{i++}. [{vb.Code}] {vb.Name} - BD:{vb.Birthday} - {vb.SNILS} - {vb.BeginWorkYear} - {vb.EndWorkYear} - {vb.DaysCount}");
            }
        }

        public static void ShowPersonDocuments(IOneSConnection connection)
        {
            Console.WriteLine("== PersonDocuments");
            var i = 1;
            // As with the schedules, documents are ordered by key and printed without it.
            foreach (var doc in OneSHRM.GetPersonDocuments(connection, DateTime.Now.Date).OrderBy(m => m.Key).Select(m => m.Value))
            {
                Console.WriteLine($"{i++}. [{doc.SNILS}] {doc.Series} {doc.Number}, выдан {doc.IssueDate:dd.MM.yyyy} {doc.IssueAuthority}");
            }
        }

        internal static void ShowPersonsInformationSync(OneSProviderService providerService, OneSDataFile dataFile)
        {
            Console.WriteLine("== PersonsInformation");
            var sw = Stopwatch.StartNew();
            var i = 1;
            // withVacationDays is set so the listing below also covers vacation balances.
            var result = providerService.GetPersonsInformation(dataFile, withVacationDays: true);
            // Persons are printed only when the result reports NoError; otherwise only the error
            // lines from CheckSuccess appear.
            if (CheckSuccess(result))
            {
                foreach (var pers in result.Persons)
                {
                    Console.WriteLine($"{i++}. [{pers.Code}] {pers.Name} - BD:{pers.Birthday} - {pers.NationalId} - {pers.Position} - {pers.Department} - {pers.PositionFullName}");
                }
            }
            // This line runs whether or not the call succeeded, and the time covers both the
            // provider call and the printing.
            Console.WriteLine($"== Finished in {sw.Elapsed}");
        }

        private static bool CheckSuccess(OneSResultBase checkResult, string title = null)
        {
            // All three diagnostic fields are printed even on success; a null result prints empty
            // values through ?. and then yields false.
            Console.WriteLine((title ?? "Result") + " Error: " + checkResult?.Error);
            Console.WriteLine((title ?? "Result") + " ErrorMessage: " + checkResult?.ErrorMessage);
            Console.WriteLine((title ?? "Result") + " Exception: " + checkResult?.Exception);

            if (checkResult == null)
            {
                return false;
            }
            return checkResult.Error == OneSError.NoError;
        }
    }
}
