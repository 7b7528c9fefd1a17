/*
 * Counts the unmarked issued invoices whose base document is a given act by scanning every such
 * document through the 1C connection, and prints labelled values so that a failing read shows its
 * error instead of stopping the run.
 */
using System;
using Connector.Interfaces;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Вспомогательные команды для отладки коннектора.
    /// </summary>
    public partial class TestCommands
    {
        /// <summary>
        /// Считает не помеченные на удаление Счета-фактуры выданные, ссылающиеся на этот акт
        /// через поле ДокументОснование.
        /// </summary>
        private static int CountActiveInvoicesForAct(IOneSConnection conn, dynamic actRef)
        {
            // The act's identifier is converted to a string once, so that each invoice's base can
            // be compared with plain string equality.
            string guid = (string)conn.Connection.Строка(conn.Connection.УникальныйИдентификатор(actRef));
            dynamic docsMgr = conn.Connection.Документы.СчетФактураВыданный;
            dynamic sel = docsMgr.Выбрать();
            int count = 0;
            // The loop reads every issued invoice, so its cost grows with the total number of
            // invoices.
            while ((bool)sel.Следующий())
            {
                if ((bool)sel.ПометкаУдаления) continue;
                dynamic baseDocProp = sel.ДокументОснование;
                // An empty base reference is skipped before its identifier is requested.
                dynamic isFilledBase = !OneSExtensions.IsEmptyRef(baseDocProp);
                if (isFilledBase && (string)conn.Connection.Строка(conn.Connection.УникальныйИдентификатор(baseDocProp)) == guid) count++;
            }
            return count;
        }

        private static void SafePrint(string label, Func<string> getter)
        {
            // The getter is called inside the try, so any exception it throws prints the exception
            // type and message.
            try { Console.WriteLine($"{label} '{getter()}'"); }
            catch (Exception ex) { Console.WriteLine($"{label} <недоступно: {ex.GetType().Name}: {ex.Message}>"); }
        }
    }
}
