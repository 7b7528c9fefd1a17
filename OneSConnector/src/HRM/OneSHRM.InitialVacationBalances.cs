/*
 * Walks every record of a register selected through the connection's late-bound object and copies
 * each one's fields into a VacationBalance, returning the list.
 */
using System;
using System.Collections.Generic;
using Connector.Interfaces;

namespace OneSConnector.HRM
{
    public static partial class OneSHRM
    {
        public static IReadOnlyCollection<VacationBalance> GetInitialVacationBalances(IOneSConnection connection)
        {
            List<VacationBalance> initialVacationBalances = new List<VacationBalance>();
            // The selection is dynamic, so these member names are resolved only at run time, and a
            // wrong one throws when reached rather than at compile time.
            dynamic selection = connection.Connection.РегистрыСведений.НачальныеОстаткиОтпусков.Выбрать();
            // The loop runs while this call returns true; if the first call does not, an empty
            // list is returned.
            while (selection.Следующий() == true)
            {
                VacationBalance initialVacationBalance = new VacationBalance
                {
                    Code = selection.Сотрудник.Код,
                    Name = selection.Сотрудник.Наименование,
                    Date = selection.ДатаОстатка,
                    BeginWorkYear = selection.РабочийГодНачало,
                    EndWorkYear = selection.РабочийГодОкончание,
                    DaysCount = selection.КоличествоДней,
                };
                // Trimming removes surrounding spaces from the stored code, and the
                // null-conditional call leaves a null code as null.
                initialVacationBalance.Code = initialVacationBalance.Code?.Trim();

                initialVacationBalances.Add(initialVacationBalance);
            }

            return initialVacationBalances;
        }
    }
}
