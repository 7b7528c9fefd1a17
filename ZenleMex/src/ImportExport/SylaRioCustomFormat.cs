/*
 * Turns pipe-delimited key strings into output values. ChargesGlCode picks the first non-blank of
 * the first two parts, Minus subtracts two parsed numbers and formats the difference, and
 * MapCompanyCode and MapGlCode look keys up in two fixed tables. For a non-null key, each helper
 * returns an empty string instead of throwing when the key has the wrong shape or is missing from
 * a table. The two tables are static readonly, so they are built once when the class is first used
 * and every lookup shares them. GlCodeMap keys join a two-digit code, a pipe and a label, and they
 * use the same two-digit codes that key CompanyCodeMap.
 */
using System;
using System.Collections.Generic;

namespace ZenleMex.ImportExport
{
    static class SylaRioCustomFormat
    {
        /// <summary>
        /// Returns the first part unless it is empty or whitespace, and then returns the second
        /// part, which may itself be blank. Parts after the second are ignored. For example,
        /// "A|B|C" gives "A", " |B" gives "B", and a key with no pipe gives "".
        /// </summary>
        public static string ChargesGlCode(string key)
        {
            // Split keeps empty parts, so "|B" yields two elements and the first one is empty.
            string[] vals = key.Split('|');

            // A single-part key such as "A" yields "" even though "A" is not blank.
            if (vals.Length > 1)
            {
                return (string.IsNullOrWhiteSpace(vals[0]) ? vals[1] : vals[0]);
            }

            return "";
        }

        /// <summary>
        /// Needs exactly two numeric parts and returns their difference, first minus second, as
        /// fixed-point text. The "F" format uses the culture's default number of decimal digits,
        /// which is two in en-US, so "10.5|3" gives "7.50" and "3|10" gives "-7.00".
        /// </summary>
        public static string Minus(string key)
        {
            double a, b;

            string[] vals = key.Split('|');

            // Keys with three or more parts, such as "1|2|3", and keys with one part are rejected
            // whole; no part of them is used.
            if (vals.Length != 2)
            {
                return "";
			}
            // TryParse uses the current culture, so whether "1,5" parses, and as what value,
            // depends on the culture's separators.
            if (!double.TryParse(vals[0], out a))
            {
                return "";
            }
            if (!double.TryParse(vals[1], out b))
            {
                return "";
            }
            return string.Format("{0:F}", a - b);
        }

        /// <summary>
        /// Looks up the whole key with the default case-sensitive comparer, so "1" does not match
        /// "01". A null key makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static string MapCompanyCode(string key)
        {
            return (CompanyCodeMap.ContainsKey(key) ? CompanyCodeMap[key] : "");
        }

        /// <summary>
        /// The key must be the full composite, such as "03|Deposit", which gives "1041-00". Some
        /// entries map to "" on purpose, such as "06|AE", so an empty result does not show whether
        /// the key was missing or was mapped to empty.
        /// </summary>
        public static string MapGlCode(string key)
        {
            return (GlCodeMap.ContainsKey(key) ? GlCodeMap[key] : "");
        }

        /// <summary>
        /// Codes 01 to 22 that appear here map to "SDA", and codes 23 to 29, 51 to 56 and 71 to 74
        /// map to "MHR". Codes not listed, such as 04 or 11, return "".
        /// </summary>
        static readonly Dictionary<string, string> CompanyCodeMap = new Dictionary<string, string>()
        {
            { "01", "SDA" }, { "02", "SDA" }, { "03", "SDA" }, { "05", "SDA" }, { "06", "SDA" }, { "07", "SDA" }, { "09", "SDA" }, { "10", "SDA" }, { "15", "SDA" }, { "16", "SDA" }, { "17", "SDA" }, { "18", "SDA" }, { "19", "SDA" }, { "20", "SDA" }, { "21", "SDA" }, { "22", "SDA" },
            { "23", "MHR" }, { "24", "MHR" }, { "25", "MHR" }, { "26", "MHR" }, { "27", "MHR" }, { "28", "MHR" }, { "29", "MHR" }, { "51", "MHR" }, { "52", "MHR" }, { "53", "MHR" }, { "54", "MHR" }, { "55", "MHR" }, { "56", "MHR" }, { "71", "MHR" }, { "72", "MHR" }, { "73", "MHR" }, { "74", "MHR" }
        };

        /// <summary>
        /// Holds one entry for each listed code under each of eight case-sensitive labels: Deposit,
        /// MC/V/D, AE, Debit, CC1, WEX, FLEX and EC. The initializer calls Add, so a repeated key
        /// would throw when the type is initialized, on first use of the class.
        /// </summary>
        static readonly Dictionary<string, string> GlCodeMap = new Dictionary<string, string>()
        {
            { "01|Deposit", "1050-00" }, { "02|Deposit", "1050-00" }, { "03|Deposit", "1041-00" }, { "05|Deposit", "1050-00" }, { "06|Deposit", "1050-00" }, { "07|Deposit", "1050-00" }, { "09|Deposit", "1050-00" }, { "10|Deposit", "1050-00" }, { "15|Deposit", "1041-00" }, { "16|Deposit", "1050-00" }, { "17|Deposit", "1050-00" }, { "18|Deposit", "1050-00" }, { "19|Deposit", "1050-00" }, { "20|Deposit", "1050-00" }, { "21|Deposit", "1050-00" }, { "22|Deposit", "1050-00" },
            { "23|Deposit", "1030-00" }, { "24|Deposit", "1030-00" }, { "25|Deposit", "1030-00" }, { "26|Deposit", "1030-00" }, { "27|Deposit", "1030-00" }, { "28|Deposit", "1030-00" }, { "29|Deposit", "1030-00" }, { "51|Deposit", "1060-00" }, { "52|Deposit", "1060-00" }, { "53|Deposit", "1060-00" }, { "54|Deposit", "1060-00" }, { "55|Deposit", "1060-00" }, { "56|Deposit", "1060-00" }, { "71|Deposit", "1060-00" }, { "72|Deposit", "1060-00" }, { "73|Deposit", "1060-00" }, { "74|Deposit", "1060-00" },

            { "01|MC/V/D", "1021-00" }, { "02|MC/V/D", "1021-00" }, { "03|MC/V/D", "1021-00" }, { "05|MC/V/D", "1021-00" }, { "06|MC/V/D", "" }, { "07|MC/V/D", "1021-00" }, { "09|MC/V/D", "1021-00" }, { "10|MC/V/D", "1021-00" }, { "15|MC/V/D", "1021-00" }, { "16|MC/V/D", "1021-00" }, { "17|MC/V/D", "1021-00" }, { "18|MC/V/D", "1021-00" }, { "19|MC/V/D", "1021-00" }, { "20|MC/V/D", "1021-00" }, { "21|MC/V/D", "1021-00" }, { "22|MC/V/D", "1021-00" },
            { "23|MC/V/D", "1041-00" }, { "24|MC/V/D", "1041-00" }, { "25|MC/V/D", "1041-00" }, { "26|MC/V/D", "1041-00" }, { "27|MC/V/D", "1041-00" }, { "28|MC/V/D", "1041-00" }, { "29|MC/V/D", "1041-00" }, { "51|MC/V/D", "1041-00" }, { "52|MC/V/D", "1041-00" }, { "53|MC/V/D", "1041-00" }, { "54|MC/V/D", "1041-00" }, { "55|MC/V/D", "1041-00" }, { "56|MC/V/D", "1041-00" }, { "71|MC/V/D", "1041-00" }, { "72|MC/V/D", "1041-00" }, { "73|MC/V/D", "1041-00" }, { "74|MC/V/D", "1041-00" },

            { "01|AE", "1023-00" }, { "02|AE", "1023-00" }, { "03|AE", "1023-00" }, { "05|AE", "1023-00" }, { "06|AE", "" }, { "07|AE", "1023-00" }, { "09|AE", "1023-00" }, { "10|AE", "1023-00" }, { "15|AE", "1023-00" }, { "16|AE", "1054-00" }, { "17|AE", "1054-00" }, { "18|AE", "1054-00" }, { "19|AE", "1054-00" }, { "20|AE", "1054-00" }, { "21|AE", "1054-00" }, { "22|AE", "1054-00" },
            { "23|AE", "1033-00" }, { "24|AE", "1033-00" }, { "25|AE", "1033-00" }, { "26|AE", "1043-00" }, { "27|AE", "1043-00" }, { "28|AE", "1043-00" }, { "29|AE", "1043-00" }, { "51|AE", "1063-00" }, { "52|AE", "1063-00" }, { "53|AE", "1043-00" }, { "54|AE", "1043-00" }, { "55|AE", "1043-00" }, { "56|AE", "1041-00" }, { "71|AE", "1043-00" }, { "72|AE", "1043-00" }, { "73|AE", "1043-00" }, { "74|AE", "1041-00" },

            { "01|Debit", "1021-00" }, { "02|Debit", "1021-00" }, { "03|Debit", "1021-00" }, { "05|Debit", "1021-00" }, { "06|Debit", "" }, { "07|Debit", "1021-00" }, { "09|Debit", "1021-00" }, { "10|Debit", "1021-00" }, { "15|Debit", "1021-00" }, { "16|Debit", "1021-00" }, { "17|Debit", "1021-00" }, { "18|Debit", "1021-00" }, { "19|Debit", "1021-00" }, { "20|Debit", "1021-00" }, { "21|Debit", "1021-00" }, { "22|Debit", "1021-00" },
            { "23|Debit", "1041-00" }, { "24|Debit", "1041-00" }, { "25|Debit", "1041-00" }, { "26|Debit", "1041-00" }, { "27|Debit", "1041-00" }, { "28|Debit", "1041-00" }, { "29|Debit", "1041-00" }, { "51|Debit", "1041-00" }, { "52|Debit", "1041-00" }, { "53|Debit", "1041-00" }, { "54|Debit", "1041-00" }, { "55|Debit", "1041-00" }, { "56|Debit", "1041-00" }, { "71|Debit", "1041-00" }, { "72|Debit", "1041-00" }, { "73|Debit", "1041-00" }, { "74|Debit", "1041-00" },

            { "01|CC1", "1026-00" }, { "02|CC1", "1026-00" }, { "03|CC1", "1026-00" }, { "05|CC1", "1026-00" }, { "06|CC1", "" }, { "07|CC1", "1026-00" }, { "09|CC1", "1026-00" }, { "10|CC1", "1026-00" }, { "15|CC1", "" }, { "16|CC1", "1056-00" }, { "17|CC1", "1056-00" }, { "18|CC1", "1056-00" }, { "19|CC1", "1056-00" }, { "20|CC1", "1056-00" }, { "21|CC1", "1056-00" }, { "22|CC1", "1056-00" },
            { "23|CC1", "1035-00" }, { "24|CC1", "1035-00" }, { "25|CC1", "1035-00" }, { "26|CC1", "1045-00" }, { "27|CC1", "1045-00" }, { "28|CC1", "1045-00" }, { "29|CC1", "1045-00" }, { "51|CC1", "1065-00" }, { "52|CC1", "1065-00" }, { "53|CC1", "1045-00" }, { "54|CC1", "1045-00" }, { "55|CC1", "1045-00" }, { "56|CC1", "1045-00" }, { "71|CC1", "1045-00" }, { "72|CC1", "1045-00" }, { "73|CC1", "1045-00" }, { "74|CC1", "1045-00" },

            { "01|WEX", "1024-00" }, { "02|WEX", "1024-00" }, { "03|WEX", "1024-00" }, { "05|WEX", "1024-00" }, { "06|WEX", "1024-00" }, { "07|WEX", "1024-00" }, { "09|WEX", "1024-00" }, { "10|WEX", "1024-00" }, { "15|WEX", "1024-00" }, { "16|WEX", "1024-00" }, { "17|WEX", "1024-00" }, { "18|WEX", "1024-00" }, { "19|WEX", "1024-00" }, { "20|WEX", "1024-00" }, { "21|WEX", "1024-00" }, { "22|WEX", "1024-00" },
            { "23|WEX", "1044-00" }, { "24|WEX", "1044-00" }, { "25|WEX", "1044-00" }, { "26|WEX", "1044-00" }, { "27|WEX", "1044-00" }, { "28|WEX", "1044-00" }, { "29|WEX", "1044-00" }, { "51|WEX", "1044-00" }, { "52|WEX", "1044-00" }, { "53|WEX", "1044-00" }, { "54|WEX", "1044-00" }, { "55|WEX", "1044-00" }, { "56|WEX", "1044-00" }, { "71|WEX", "1044-00" }, { "72|WEX", "1044-00" }, { "73|WEX", "1044-00" }, { "74|WEX", "1044-00" },

            { "01|FLEX", "1022-00" }, { "02|FLEX", "1022-00" }, { "03|FLEX", "1022-00" }, { "05|FLEX", "1022-00" }, { "06|FLEX", "1022-00" }, { "07|FLEX", "1022-00" }, { "09|FLEX", "1022-00" }, { "10|FLEX", "1022-00" }, { "15|FLEX", "1022-00" }, { "16|FLEX", "1022-00" }, { "17|FLEX", "1022-00" }, { "18|FLEX", "1022-00" }, { "19|FLEX", "1022-00" }, { "20|FLEX", "1022-00" }, { "21|FLEX", "1022-00" }, { "22|FLEX", "1022-00" },
            { "23|FLEX", "1042-00" }, { "24|FLEX", "1042-00" }, { "25|FLEX", "1042-00" }, { "26|FLEX", "1042-00" }, { "27|FLEX", "1042-00" }, { "28|FLEX", "1042-00" }, { "29|FLEX", "1042-00" }, { "51|FLEX", "1042-00" }, { "52|FLEX", "1042-00" }, { "53|FLEX", "1042-00" }, { "54|FLEX", "1042-00" }, { "55|FLEX", "1042-00" }, { "56|FLEX", "1042-00" }, { "71|FLEX", "1042-00" }, { "72|FLEX", "1042-00" }, { "73|FLEX", "1042-00" }, { "74|FLEX", "1042-00" },

            { "01|EC", "1029-00" }, { "02|EC", "1029-00" }, { "03|EC", "1029-00" }, { "05|EC", "1029-00" }, { "06|EC", "" }, { "07|EC", "1029-00" }, { "09|EC", "1029-00" }, { "10|EC", "1029-00" }, { "15|EC", "" }, { "16|EC", "1029-00" }, { "17|EC", "1029-00" }, { "18|EC", "1029-00" }, { "19|EC", "1029-00" }, { "20|EC", "1029-00" }, { "21|EC", "1029-00" }, { "22|EC", "1029-00" },
            { "23|EC", "1048-00" }, { "24|EC", "1048-00" }, { "25|EC", "1048-00" }, { "26|EC", "1048-00" }, { "27|EC", "1048-00" }, { "28|EC", "1048-00" }, { "29|EC", "1048-00" }, { "51|EC", "1048-00" }, { "52|EC", "1048-00" }, { "53|EC", "1048-00" }, { "54|EC", "1048-00" }, { "55|EC", "1048-00" }, { "56|EC", "1048-00" }, { "71|EC", "1048-00" }, { "72|EC", "1048-00" }, { "73|EC", "1048-00" }, { "74|EC", "1048-00" }
        };
    }
}
