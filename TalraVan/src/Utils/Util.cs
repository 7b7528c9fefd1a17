/*
 * Holds machine-wide paths, shared constants and small helpers for connections, file sources,
 * query parameters and schedule times. The static constructor creates the shared data and update
 * folders before any member of the class is first used. ParseConnectionDescription turns an ODBC
 * connection string into a ConnectionDescription by matching text in the driver name, and
 * TestConnection either passes the check on to DataConnectionHelper or pings the host of a Custom
 * URL. The file helpers resolve a single file, a directory or a directory with a wildcard mask.
 * Parsing and file-listing errors are logged through Logger and replaced with fallback values
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Connector.Client;
using TalraVan.Extensions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Odbc;
using shortid;
using shortid.Configuration;

namespace TalraVan.Utils
{
    /// <summary>
    /// The class must stay static and non-generic because it declares the ToHashSet extension
    /// method.
    /// </summary>
    public static class Util
    {
        private const string UserDataFolderName = "TalroRio";

        /// <summary>
        /// CommonApplicationData is shared by all users of the machine, so the settings, profile
        /// and update paths below are machine-wide rather than per user.
        /// </summary>
        public static readonly string UserDataFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), UserDataFolderName);

        public static readonly string SettingsFileName = Path.Combine(UserDataFolderPath, "config.txt");
        public const string EventLogName = "Lorlerex Sync";

        public const string AccountsServerUrl = "https://accounts.cloud.example/";

        public const int RuSupportFormId = 2429428;
        public const int UsSupportFormId = 13810223;

        public const string RuClusterBaseHost = "cloud.example";
        public const string UsClusterBaseHost = "s.cloud.example";

        private const string LogFolderName = "TalroRioLogs";

        /// <summary>
        /// Logs go under the current user's temp folder, unlike the settings, which sit in the
        /// shared data folder.
        /// </summary>
        public static readonly string LogFolder = Path.Combine(Path.GetTempPath(), LogFolderName);
        public static readonly string LogFileName = Path.Combine(LogFolder, "TalroRio.log");

        public const int DefaultEventId = 1000;
        public const int ADUserIntegrationEventId = 1002;
        public const int ADRoleIntegrationEventId = 1003;

        public static readonly string ProfileFileName = Path.Combine(UserDataFolderPath, "profile.xml");

        public static readonly string DefaultUpdatePath = Path.Combine(UserDataFolderPath, "updates");
        public static readonly string DefaultUpdateFilePath = Path.Combine(DefaultUpdatePath, "TalroRioSetup.msi");

        public const int SchedulerPeriodInSeconds = 5;

        public const int PreviewRowLimit = 100;

        /// <summary>
        /// If either folder cannot be created, the exception surfaces as a
        /// TypeInitializationException on this and every later use of Util.
        /// </summary>
        static Util()
        {
            if (!Directory.Exists(UserDataFolderPath)) Directory.CreateDirectory(UserDataFolderPath);
            if (!Directory.Exists(DefaultUpdatePath)) Directory.CreateDirectory(DefaultUpdatePath);
        }

        /// <summary>
        /// Custom connections are treated as URLs and only the host is pinged, with a one-second
        /// timeout; a bad URL or ping error yields false.
        /// </summary>
        public static bool TestConnection(string conn, OdbcDriver drv)
        {
            // Every non-Custom driver is checked through DataConnectionHelper, always with the
            // 32-bit platform value.
            if (drv != OdbcDriver.Custom)
                return DataConnectionHelper.CheckConnection(drv, conn, PlatformBitness.Arch32);

            try
            {
                var pingSender = new Ping();
                // A relative or malformed string makes the Uri constructor throw, and the catch
                // below turns that into false.
                var reply = pingSender.Send(new Uri(conn).Host, 1000);
                return reply?.Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to a Custom driver carrying the raw string as URL when the input is empty,
        /// has no known driver or fails to parse.
        /// </summary>
        public static ConnectionDescription ParseConnectionDescription(string connectionString)
        {
            var cn = new ConnectionDescription
            {
                Driver = OdbcDriver.Custom,
                URL = connectionString
            };
            // Null or whitespace input returns the Custom fallback without building a connection
            // string.
            if (string.IsNullOrWhiteSpace(connectionString))
                return cn;
            try
            {
                // A Driver value that matches none of the branches below leaves the Custom
                // fallback unchanged, with the raw string kept as URL.
                var constring = new OdbcConnectionStringBuilder(connectionString);
                // Order matters: "PostgreSQL" also contains "SQL", so it must be tested before the
                // generic SQL branch.
                if (constring.Driver.Contains("MySQL"))
                {
                    cn.Driver = OdbcDriver.MySql;
                    cn.DriverName = constring.Driver;
                    // Each missing key becomes an empty string here, while the Excel and CSV
                    // branches use null instead.
                    cn.SqlServer = constring.ContainsKey("Server") ? constring["Server"].ToString() : "";
                    cn.DataBase = constring.ContainsKey("Database") ? constring["Database"].ToString() : "";
                    cn.UserName = constring.ContainsKey("UID") ? constring["UID"].ToString() : "";
                    cn.Password = constring.ContainsKey("PWD") ? constring["PWD"].ToString() : "";
                }
                else if (constring.Driver.Contains("Oracle SQL Server"))
                {
                    // The Oracle branch must run before the generic SQL branch, because its driver
                    // name also contains "SQL". It fills neither SqlServer nor DriverName, and it
                    // takes the database from DataSource.
                    cn.Driver = OdbcDriver.OracleSql;

                    cn.DataBase = constring.ContainsKey("DataSource") ? constring["DataSource"].ToString() : "";
                    cn.UserName = constring.ContainsKey("Username") ? constring["Username"].ToString() : "";
                    cn.Password = constring.ContainsKey("Password") ? constring["Password"].ToString() : "";
                }
                else if (constring.Driver.Contains("PostgreSQL"))
                {
                    cn.Driver = OdbcDriver.PostgreSQL;
                    var sqlServer = constring.ContainsKey("Server") ? constring["Server"].ToString() : "";
                    var port = constring.ContainsKey("Port") ? constring["Port"].ToString() : "";

                    // The port is dropped when it is 5432, e.g. Server=db, Port=5433 gives
                    // "db:5433", while Port=5432 gives "db".
                    cn.SqlServer = string.IsNullOrWhiteSpace(port) || port == "5432" ? sqlServer : $"{sqlServer}:{port}";
                    cn.DataBase = constring.ContainsKey("Database") ? constring["Database"].ToString() : "";
                    cn.UserName = constring.ContainsKey("Uid") ? constring["Uid"].ToString() : "";
                    cn.Password = constring.ContainsKey("Pwd") ? constring["Pwd"].ToString() : "";

                }
             
                else if (constring.Driver.Contains("SQL"))
                {
                    cn.Driver = OdbcDriver.Sql;
                    cn.SqlServer = constring.ContainsKey("Server") ? constring["Server"].ToString() : "";
                    cn.DataBase = constring.ContainsKey("Database") ? constring["Database"].ToString() : "";
                    cn.UserName = constring.ContainsKey("UID") ? constring["UID"].ToString() : "";
                    cn.Password = constring.ContainsKey("PWD") ? constring["PWD"].ToString() : "";
                }

                else if (constring.Driver.Contains("Excel"))
                {
                    cn.Driver = OdbcDriver.Excel;
                    cn.ExcelFileName = constring.ContainsKey("DBQ") ? constring["DBQ"].ToString() : null;
                }
                else if (constring.Driver.Contains("Microsoft Text Driver") ||
                         constring.Driver.Contains("Microsoft Access Text Driver"))
                {
                    // For text drivers, DBQ is read as the folder and File as the file inside it.
                    cn.Driver = OdbcDriver.CSV;
                    cn.CsvFolderName = constring.ContainsKey("DBQ") ? constring["DBQ"].ToString() : null;
                    cn.CsvFileName = constring.ContainsKey("File") ? constring["File"].ToString() : null;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the description is still returned, holding whatever
                // was set before the failure.
                Logger.Error(ex);
            }

            return cn;
        }

        public static List<string> ParseParameters(string query)
        {
            var parsed = new List<string>();
            if (string.IsNullOrWhiteSpace(query))
                return parsed;
            var start = 0;
            try
            {
                // The loop ends once start becomes -1 or reaches the last character.
                while (start > -1 && start < query.Length - 1)
                {
                    var inx = query.IndexOf('@', start);
                    // An '@' at position 0 is never matched, since inx must be greater than start.
                    if (inx > start)
                        start = inx;
                    else
                        break;

                    var end = query.IndexOf(' ', start);
                    // When end is positive the token stops before the space, otherwise it runs to
                    // the end of the query.
                    var param = query.Substring(start, end > 0 ? end - start : query.Length - start);
                    // Tokens that parse as numbers or begin with a quote are skipped.
                    if (!double.TryParse(param, out var dVal))
                        if (param[0] != '"')
                            parsed.Add(param);
                    // With no space left, end is -1, which ends the loop.
                    start = end;
                }
            }
            catch (Exception ex)
            {
                // On an error, the parameters found so far are still returned.
                Logger.Error(ex);
            }

            return parsed;
        }

        public static bool SourceExists(string path)
        {
            if (path == null)
                return false;
            // Without a wildcard only the parent directory has to exist, not the file itself.
            if (path.IndexOf("*") < 0)
                return Directory.Exists(Path.GetDirectoryName(path));

            // For "C:\in\*.csv", the part checked is "C:\in\".
            SplitWildcard(path, out var unused, out var directory);
            return Directory.Exists(directory);
        }

        /// <summary>
        /// Accepts a file, a directory (top level only) or a directory plus mask; any error is
        /// logged and gives an empty list.
        /// </summary>
        public static string[] GetFiles(string path)
        {
            var files = new List<string>();
            try
            {
                if (File.Exists(path))
                    files.Add(path);
                else if (Directory.Exists(path))
                    files.AddRange(Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly));
                else
                {
                    // The last path segment is used as the mask: "C:\in\a*.txt" lists the matching
                    // files directly in "C:\in". A null directory makes GetFiles throw, which the
                    // catch turns into an empty result.
                    var dir = Path.GetDirectoryName(path);
                    var mask = Path.GetFileName(path);
                    files.AddRange(Directory.GetFiles(dir, mask, SearchOption.TopDirectoryOnly));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                files.Clear();
            }

            return files.ToArray();
        }

        /// <summary>
        /// Precondition: path must contain '*'. Otherwise IndexOf returns -1 and Substring throws.
        /// SourceExists checks this before calling.
        /// </summary>
        private static void SplitWildcard(string path, out string wildcard, out string directory_tmp)
        {
            // Cuts the path at the first '*' and keeps everything up to and including the last
            // backslash before it as the directory.
            var beforeWildcard = path.Substring(0, path.IndexOf("*"));
            var directory = beforeWildcard.LastIndexOf("\\") >= 0 ? beforeWildcard.Substring(0, beforeWildcard.LastIndexOf("\\") + 1) : beforeWildcard;
            // Example: "C:\in\a*.txt" gives directory "C:\in\" and wildcard "a*.txt". Only
            // backslashes count as separators, so a path using forward slashes keeps the whole
            // prefix as the directory.
            wildcard = path.Substring(directory.Length, path.Length - directory.Length);
            directory_tmp = directory;
        }

        /// <summary>
        /// Returns the earliest listed time later than now today, or else the earliest time
        /// tomorrow; null when no entry is a valid "H:mm" or "HH:mm".
        /// </summary>
        public static DateTime? GetNearestTime(DateTime now, List<string> timeStrings)
        {
            // Each valid time is placed on now's date, and the list is sorted. A null entry makes
            // Regex.Match throw inside GetTime.
            var times = timeStrings
                .Select(GetTime)
                .Where(x => x != null)
                .Select(m => (DateTime?)now.Date.Add(m.Value))
                .OrderBy(m => m)
                .ToList();

            if (times .Count == 0)
                return null;

            // The comparison is strict, so a time equal to now is passed over. For example, with
            // entries "9:00" and "18:30", now at 14:00 gives 18:30 today, and now at 19:00 gives
            // 9:00 tomorrow.
            var nextTime = times.FirstOrDefault(x => x > now);
            if (nextTime != null)
                return nextTime;

            // Because the list is sorted, index 0 is the earliest time, and it is moved to the
            // next day.
            DateTime? firstDate = times[0];
            return firstDate.Value.AddDays(1);
        }

        public static TimeSpan? GetTime(string timeStr)
        {
            // Accepts 0:00 to 23:59 with one- or two-digit hours and always two-digit minutes.
            var match = Regex.Match(timeStr, @"^([0-9]|0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]$");
            if (match.Success == false || !(match.Length > 0))
                return null;

            // The matched text parses directly, e.g. "9:05" gives 9 hours and 5 minutes.
            return TimeSpan.Parse(match.Value);
        }

        /// <summary>
        /// Projected values that are equal collapse into one set entry.
        /// </summary>
        public static HashSet<TV> ToHashSet<T, TV>(this IEnumerable<T> source, Func<T, TV> mod) =>
            new HashSet<TV>(source.Select(mod));

        /// <summary>
        /// Any other characters, such as slashes, are left unchanged.
        /// </summary>
        public static string EscapeFileName(string name)
        {
            // Spaces become underscores; colons and dots are removed, so "12:30 a.b" becomes
            // "1230_ab".
            return name.Replace(" ", "_").Replace(":", "").Replace(".", "");
        }

        /// <summary>
        /// Everything from the first '?' onward is dropped, so "a/b?x=1" gives "a/b". A '#'
        /// fragment with no '?' is kept, and null or empty input is returned as given.
        /// </summary>
        public static string GetUrlPath(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            int i = url.IndexOf('?');

            return i < 0
                ? url
                : url.Substring(0, i);
        }

        /// <summary>
        /// Null or empty names pass through unchanged. Because this removes the same character set
        /// that HasInvalidPathChars looks for, a stripped name always tests false there.
        /// </summary>
        public static string StripInvalidPathChars(string name)
        {
            if (!string.IsNullOrEmpty(name))
                foreach (var ch in Path.GetInvalidPathChars())
                    name = name.Replace(ch.ToString(), "");
            return name;
        }

        public static bool HasInvalidPathChars(string name)
        {
            if (!string.IsNullOrEmpty(name))
                foreach (var ch in Path.GetInvalidPathChars())
                    if (name.Contains(ch))
                        return true;
            return false;
        }

        /// <summary>
        /// Invalid path characters are removed first, and then the folder and extension are cut
        /// away, e.g. "C:\in\report.csv" gives "report".
        /// </summary>
        public static string GetFileShortName(string name)
        {
            return name != null
                ? Path.GetFileNameWithoutExtension(StripInvalidPathChars(name))
                : null;
        }

        /// <summary>
        /// A Local value of 10:00 comes back as UTC 10:00, not shifted by the time-zone offset. A
        /// null date stays null.
        /// </summary>
        public static DateTime? PrepareDateForApi(DateTime? date)
        {
            // Only relabels the kind as UTC; the clock value is not converted.
            return date == null
                ? (DateTime?)null
                : DateTime.SpecifyKind(date.Value, DateTimeKind.Utc);
        }

        public static string GenerateShortId()
        {
            // Produces an 8-character id that may contain letters, digits and special characters.
            var options = new GenerationOptions(useNumbers: true, useSpecialCharacters: true, length: 8);
            return ShortId.Generate(options);
        }
    }
}
