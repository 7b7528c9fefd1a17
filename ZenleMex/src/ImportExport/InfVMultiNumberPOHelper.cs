/*
 * Static helpers that turn delimited text into distinct values and back, or reduce several dates
 * to one shared date. Blanks and nulls are dropped, and duplicates keep their first occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    public static class InfVMultiNumberPOHelper
    {
        public static string[] ParseNumbers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Adjacent separators leave empty entries, which are removed below; for example "A,
            // B;A" yields ["A","B"].
            var parts = text.Split(',', ';', ' ');

            var cleaned = parts
                .Select(x => x.Trim())
                .Where(m => !string.IsNullOrEmpty(m))
                .Distinct()
                .ToArray();

            // Null rather than an empty array when the text held only separators.
            return cleaned.Any() ? cleaned : null;
        }

        public static string JoinText(IEnumerable<string> items)
        {
            if (items == null)
                return null;
            var uniq = new HashSet<string>();
            // Add runs only for values not yet seen, which keeps first-seen order; empty input
            // gives "".
            var cleaned = items.Where(m => m != null && !uniq.Contains(m) && uniq.Add(m)).ToArray();
            return string.Join(", ", cleaned);
        }

        public static DateTime? JoinDates(IEnumerable<DateTime?> dates)
        {
            var cleaned = dates?.Where(m => m.HasValue).Distinct().ToArray();
            // Null when no date is set or the set dates differ.
            if (cleaned == null || cleaned.Length > 1)
                return null;
            return cleaned.FirstOrDefault();
        }

        public struct LineNoMarker
        {
            public int? LineNo { get; set; }
            public string PurchaseOrderId { get; set; }
        }

        public static LineNoMarker SplitLineNoMarker(string text)
        {
            // For "3:PO7", LineNo comes from "3" and PurchaseOrderId is "PO7"; text after a second
            // colon is ignored.
            var parts = text?.Split(':');
            if (parts != null && parts.Length != 0)
            {
                var lineNo = FormHelper.ConvertToInt(parts[0]);
                return new LineNoMarker()
                {
                    LineNo = lineNo,
                    PurchaseOrderId = parts.Length > 1 ? parts[1] : null
                };
            }
            // Null text gives a marker with both values null.
            return new LineNoMarker();
        }
    }
}
