/*
 * Reads every row of the ГрафикРаботыСотрудников register through the connection and keeps one
 * schedule per employee code, the one with the latest period. Each row becomes an
 * EmployeeWorkSchedule, which replaces an earlier entry for the same trimmed code only when its
 * period is later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Connector;
using Connector.Interfaces;

namespace OneSConnector.HRM
{
    public static partial class OneSHRM
    {

        public static IDictionary<string, EmployeeWorkSchedule> GetEmployeesWorkSchedule(IOneSConnection connection)
        {

            System.Collections.Generic.Dictionary<string, EmployeeWorkSchedule> dictionary = new System.Collections.Generic.Dictionary<string, EmployeeWorkSchedule>();

            // Выбрать is called with no filter, so the loop below visits the whole register, one
            // row per Следующий call.
            var selection = connection.Connection.РегистрыСведений.ГрафикРаботыСотрудников.Выбрать();

            while (selection.Следующий() == true)
            {

                var newSchedule = new EmployeeWorkSchedule()
                {
                    Code = selection.Сотрудник.Код?.Trim(),
                    Period = selection.Период,
                    WorkScheduleName = selection.ГрафикРаботы?.Наименование,
                    WorkCalendarName = selection.ГрафикРаботы?.ПроизводственныйКалендарь?.Наименование
                };
                string employeeCode = newSchedule.Code;
                EmployeeWorkSchedule employeeWorkSchedule;

                if (dictionary.TryGetValue(employeeCode, out employeeWorkSchedule))
                {

                    // The comparison is strictly greater, so when two rows have equal periods the
                    // one read first stays. For example, rows for one code with January and March
                    // periods leave the March row.
                    if (newSchedule.Period > employeeWorkSchedule.Period)
                        dictionary[employeeCode] = newSchedule;
                }
                else
                    dictionary.Add(employeeCode, newSchedule);
            }
            // An empty register gives an empty dictionary.
            return dictionary;
        }
    }
}
