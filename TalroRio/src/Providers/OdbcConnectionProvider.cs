/*
 * Checks whether an Excel file can be opened through ODBC and builds ODBC connection strings for
 * Excel and CSV sources. TestForExcel validates the path first, then builds the Excel connection
 * string and asks DataConnectionHelper to try it for the given bitness. Every failure is collected
 * into a TestResult instead of being thrown, so callers read Success and ErrorDescription.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using Connector.Client;
using TalraVan.Odbc;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalroRio.Providers
{
    public static class OdbcConnectionProvider
    {
        private const string MicrosoftAccessDatabaseEngineLink = "https://www.microsoft.com/en-us/download/details.aspx?id=54920";
        public const string ExcelOdbcDriverName = "Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)";
        public const string CsvOdbcDriverNameX86 = "Microsoft Text Driver (*.txt; *.csv)";
        public const string CsvOdbcDriverNameX64 = "Microsoft Access Text Driver (*.txt, *.csv)";

        /// <summary>
        /// Each precondition throws with a localized message, and the catch below turns it into an
        /// entry in Errors, so at most one validation message is recorded before the driver check.
        /// </summary>
        public static TestResult TestForExcel(string fileName, PlatformBitness platformBitness)
        {
            var retval = new TestResult();
            try
            {
                if (string.IsNullOrWhiteSpace(fileName)) throw new Exception(SyncText.OdbcFileNameIsEmpty);
                if (!File.Exists(fileName)) throw new Exception(string.Format(SyncText.OdbcFileNotExists, fileName));
                // Paths on mapped network drive letters are rejected before any connection is
                // attempted, and the message names the drive root.
                if (TalraVan.Utils.DriveHelper.IsNetworkLetteredDrive(fileName)) throw new Exception(string.Format(SyncText.UsedNetworkLetteredDrive, TalraVan.Utils.DriveHelper.GetRoot(fileName)));
                var connectionString = ConnectionStringForExcel(fileName);
                // A failed connection is reported as a missing driver, with the download page
                // added both as an error line and as the link to open.
                if (!DataConnectionHelper.CheckConnection(OdbcDriver.ExcelDriver, connectionString, platformBitness))
                {
                    // The "_X64" suffix follows the running process (8-byte pointers), not the
                    // platformBitness argument.
                    retval.Errors.Add(string.Format(SyncText.OdbcExcelDriverNotInstalled, IntPtr.Size == 8 ? "_X64" : ""));
                    retval.Errors.Add(MicrosoftAccessDatabaseEngineLink);
                    retval.NavigateLink = MicrosoftAccessDatabaseEngineLink;
                }
            }
            catch (Exception e)
            {
                retval.Errors.Add(e.Message);
            }
            return retval;
        }

        public static string ConnectionStringForExcel(string fileName)
        {
            var ext = Path.GetExtension(fileName);
            var connectionStringBuilder = new OdbcConnectionStringBuilder();
            connectionStringBuilder.Driver = ExcelOdbcDriverName;
            connectionStringBuilder.Add("DBQ", fileName);
            connectionStringBuilder.Add("ReadOnly", 0);
            // The Format value is the extension without its dot: "report.xlsx" gives "xlsx", and a
            // file with no extension gives an empty string.
            connectionStringBuilder.Add("Format", ext.Length < 2 ? "" : ext.Substring(1));
            return connectionStringBuilder.ConnectionString;
        }

        public static string ConnectionStringForCsv(string folderName, string fileName, PlatformBitness platformBitness)
        {
            var connectionStringBuilder = new OdbcConnectionStringBuilder();
            // The x64 and x86 text drivers are registered under different names, so the name must
            // match the requested bitness.
            connectionStringBuilder.Driver = platformBitness == PlatformBitness.x64 ? CsvOdbcDriverNameX64 : CsvOdbcDriverNameX86;
            // DBQ holds the folder for the text driver, and the file inside it is passed
            // separately under File.
            connectionStringBuilder.Add("DBQ", folderName);
            connectionStringBuilder.Add("Extensions", "asc,csv,tab,txt");
            connectionStringBuilder.Add("File", fileName);
            connectionStringBuilder.Add("MAXSCANROWS", 0);
            return connectionStringBuilder.ConnectionString;
        }

        public class TestResult
        {
            public TestResult()
            {
                Errors = new List<string>();
            }

            public List<string> Errors { get; private set; }

            public string NavigateLink { get; set; }

            /// <summary>
            /// True only while no error has been added.
            /// </summary>
            public bool Success
            {
                get { return Errors.Count == 0; }
            }

            public string ErrorDescription
            {
                // All errors joined one per line, or an empty string when there are none.
                get { return string.Join(Environment.NewLine, Errors); }
            }
        }
    }
}
