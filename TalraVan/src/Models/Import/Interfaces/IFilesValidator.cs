/*
 * A check run on each CSV line through the reader, then a final check tied to the CSV path.
 */
using System;
using CsvHelper;

namespace TalraVan.Models.Import.Interfaces
{
    interface IFilesValidator
    {
        void CheckLine(CsvReader reader, int line, Action<string> log);

        void CheckFiles(string csvPath, Action<string> log);
    }
}
