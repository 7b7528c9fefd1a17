/*
 * Reads the current-HR-data register of a 1C connection row by row and maps each row to an
 * Employee. When activeOnly is set, fired or archived staff are skipped. A local helper reads the
 * person's address from whichever row the cursor is on, and each included employee reference can
 * also be passed to a caller-supplied collection through its Добавить method.
 */
using Connector.Interfaces;
using OneSConnector.Tools;
using System;
using System.Collections.Generic;

namespace OneSConnector.HRM {
    public static partial class OneSHRM
    {
        public static IReadOnlyCollection<Employee> GetEmployees(IOneSConnection connection, bool activeOnly = false, dynamic collectRefsInto = null)
        {
            var result = new List<Employee>();
            // The selection is a cursor: its properties describe a row only after Следующий
            // returns true.
            var selection = connection.Connection.РегистрыСведений.ТекущиеКадровыеДанныеСотрудников.Выбрать();

            // This captures selection, so it must be called inside the loop while the cursor is on
            // the row being mapped. It returns the Представление of the first contact item whose
            // type string equals "Адрес", or null.
            string GetPersonAddress()
            {
                foreach (var item in selection.ФизическоеЛицо.КонтактнаяИнформация)
                    if (((string)connection.Connection.XMLстрока(item.Тип)).Equals("Адрес", StringComparison.OrdinalIgnoreCase))
                        return item.Представление;
                return null;
            }

            while (selection.Следующий() == true)
            {
                var firedDate = DateTimeTools.ToFilled(selection.ДатаУвольнения);

                // With activeOnly false every row passes; with it true, a row is dropped if it has
                // a fire date or is archived.
                if (!(activeOnly && firedDate != null))
                {
                    var archived = ((bool)selection.Сотрудник.ВАрхиве) ;
                    if (activeOnly & archived)
                        continue;
                    // Only rows that pass both filters are added here.
                    if (collectRefsInto != null)
                        collectRefsInto.Добавить(selection.Сотрудник);
                    var emp = new Employee
                    {
                        FireDate = firedDate,
                        IsArchived = archived ,
                        Code = selection.Сотрудник.Код,
                        Name = selection.Сотрудник.Наименование,
                        FirstName = selection.ФизическоеЛицо.Имя,
                        LastName = selection.ФизическоеЛицо.Фамилия,
                        MiddleName = selection.ФизическоеЛицо.Отчество,
                        Birthday = DateTimeTools.ToFilled(selection.ФизическоеЛицо.ДатаРождения),
                        SNILS = selection.ФизическоеЛицо.СтраховойНомерПФР,
                        INN = selection.ФизическоеЛицо.ИНН,
                        Organization = selection.ТекущаяОрганизация.Наименование,
                        Department = selection.ТекущееПодразделение.Наименование,
                        Position = selection.ТекущаяДолжность.Наименование,
                        IsMainWorkplace = selection.ОсновноеРабочееМестоВОрганизации,
                        IsContract = selection.ОформленПоТрудовомуДоговору,
                        HireDate = selection.ДатаПриема,
                    };
                    // A null code stays null.
                    emp.Code = emp.Code?.Trim();
                    emp.RegistrationAddress = GetPersonAddress();
                    result.Add(emp);
                }
            }
            // An empty register yields an empty list, not null.
            return result;
        }

    }
}
