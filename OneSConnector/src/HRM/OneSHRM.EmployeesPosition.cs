/*
 * Reads each row of a 1C register through the connection's COM object and builds a map from
 * trimmed employee code to that employee's position, keeping only rows that are in effect at the
 * given moment. Rows sharing a code are merged into the first stored entry.
 */
using Connector.Interfaces;
using System;
using System.Collections.Generic;

namespace OneSConnector.HRM
{
    public static partial class OneSHRM
    {
        public static IDictionary<string, EmployeePosition> GetEmployeesPosition(IOneSConnection connection, DateTime now)
        {
            var positions = new Dictionary<string, EmployeePosition>();
            var registerData = connection.Connection.РегистрыСведений.ДанныеДляПодбораСотрудников.Выбрать();
            // Each call advances the selection cursor, and the fields read below belong to the
            // current row.
            while (registerData.Следующий() == true)
            {
                var start = (DateTime) registerData.Начало;
                var end = (DateTime) registerData.Окончание;
                var deleted = (bool) registerData.ПометкаУдаления;
                var archive = (bool) registerData.ВАрхиве;
                // Both bounds are inclusive, so a row that starts or ends exactly at now still
                // counts.
                if (!deleted && !archive && now >= start && end >= now)
                {
                    var position = new EmployeePosition
                        { Code = registerData.Сотрудник.Код?.Trim() };
                    position.PositionFullName = registerData.ДолжностьПоШтатномуРасписанию.Наименование;
                    position.Organization = registerData.Организация.Наименование;
                    position.Position = registerData.Должность.Наименование;
                    position.Department = registerData.Подразделение.Наименование;

                    // If the code is already stored, e.g. positions A then B, the entry becomes
                    // "A, B", while organization and department stay from the first row.
                    if (positions.TryGetValue(position.Code, out var existing))
                    {
                        existing.PositionFullName = $"{existing.PositionFullName}, {position.PositionFullName}";
                        existing.Position = $"{existing.Position}, {position.Position}";
                    }
                    else
                    {
                        positions[position.Code] = position;
                    }
                }
            }

            return positions;
        }
    }
}
