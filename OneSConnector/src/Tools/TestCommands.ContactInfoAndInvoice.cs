/*
 * Console test helpers: one prints a contractor's name and every contact-information row, then
 * reports whether a current legal address exists and is usable; the other sends a fixed vendor
 * invoice request and prints its number on success.
 */
#region

using System;
using Connector.Interfaces;

#endregion

namespace OneSConnector.Tools
{
    public partial class TestCommands
    {
        private static void PrintContactInfo(IOneSConnection conn, dynamic contractor)
        {
            SafePrint(" [Наименование]", () => (string)contractor.Наименование);

            // The counter numbers each printed row and, after the loop, tells an empty contact
            // table apart from a filled one.
            int i = 0;
            foreach (dynamic row in contractor.КонтактнаяИнформация)
            {
                i++;
                Console.WriteLine($" #{i}");
                SafePrint("  [Вид]", () => (string)row.Вид.Наименование);
                SafePrint("  [Представление]", () => (string)row.Представление);
                SafePrint("  [Значение]", () => (string)row.Значение);
                SafePrint("  [ЗначенияПолей]", () => (string)row.ЗначенияПолей);
                SafePrint("  [ДействуетС]", () => ((DateTime)row.ДействуетС).ToString("dd.MM.yyyy"));
            }
            if (i == 0) Console.WriteLine(" Контактной информации нет.");

            // A null result means no current legal address row; otherwise IsBroken chooses between
            // the two status texts.
            dynamic addrContact = ContractorLegalAddress.FindCurrentRow(conn, contractor);
            string addressLine = addrContact == null
                ? " Юр. адрес: НЕТ — ЭДО XML упадет на адресе покупателя."
                : " Юр. адрес: " + (ContractorLegalAddress.IsBroken(addrContact) ? "БИТЫЙ (нет текста для ЭДО)" : "ок") + ".";
            Console.WriteLine(addressLine);
        }

        private void TestInvoice(OneSDataFile dataFile)
        {
            var invoice = new CreateVendorInvoiceParams
            {
                ContractorId = "99-013056",
                Description  = "some description",
                Total        = 100.00M
            };

            CreateVendorInvoiceResult result = providerService.CreateVendorInvoice(dataFile, invoice);
            // The invoice number is printed only when CheckSuccess returns true.
            if (CheckSuccess(result, null))
            {
                Console.WriteLine("InvoiceNumber: " + result.InvoiceNumber);
            }
        }
    }
}
