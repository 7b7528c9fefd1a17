/*
 * Helpers for the OneS integration. To pick the platform bitness, the code looks up a known COM
 * connector in the registry, finds the DLL registered for its CLSID and reads that file's PE
 * header for its machine type. It also resolves the export's OneS data source from the shared sync
 * container, abandoning the job when none is found, and persists status changes through the same
 * container manager. It also builds export error text and maps tax percentages to OneS tax codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;
using Microsoft.Win32;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Resources;
using ZenleMex.Sync;
using DataColumn = System.Data.DataColumn;

namespace ZenleMex
{
    public static class OneSHelper
    {
        /// <summary>
        /// Pairs a COM ProgID with the registry views in which its CLSID registration is looked up.
        /// </summary>
        private class WellknowCOMConnector
        {
            public string Name { get; private set; }
            public RegistryView[] RegistryViews { get; private set; }

            public WellknowCOMConnector(string name, RegistryView[] registryViews)
            {
                Name = name;
                RegistryViews = registryViews;
            }
        }

        /// <summary>
        /// Values are the COFF Machine field codes of the PE format, for example 34404 (0x8664) for
        /// AMD64 and 332 (0x14C) for I386.
        /// </summary>
        private enum MachineType : ushort
        {
            IMAGE_FILE_MACHINE_UNKNOWN = 0,
            IMAGE_FILE_MACHINE_AM33 = 467,
            IMAGE_FILE_MACHINE_AMD64 = 34404,
            IMAGE_FILE_MACHINE_ARM = 448,
            IMAGE_FILE_MACHINE_EBC = 3772,
            IMAGE_FILE_MACHINE_I386 = 332,
            IMAGE_FILE_MACHINE_IA64 = 512,
            IMAGE_FILE_MACHINE_M32R = 36929,
            IMAGE_FILE_MACHINE_MIPS16 = 614,
            IMAGE_FILE_MACHINE_MIPSFPU = 870,
            IMAGE_FILE_MACHINE_MIPSFPU16 = 1126,
            IMAGE_FILE_MACHINE_POWERPC = 496,
            IMAGE_FILE_MACHINE_POWERPCFP = 497,
            IMAGE_FILE_MACHINE_R4000 = 358,
            IMAGE_FILE_MACHINE_SH3 = 418,
            IMAGE_FILE_MACHINE_SH3DSP = 419,
            IMAGE_FILE_MACHINE_SH4 = 422,
            IMAGE_FILE_MACHINE_SH5 = 424,
            IMAGE_FILE_MACHINE_THUMB = 450,
            IMAGE_FILE_MACHINE_WCEMIPSV2 = 361
        }

        /// <summary>
        /// Searched in array order, and the first connector that resolves to a DLL wins. The first
        /// two are looked up in both the 32-bit and 64-bit views, and the rest only in the 32-bit
        /// view.
        /// </summary>
        private static readonly WellknowCOMConnector[] WellknowConnectors = new[]
        {
            new WellknowCOMConnector("V85.COMConnector", new[] { RegistryView.Registry32, RegistryView.Registry64 }),
            new WellknowCOMConnector("V83.COMConnector", new[] { RegistryView.Registry32, RegistryView.Registry64 }),
            new WellknowCOMConnector("V82.COMConnector", new[] { RegistryView.Registry32 }),
            new WellknowCOMConnector("V81.COMConnector", new[] { RegistryView.Registry32 }),
            new WellknowCOMConnector("V8.COMConnector", new[] { RegistryView.Registry32 })
        };

        /// <summary>
        /// On a 64-bit OS, the bitness follows the registered connector DLL. If no DLL is found, or
        /// its machine type is not one that is recognised, x86 is assumed. A 32-bit OS always
        /// yields x86.
        /// </summary>
        public static PlatformBitness GetOneSPlatform()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                var path = GetWellknowCOMConnectorPath();
                Logger.Error("Use 1C communication dll '" + (path ?? "(not found)") + "'.");

                return GetModulePlatform(path) ?? PlatformBitness.BitnessX86;
            }
            
            return PlatformBitness.BitnessX86;
        }

        /// <summary>
        /// The ProgID key's CLSID subkey holds the class id as its default value. Any registry
        /// error for one connector is swallowed, so the search moves on to the next one. The method
        /// returns null when none resolves.
        /// </summary>
        private static string GetWellknowCOMConnectorPath()
        {
            foreach (var wellknowConnector in WellknowConnectors)
            {
                try
                {
                    string clsid = null;
                    using (var registry = Registry.ClassesRoot.OpenSubKey(wellknowConnector.Name))
                    {
                        using (var clsidKey = registry?.OpenSubKey("CLSID"))
                            clsid = clsidKey?.GetValue("")?.ToString();
                    }

                    if (clsid != null)
                    {
                        // The 32-bit view is tried before the 64-bit one for connectors listed
                        // with both, so a 32-bit registration takes precedence.
                        foreach (var registryView in wellknowConnector.RegistryViews)
                        {
                            var dllPath = GetDllPathForCLSID(clsid, registryView);
                            if (dllPath != null)
                                return dllPath;
                        }

                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the default value of CLSID\{clsid}\InprocServer32 under HKEY_CLASSES_ROOT in the
        /// requested view. A missing key at any level yields null through the null-conditional
        /// chain.
        /// </summary>
        private static string GetDllPathForCLSID(string clsid, RegistryView registryView)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView))
                using (var clsidKey = baseKey?.OpenSubKey("CLSID"))
                using (var classKey = clsidKey?.OpenSubKey(clsid))
                using (var inprocServerKey = classKey?.OpenSubKey("InprocServer32"))
                    return inprocServerKey?.GetValue("")?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// IA64 and AMD64 map to x64 and I386 maps to x86. Any other machine type, an unreadable
        /// file or a bad header gives null, which leaves the caller to decide on a default.
        /// </summary>
        private static PlatformBitness? GetModulePlatform(string path)
        {
            if (path == null)
                return null;

            try
            {
                var machineType = GetDllMachineType(path);

                switch (machineType)
                {
                    case MachineType.IMAGE_FILE_MACHINE_IA64:
                    case MachineType.IMAGE_FILE_MACHINE_AMD64:
                        return PlatformBitness.BitnessX64;
                    case MachineType.IMAGE_FILE_MACHINE_I386:
                        return PlatformBitness.BitnessX86;
                }
            }
            catch
            {
            }

            return null;
        }

        private static MachineType GetDllMachineType(string dllPath)
        {
            using (var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                // Offset 0x3C of the DOS header holds the file offset of the PE signature.
                fs.Seek(0x3c, SeekOrigin.Begin);
                int peOffset = br.ReadInt32();
                fs.Seek(peOffset, SeekOrigin.Begin);
                uint peHead = br.ReadUInt32();
                if (peHead != 0x00004550) // "PE\0\0", little-endian
                    throw new Exception("Can't find PE header");
                // The two bytes right after the signature are the COFF Machine field.
                var machineUint = br.ReadUInt16();

                br.Close();
                fs.Close();

                return (MachineType) machineUint;
            }

        }

        /// <summary>
        /// Returns the data source whose Id matches the settings. If no id is set or no source
        /// matches, the running sync entry for SyncId is removed. Settings are saved only when that
        /// removal changed the container, and then the job is aborted.
        /// </summary>
        public static async Task<OneSDataSource> GetDataSourceWithCheckAsync(SyncItemsContainerManager containerManager, ExportSettings settings)
        {
            var sourceId = settings.OneSDataSourceId;

            if (!string.IsNullOrEmpty(sourceId))
            {
                var dataSource =
                    containerManager.Container?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == settings.OneSDataSourceId);

                // если по id не нашлось, то генерим исключение
                if (dataSource != null)
                    return dataSource;
            }

            if (containerManager.Container.RemoveRunningFormSync(settings.SyncId)) // содержим данные источника - обновляем состояние
                await containerManager.SaveSettingsToServerAndFileAsync();

            throw new JobAbortException(SyncText.OneSDataSourceNotSpecified);
        }

        /// <summary>
        /// Exceptions from updating or saving are swallowed, so a failed status update never
        /// propagates to the caller.
        /// </summary>
        public static async Task UpdateDataSourceStatusAsync(SyncItemsContainerManager containerManager, string id, bool isOnline)
        {
            try
            {
                containerManager.Container.UpdateOneSDataSourceStatus(id, isOnline);

                await containerManager.SaveSettingsToServerAndFileAsync();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// The general export error comes first, followed by one reason on a new line. Known errors
        /// get localized text, and any other error gets the raw ErrorMessage.
        /// </summary>
        public static string BuildOneSExportErrorMessage(OneSResultBase oneSResult)
        {
            StringBuilder error = new StringBuilder(SyncText.OneSPaymentOrderExportError);
            if (oneSResult.Error == OneSError.NotInstalled)
                error.AppendLine().Append(SyncText.OneS_TestConnectionNotInstalled);
            else if (oneSResult.Error == OneSError.ConnectionFailed)
                error.AppendLine().Append(SyncText.OneS_TestConnectionFailed);
            else
                error.AppendLine().Append(oneSResult.ErrorMessage);
            return error.ToString();
        }

        /// <summary>
        /// Each pair maps a display percentage (Item2) to the OneS tax code (Item1) that is
        /// returned for it.
        /// </summary>
        static readonly Tuple<string, string>[] WelknowTaxes  = new[]
        {
            Tuple.Create("НДС18", "18%"),
            Tuple.Create("НДС10", "10%"),
            Tuple.Create("НДС7", "7%"),
            Tuple.Create("НДС5", "5%"),
            Tuple.Create("НДС0", "0%"),
            Tuple.Create("НДС20", "20%"),
            Tuple.Create("НДС22", "22%"),
            Tuple.Create("БезНДС",  "Без НДС")
        };

        /// <summary>
        /// The match is case-insensitive under the invariant culture, so "без ндс" finds the last
        /// entry and "10%" returns the code paired with it. Null or empty input gives null, and
        /// text that is not in the table throws.
        /// </summary>
        public static string BuildOneSTaxCode(string taxText)
        {
            if (string.IsNullOrEmpty(taxText))
                return null;

            foreach (var welknowTax in WelknowTaxes)
            {
                if (String.Equals(welknowTax.Item2, taxText, StringComparison.InvariantCultureIgnoreCase))
                    return welknowTax.Item1;
            }

            throw new Exception($"Tax '{taxText}' does not match any supported type");
        }
    }
}
