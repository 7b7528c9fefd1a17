using System;
using Connector;
using Connector.Interfaces;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Тестовые команды для создания объектов в 1С ТОиР.
    /// </summary>
    public partial class TestCommands
    {
        /// <summary>
        /// Добавляет владельцу тестовый адрес указанного вида контактной информации и записывает объект.
        /// Если адрес этого вида уже заполнен, ничего не меняет.
        /// </summary>
        /// <param name="conn">Подключение к 1С</param>
        /// <param name="ownerRef">Ссылка (объект 1С), которому задаётся адрес КонтактнаяИнформация</param>
        /// <param name="addressKind">Ссылка (объект 1С) на вид контактной информации «Юридический адрес»</param>
        /// <param name="title">Подпись для консоли (например, «Компания» или «Структура предприятия»)</param>
        private static void TrySetLegalAddress(IOneSConnection conn, dynamic ownerRef, dynamic addressKind, string title)
        {
            try
            {
                // An empty reference has no object to fetch.
                if (OneSExtensions.IsEmptyRef(ownerRef))
                {
                    Console.WriteLine(" Тестовый юр. адрес: " + title + " — ссылка пустая, пропускаем.");
                    return;
                }

                // The address is added to the fetched object, because the reference itself cannot
                // be changed and saved.
                dynamic obj = ownerRef.ПолучитьОбъект();

                // Если адрес заданного вида уже есть — не трогаем.
                foreach (dynamic existing in (System.Collections.IEnumerable)obj.КонтактнаяИнформация)
                {
                    // Kinds are matched by their name, not by reference, so any kind with the same
                    // name counts as already filled and the method returns without writing.
                    string existingKind = (string)existing.Вид.Наименование;
                    if (existingKind == (string)addressKind.Наименование)
                    {
                        Console.WriteLine(" Тестовый юр. адрес: " + title + " — вид уже заполнен, пропускаем.");
                        return;
                    }
                }

                // This only changes the object held in memory; nothing is saved until the write
                // below runs.
                conn.Connection.УправлениеКонтактнойИнформацией.ДобавитьКонтактнуюИнформацию(obj, TestAddressJson, addressKind);
                obj.Записать();
                Console.WriteLine(" Тестовый юр. адрес записан: " + title + ".");
            }
            catch (Exception ex)
            {
                // Every failure ends here, including one from the write, and it is never rethrown,
                // so the caller carries on with the next record.
                Console.WriteLine(" Не удалось записать юр. адрес (" + title + "): " + ex.Message);
            }
        }
    }
}
