using Connector.Interfaces;
using System;
using System.Collections.Generic;

namespace OneSConnector.HRM
{
    public static partial class OneSHRM
    {
        /// <summary>
        /// Returns one entry per trimmed employee code; the date filter includes both the start and
        /// end boundaries, so a record whose start or end equals now counts as in effect.
        /// </summary>
        public static IDictionary<string, EmployeePosition> GetEmployeesPosition(IOneSConnection connection, DateTime now)
        {
            var employees = new Dictionary<string, EmployeePosition>();
            var registerData = connection.Connection.РегистрыСведений.ДанныеДляПодбораСотрудников.Выбрать();
            while (registerData.Следующий() == true)
            {
                var start = (DateTime) registerData.Начало;
                var end = (DateTime) registerData.Окончание;
                var deleted = (bool) registerData.ПометкаУдаления;
                var archive = (bool) registerData.ВАрхиве;
                if (!deleted && !archive && now >= start && end >= now)
                {
                    var employee = new EmployeePosition
                        { Code = registerData.Сотрудник.Код?.Trim() };
                    employee.PositionFullName = registerData.ДолжностьПоШтатномуРасписанию.Наименование;
                    employee.Organization = registerData.Организация.Наименование;
                    employee.Position = registerData.Должность.Наименование;
                    employee.Department = registerData.Подразделение.Наименование;

                    // When a code repeats, only the position names are appended to the first
                    // entry; its organization and department stay as first read.
                    if (employees.TryGetValue(employee.Code, out var emp))
                    {
                        // Joined in register order, e.g. "Engineer" then "Lead" gives "Engineer,
                        // Lead".
                        emp.PositionFullName = $"{emp.PositionFullName}, {employee.PositionFullName}";
                        emp.Position = $"{emp.Position}, {employee.Position}";
                    }
                    else
                    {
                        employees[employee.Code] = employee;
                    }
                }
            }

            return employees;
        }
    }
}
