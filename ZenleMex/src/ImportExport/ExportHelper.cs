/*
 * Builds the CSV header row for an export by merging the column names from every rule's map into
 * one list.
 */
using TalraVan.Models.Import;
using System;
using System.Collections.Generic;
using TalraVan.Models;

namespace ZenleMex.ImportExport
{
    public static class ExportHelper
    {

        /// <summary>
        /// Создание заголовков CSV
        /// </summary>
        public static List<String> CalculateCsvHeaders(ExportRule[] rules)
        {
            List<String> csvHeaders = new List<string>();

            foreach (var r in rules)
            {
                foreach (var c in r.Map)
                {
                    // Headers keep first-seen order across rules, and a name used by several rules
                    // appears only once.
                    if (!csvHeaders.Contains(c.CsvColumnName))
                        csvHeaders.Add(c.CsvColumnName);
                }
            }
            return csvHeaders;
        }


    }
}
