/*
 * Resolves and holds the log directories for three named instances, read from per-user registry
 * values with placeholder tokens such as $INSTALLPATH expanded. The static constructor runs
 * LoadLogFilePaths once. That method fixes the startup directory first, because token expansion
 * reads it, then picks each directory through a chain of registry fallbacks and creates it if
 * missing. TranslatePath offers the same token expansion to callers, and the Calc methods compute
 * the next week, month or year boundary.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Bridevel.Data
{
    public static class LogFilePaths
    {
        private static string bridevel = null;
        private static string vfin = null;
        private static string vta = null;
        /// <summary>
        /// Set by LoadLogFilePaths and read through GetStartupDirectory for $STARTUPPATH; it stays
        /// null until that load runs.
        /// </summary>
        private static string g_startupDirectory = null;

        public static string defaultLogFileRootDirectory = "$INSTALLPATH";

        static LogFilePaths()
        {
            LoadLogFilePaths();
        }

        public static string BRIDEVEL
        {
            set { bridevel = value; }
            get { return bridevel; }
        }

        public static string VFIN
        {
            set { vfin = value; }
            get { return vfin; }
        }

        public static string VTA
        {
            set { vta = value; }
            get { return vta; }
        }

        /// <summary>
        /// Truncates to midnight, then adds 7 minus the DayOfWeek value, where Sunday is 0. A
        /// Wednesday at 14:30 gives midnight of the following Sunday, and a Sunday gives the Sunday
        /// a week later, never the same day.
        /// </summary>
        public static DateTime CalcNextWeekStart(DateTime time)
        {
            time = time.AddMilliseconds(-time.Millisecond);
            time = time.AddSeconds(-time.Second);
            time = time.AddMinutes(-time.Minute);
            time = time.AddHours(-time.Hour);

            DateTime nextWeekStart = time.AddDays(7 - (int)time.DayOfWeek);

            return nextWeekStart;
        }

        /// <summary>
        /// AddMonths rolls the year over, so any day in December yields the first of January in the
        /// next year; the time of day is dropped.
        /// </summary>
        public static DateTime CalcNextMonthStart(DateTime dt)
        {
            return new DateTime(dt.AddMonths(1).Year, dt.AddMonths(1).Month, 1);
        }

        public static DateTime CalcNextYearStart(DateTime dt)
        {
            return new DateTime(dt.Year + 1, 1, 1);
        }

        public static void LoadLogFilePaths()
        {
            g_startupDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Under an IIS worker process, whose app domain name contains W3SVC, the Bin subfolder
            // of the base directory becomes the startup directory when it exists.
            if (AppDomain.CurrentDomain.FriendlyName.IndexOf("W3SVC") >= 0)
            {
                string StartupPath = Path.Combine(g_startupDirectory, "Bin");
                if (Directory.Exists(StartupPath))
                    g_startupDirectory = StartupPath;
            }

            bridevel = GetLogPath("Bridevel");
            vfin = GetLogPath("Vfin");
            vta = GetLogPath("Vta");

            // Each of these three blocks falls back to the LocalPath under the Bridevel key when
            // creation fails. That path is not itself checked or created, and it may be empty.
            if (!Directory.Exists(bridevel))
            {
                try
                {
                    Directory.CreateDirectory(bridevel);
                }
                catch (Exception)
                {
                    bridevel = GetRegistryLocalPath("Bridevel");
                }
            }

            if (!Directory.Exists(vfin))
            {
                try
                {
                    Directory.CreateDirectory(vfin);
                }
                catch (Exception)
                {
                    vfin = GetRegistryLocalPath("Bridevel");
                }
            }

            if (!Directory.Exists(vta))
            {
                try
                {
                    Directory.CreateDirectory(vta);
                }
                catch (Exception)
                {
                    vta = GetRegistryLocalPath("Bridevel");
                }
            }
       }
        
        /// <summary>
        /// Tries LogFilePath, then LocalPath, then InstallPath under the instance's key, and
        /// finally the process current directory. Because GetRegistryPath seeds a missing
        /// LogFilePath with a default, the later steps only matter when that expansion comes out
        /// empty.
        /// </summary>
        private static string GetLogPath(string instanceName)
        {
            String logFileDirectory = string.Empty;

            if (logFileDirectory == null || logFileDirectory.Length == 0)
                logFileDirectory = GetRegistryLogFilePath(instanceName);
            if (logFileDirectory == null || logFileDirectory.Length == 0)
            {
                logFileDirectory = GetRegistryLocalPath(instanceName);
            }
            if (logFileDirectory == null || logFileDirectory.Length == 0)
            {
                logFileDirectory = GetRegistryInstallPath(instanceName);
            }
            if (logFileDirectory == null || logFileDirectory.Length == 0)
                logFileDirectory = Directory.GetCurrentDirectory();

            return logFileDirectory;
        }

        private static string GetRegistryLogFilePath(string registryKeyName)
        {
            return GetRegistryPath(registryKeyName, "LogFilePath");
        }

        private static string GetRegistryInstallPath(string registryKeyName)
        {
            return GetRegistryPath(registryKeyName, "InstallPath");
        }

        private static string GetRegistryLocalPath(string registryKeyName)
        {
            return GetRegistryPath(registryKeyName, "LocalPath");
        }   

        /// <summary>
        /// Each segment replaces or extends the path built so far. A token, matched
        /// case-insensitively, replaces it outright and discards earlier segments, and $LOCALPATH
        /// returns at once, ignoring later ones. A drive segment like C: gets a separator so
        /// Path.Combine treats it as a root. A leading double backslash is restored up front for
        /// UNC paths. Any segment over 1024 characters returns the input unchanged. Example:
        /// $INSTALLPATH\Logs with InstallPath D:\App gives D:\App\Logs.
        /// </summary>
        public static string TranslatePath(string registryKeyName, string inputPath)
        {
            if (inputPath.Length == 0)
                return inputPath;

            string[] arraystr = inputPath.Split(Path.DirectorySeparatorChar);

            string outputPath = (inputPath.StartsWith(@"\\")) ? @"\\" : String.Empty;

            foreach (string subPath in arraystr)
            {
                if (subPath.Length > 1024)
                    return inputPath;

                switch (subPath.ToUpper())
                {
                    case "$STARTUPPATH":
                        outputPath = GetStartupDirectory();
                        break;
                    case "$INSTALLPATH":
                        outputPath = GetRegistryPath(registryKeyName, "InstallPath");
                        break;
                    case "$LOCALPATH":
                        outputPath = GetRegistryPath(registryKeyName, "LocalPath");
                        return outputPath;
                    case "$DEVPATH":
                        outputPath = @"c:\VISUAL Development\Common\Files";
                        break;
                    default:
                        if (subPath.EndsWith(Path.VolumeSeparatorChar.ToString()))
                            outputPath = Path.Combine(outputPath, subPath + Path.DirectorySeparatorChar);
                        else
                            outputPath = Path.Combine(outputPath, subPath);
                        break;
                }

                // A trailing .. is collapsed by resolving the parent through Directory.GetParent,
                // which also turns the result into a full path.
                if (outputPath.EndsWith(".."))
                    outputPath = Directory.GetParent(outputPath + Path.DirectorySeparatorChar).FullName;
                else if (outputPath.EndsWith(".." + Path.DirectorySeparatorChar))
                    outputPath = Directory.GetParent(outputPath).FullName;

            }

            return outputPath;
        }

        /// <summary>
        /// Works like the two-argument form but resolves tokens against baseDirectory: $STARTUPPATH
        /// becomes baseDirectory and $INSTALLPATH becomes its parent. The case-sensitive Contains
        /// check sends input without either uppercase token to the registry-based overload; inside
        /// the loop, tokens are matched case-insensitively.
        /// </summary>
        public static string TranslatePath(string registryKeyName, string inputPath, string baseDirectory)
        {
            if (inputPath.Length == 0)
                return inputPath;

            if (!(inputPath.Contains("$STARTUPPATH") ||
                  inputPath.Contains("$INSTALLPATH")))
                return TranslatePath(registryKeyName, inputPath);

            string[] arraystr = inputPath.Split(Path.DirectorySeparatorChar);

            string outputPath = (inputPath.StartsWith(@"\\")) ? @"\\" : String.Empty;

            foreach (string subPath in arraystr)
            {
                if (subPath.Length > 1024)
                    return inputPath;

                switch (subPath.ToUpper())
                {
                    case "$STARTUPPATH":
                        outputPath = baseDirectory;
                        break;
                    case "$INSTALLPATH":
                        outputPath = Directory.GetParent(baseDirectory).FullName;
                        break;
                    default:
                        if (subPath.EndsWith(Path.VolumeSeparatorChar.ToString()))
                            outputPath = Path.Combine(outputPath, subPath + Path.DirectorySeparatorChar);
                        else
                            outputPath = Path.Combine(outputPath, subPath);
                        break;
                }
            }

            return outputPath;
        }

        /// <summary>
        /// Reads the value and expands its tokens. Unlike TranslatePath, tokens are appended with
        /// Path.Combine rather than replacing the path, though Combine still drops earlier parts
        /// when the token's value is rooted.
        /// </summary>
        private static string GetRegistryPath(string registryKeyName, string registryValueName)
        {
            string registryPath = GetRegistryValue(registryKeyName, registryValueName, String.Empty) as string;

            // Only LogFilePath gets a default: $INSTALLPATH\<key>\LogFiles is written back to the
            // registry and expanded, so with InstallPath D:\App the Vta key yields
            // D:\App\Vta\LogFiles. Any other missing value comes back as an empty string.
            if (registryPath.Length == 0)
            {
                if (registryValueName == "LogFilePath")
                {
                    registryPath = Path.Combine("$INSTALLPATH", registryKeyName, "LogFiles");
                    RegistryKey rkey = Registry.CurrentUser.CreateSubKey(@"Software\Dorveren Global Solutions\" + registryKeyName);
                    if (rkey != null)
                    {
                        rkey.SetValue(registryValueName, registryPath);
                        rkey.Close();
                    }
                }
                else
                    return registryPath;
            }

            string[] arraystr = registryPath.Split(Path.DirectorySeparatorChar);

            string outputPath = (registryPath.StartsWith(@"\\")) ? @"\\" : String.Empty;

            foreach (string subPath in arraystr)
            {
                if (subPath.Length > 1024)
                    return registryPath;

                switch(subPath.ToUpper())
                {
                    case "$STARTUPPATH":
                        outputPath = Path.Combine(outputPath, GetStartupDirectory());
                        break;
                    case "$INSTALLPATH":
                        // Recurses to expand InstallPath. If that value is missing, it expands to
                        // empty and Path.Combine leaves the path unchanged, giving a relative path
                        // such as Vta\LogFiles.
                        outputPath = Path.Combine(outputPath, GetRegistryPath(registryKeyName, "InstallPath"));
                        break;
                    case "$LOCALPATH":
                        outputPath = Path.Combine(outputPath, GetRegistryPath(registryKeyName, "LocalPath"));
                        break;
                    case "$DEVPATH":
                        outputPath = Path.Combine(outputPath, @"c:\VISUAL Development\Common\Files");
                        break;
                    default:
                        if (subPath.EndsWith(Path.VolumeSeparatorChar.ToString()))
                            outputPath = Path.Combine(outputPath, subPath + Path.DirectorySeparatorChar);
                        else
                            outputPath = Path.Combine(outputPath, subPath);
                        break;
                }

                if (outputPath.EndsWith(".."))
                    outputPath = Directory.GetParent(outputPath + Path.DirectorySeparatorChar).FullName;
                else if (outputPath.EndsWith(".." + Path.DirectorySeparatorChar))
                    outputPath = Directory.GetParent(outputPath).FullName;

            }

            return outputPath;
        }

        /// <summary>
        /// Looks under two vendor subkeys of HKCU\Software in turn. The first subkey that exists
        /// decides the result, and if it lacks the value, defaultValue is returned.
        /// </summary>
        private static object GetRegistryValue(string registryKeyName, string registryValueName, object defaultValue)
        {
            RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Software\Dorveren Global Solutions\" + registryKeyName);

            if (rkey != null)
            {
                object value = rkey.GetValue(registryValueName, defaultValue);
                rkey.Close();
                return value;
            }

            rkey = Registry.CurrentUser.OpenSubKey(@"Software\Peltavan Software\" + registryKeyName);

            if (rkey != null)
            {
                object value = rkey.GetValue(registryValueName, defaultValue);
                rkey.Close();
                return value;
            }

            return defaultValue;
        }

        private static string GetStartupDirectory()
        {
            return g_startupDirectory;
        }

    }
}
