/*
 * Keeps a SyncItemsContainerV2 in step with the server's sync settings and the live catalog and
 * form lists. It also keeps a local XML profile file that records which catalogs and form syncs
 * are running, along with several per-machine flags. Startup goes through CreateAsync, which loads
 * server settings with retries and merges in the profile file. It then drops running entries that
 * no longer have a configuration, migrates duplicate sync ids, and writes either the file or the
 * server. After that, DoWorkAsync refreshes the container through GetActualItemsAsync; both paths
 * hold the same one-slot semaphore, so a startup load and a refresh never interleave.
 */
using Newtonsoft.Json;
using TalraVan.Exceptions;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace ZenleMex.Sync
{
    using Catalog = TalraVan.Models.Catalog;

    /// <summary>
    /// Instances come only from CreateAsync, because the constructor is private.
    /// </summary>
    public class SyncItemsContainerManager : TimeManager
    {
        /// <summary>
        /// Assigned once in the constructor; everything else changes it in place through calls such
        /// as Load, UpdateActualItems, UpdateContainer, UpdateRunningItems and Remove.
        /// </summary>
        public SyncItemsContainerV2 Container { get; private set; }

        /// <summary>
        /// Maps the user's Locale to the culture that GetActualItemsAsync applies to all threads.
        /// Locale.uk maps to en-GB, and any Locale not listed makes the lookup throw, which that
        /// method's catch logs.
        /// </summary>
        private static readonly Dictionary<Locale, CultureInfo> LocaleCultures = new Dictionary<Locale, CultureInfo>
        {
            { Locale.ru, new CultureInfo("ru-RU") },
            { Locale.en, new CultureInfo("en-US") },
            { Locale.uk, new CultureInfo("en-GB") },
        };

        private readonly ApiCommunicator _api;
        /// <summary>
        /// Decides in GetActualItemsAsync whether a settings read is due this round; built with the
        /// base class's Delta as its interval in milliseconds.
        /// </summary>
        private readonly IThrottle _settingsThrottle;

        /// <summary>
        /// Catalog ids marked running. ReadFromFile replaces this set from the profile file, and
        /// the startup load then unions it with the container's own running catalogs.
        /// </summary>
        private HashSet<int> _runningCatalogs = new HashSet<int>();
        /// <summary>
        /// Running form sync ids read from the profile file; rebuilt after duplicate id migration
        /// during the startup load.
        /// </summary>
        private SyncId[] _runningFormSyncs = Array.Empty<SyncId>();
        /// <summary>
        /// Single-slot lock taken by ReadAndUpdateWithActualItems and DoWorkAsync, so a startup
        /// load and a refresh never run at the same time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The container starts empty here and is filled only by CreateAsync's call to
        /// ReadAndUpdateWithActualItems.
        /// </summary>
        private SyncItemsContainerManager(ApiCommunicator api) : base(10000)
        {
            Logger.Info("Executing SyncItemsContainerManager constructor.");
            _api = api;
            _settingsThrottle = new Throttle(TimeSpan.FromMilliseconds(Delta));
            Container = new SyncItemsContainerV2();
        }

        /// <summary>
        /// Returns the manager after the startup load finishes. If server settings could not be
        /// read after all retries, the manager is still returned, with the container as the
        /// constructor left it.
        /// </summary>
        public static async Task<SyncItemsContainerManager> CreateAsync(ApiCommunicator api)
        {
            Logger.Info("Executing SyncItemsContainerManager.CreateAsync().");
            var manager = new SyncItemsContainerManager(api);
            await manager.ReadAndUpdateWithActualItems();
            return manager;
        }

        /// <summary>
        /// Server settings are fetched before taking the semaphore. If they are still null after
        /// every retry, this logs and returns without touching the container or the file.
        /// </summary>
        public async Task ReadAndUpdateWithActualItems()
        {
            var settingFromServer = await ReadFromServerWithRetryAsync();
            if (settingFromServer == null)
            {
                Logger.Error(SyncText.ErrorReceivingSettings);
                return;
            }

            await _semaphore.WaitAsync();
            try
            {
                // сначала загружаем настройки и только потом позволяем фоновым потокам обновлять сервис.
                Container.Load(settingFromServer);
                Logger.Info($"Sync settings loaded: {settingFromServer.Catalogs?.Length ?? 0} catalogs, {settingFromServer.Forms?.Length ?? 0} forms.");
                // Migration is off here because it runs below against the running form syncs read
                // from the profile file, which are not loaded yet at this point.
                await GetActualItemsAsync(migrateDuplicateSyncIds: false);

                // Replaces _runningCatalogs and _runningFormSyncs with the file's content and sets
                // MachineId and the sync flags from it; a missing file leaves all of these as they
                // were.
                ReadFromFile();

                var needToWriteToFile = false;

                // Running catalogs become the union of what the file and the server settings list
                // before unconfigured ones are dropped, e.g. file {1,2} plus container {2,5} gives
                // {1,2,5}.
                _runningCatalogs.UnionWith(Container.RunningCatalogs);
                if (_runningCatalogs.Count > 0)
                    if (RemoveCatalogsWithoutSyncConfiguration(Container.CatalogSettings.Values, _runningCatalogs))
                        needToWriteToFile = true;

                if (Container.FormSettings.Any())
                    if (RemoveFormSyncConfigurations(Container.FormSettings))
                        needToWriteToFile = true;

                // MigrateDuplicateSyncIds adds to the set in place, so the array is copied into a
                // set and written back afterwards.
                var runningFormSyncs = new HashSet<SyncId>(_runningFormSyncs);
                var migratedDuplicateSyncIds = MigrateDuplicateSyncIds(runningFormSyncs);
                _runningFormSyncs = runningFormSyncs.ToArray();

                // Must follow ReadFromFile, because the file may switch AD sync flags on and these
                // checks switch them off again when the container lacks the matching integration
                // info.
                if (DisableAdSyncIfNeeded())
                    needToWriteToFile = true;

                // Reports a change whenever BackupInfo is null, even if MachineId was already
                // null, so the file is rewritten on every load without backup info.
                if (DisableBackupsIfNeeded())
                    needToWriteToFile = true;

                // Pushes the filtered running sets back into the container, so the file and server
                // saves below see them.
                Container.UpdateRunningItems(_runningCatalogs, _runningFormSyncs);

                // если настройки файла менялись мы их перезаписываем. Но в случае если мы мигрировали настройки, они уже будут записаны при успешной отправке на сервер. Поэтому в этом случае настройки в файле нет необходимости перезаписывать
                if (needToWriteToFile && !migratedDuplicateSyncIds)
                    SaveLocalSettingsToFile();

                // если Id мигрировали, файл перезаписывается в случае успешной отправки настроек на сервер.
                if (migratedDuplicateSyncIds)
                    await SaveSettingsToServerAndFileAsync();
            }
            finally
            {
                // Released in finally so a failure in any step above cannot leave DoWorkAsync
                // waiting forever.
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Removes from runningCatalogs, in place, every catalog id whose Catalog reports
        /// IsConfigured false; catalogs without an Id are skipped. Returns true only if a running
        /// id was actually removed, e.g. running {3,7} with unconfigured {7,9} leaves {3} and
        /// returns true.
        /// </summary>
        private bool RemoveCatalogsWithoutSyncConfiguration(IEnumerable<CatalogSettingsItemContainer> catalogsFromServer,
            HashSet<int> runningCatalogs)
        {
            var configChanged = false;
            var catalogsWithoutSyncConfiguration = catalogsFromServer
                .Where(c => !c.Catalog.IsConfigured()).Select(c => c.Catalog.Id).Where(id => id.HasValue)
                .Select(id => id.Value);
            var uninitializedCatalogs = new List<int>();
            foreach (var clearedCatalogId in catalogsWithoutSyncConfiguration)
            {
                if (runningCatalogs.Remove(clearedCatalogId))
                {
                    configChanged = true;
                    uninitializedCatalogs.Add(clearedCatalogId);
                }
            }

            if (uninitializedCatalogs.Count > 0)
                Logger.Info("Synchronization was stopped for the folowing catalogs: " +
                                   string.Join(",", uninitializedCatalogs) + ".");

            return configChanged;
        }

        /// <returns>Признак наличия изменений в синхронизации</returns>
        private bool RemoveFormSyncConfigurations(IEnumerable<FormSettingsItemContainer> forms)
        {
            // A form counts as changed when RemoveImportExportConfigs dropped at least one of its
            // configs from the container; the forms' own config lists are only read.
            var configChanged = false;
            var uninitializedForms = new List<int>();
            foreach (var form in forms)
            {
                if (RemoveImportExportConfigs(form.FormId, form.DataSyncConfigs))
                {
                    configChanged = true;
                    uninitializedForms.Add(form.FormId);
                }
            }

            if (uninitializedForms.Count > 0)
                Logger.Info("Synchronization was stopped for the following forms: " + string.Join(",", uninitializedForms) + ".");

            return configChanged;
        }

        /// <summary>
        /// Создает новые Id в соответствии с описанием <see cref="SyncItemsContainerV2.MigrateDuplicateSyncIds"/> и возвращает <c>true</c>, если Id были перемиграцированы.
        /// </summary>
        /// <param name="runningFormSyncs">Коллекция синхронизаций, которая будет использована в синхронизации. Будет перезаписана и содержать перемиграцированные синхронизации.</param>
        /// <returns>Признак наличия изменений в синхронизации и перемиграции</returns>
        private bool MigrateDuplicateSyncIds(HashSet<SyncId> runningFormSyncs)
        {
            // The container does the renaming itself; each returned group names the old id, the
            // config that keeps it and the configs given new ids.
            var groups = Container.MigrateDuplicateSyncIds();
            if (groups.Count == 0)
                return false;

            // Every group is logged as an error, whether or not its id was running.
            foreach (var group in groups)
            {
                var renamedSummary = string.Join("; ", group.RenamedConfigs.Select(x => $"'{x.Name}' in form {x.FormId} -> {x.NewId}"));
                Logger.Error($"Duplicate config Id {group.OldId}: kept for '{group.WinnerName}' in form {group.WinnerFormId}, reassigned: {renamedSummary}.");

                // A renamed config inherits running status only when its old id was running, and
                // the old id stays for the config that kept it, e.g. running X renamed to Y and Z
                // gives {X,Y,Z}.
                if (!runningFormSyncs.Contains(group.OldId))
                    continue;

                foreach (var renamed in group.RenamedConfigs)
                    runningFormSyncs.Add(renamed.NewId);
            }

            // Returns true whenever any duplicate was found, even if none was running, so callers
            // push the new ids to the server.
            return true;
        }

        /// <summary>
        /// Turns off user and role AD sync separately when the container has no matching
        /// integration info; returns true if either flag changed.
        /// </summary>
        private bool DisableAdSyncIfNeeded()
        {
            bool configChanged = false;

            if (Container.ADIntegrationInfo == null && Container.ADUserSyncEnabled)
            {
                Container.ADUserSyncEnabled = false;
                configChanged = true;
                Logger.Info("Disabled Active Directory user sync.");
            }
            if (Container.ADRolesIntegrationInfo == null && Container.ADRoleSyncEnabled)
            {
                Container.ADRoleSyncEnabled = false;
                configChanged = true;
                Logger.Info("Disabled Active Directory role sync.");
            }

            return configChanged;
        }

        /// <summary>
        /// Returns false only when backup info exists; otherwise MachineId is cleared.
        /// </summary>
        private bool DisableBackupsIfNeeded()
        {
            if (Container.BackupInfo != null)
                return false;

            Container.MachineId = null;
            Logger.Info("Disabled backups.");

            return true;
        }

        /// <summary>
        /// A missing file returns early. A failure while deserializing resets both running
        /// collections to empty, while a failure opening the file or building the reader only logs
        /// and leaves state unchanged.
        /// </summary>
        public void ReadFromFile()
        {
            try
            {
                if (!File.Exists(Util.ProfileFileName))
                {
                    Logger.Info("File " + Util.ProfileFileName + " does not exist.");
                    return;
                }
                Logger.Info("Reading settings from " + Util.ProfileFileName + ".");
                using (StreamReader fileStreamReader = File.OpenText(Util.ProfileFileName))
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(RunningEntitiesData));
                        XmlReader xmlReader = XmlReader.Create(fileStreamReader);
                        try
                        {
                            RunningEntitiesData runningEntitiesData = (RunningEntitiesData)serializer.Deserialize(xmlReader);

                            // Null collections in the file become empty rather than null, so the
                            // startup load can union and iterate them.
                            _runningCatalogs = runningEntitiesData.RunningCatalogs ?? new HashSet<int>();
                            _runningFormSyncs = runningEntitiesData.RunningFormSyncs?
                                .Select(x => new SyncId(x.SyncId))
                                .ToArray() ?? Array.Empty<SyncId>();

                            // The container fields below are overwritten from the file, including
                            // with null or false values stored there.
                            Container.MachineId = runningEntitiesData.MachineId;

                            Container.OneSHRMSyncEnabled = runningEntitiesData.OneSHRMSyncEnabled;
                            Container.OneSHRMEmployeeCardSyncEnabled = runningEntitiesData.OneSHRMEmployeeCardSyncEnabled;

                            // A missing AD flag in the file defaults to enabled exactly when the
                            // matching integration info is present.
                            Container.ADUserSyncEnabled = runningEntitiesData.ADUserSyncEnabled ?? Container.ADIntegrationInfo != null;
                            Container.ADRoleSyncEnabled = runningEntitiesData.ADRoleSyncEnabled ?? Container.ADRolesIntegrationInfo != null;

                            Logger.Info($"Running: catalogs - {(_runningCatalogs.Count > 0 ? string.Join(",", _runningCatalogs) : "none")}; form syncs - {(_runningFormSyncs.Length > 0 ? string.Join(",", _runningFormSyncs) : "none")}.");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                            _runningCatalogs = new HashSet<int>();
                            _runningFormSyncs = Array.Empty<SyncId>();
                        }
                    }
                    catch(Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
                
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Makes up to 19 reads: one at currentRetry 0 and one after each of 18 waits of 10
        /// seconds. That is about three minutes of waiting before giving up with null.
        /// </summary>
        public async Task<SyncSettingsV2> ReadFromServerWithRetryAsync()
        {
            int currentRetry = 0;
            while (true)
            {
                var result = await ReadFromServer();
                if (result != null)
                    return result;

                if (currentRetry == 18)
                    return null;
                currentRetry++;
                await Task.Delay(10000);
            }
        }

        /// <summary>
        /// Only a WebException whose status is ConnectionClosed, Timeout or RequestCanceled counts
        /// as transient; any other exception ends the save retry loop at once.
        /// </summary>
        private static bool IsTransient(Exception ex) =>
            ex is WebException wex && new[]
            {
                WebExceptionStatus.ConnectionClosed,
                WebExceptionStatus.Timeout,
                WebExceptionStatus.RequestCanceled,
            }.Contains(wex.Status);

        /// <summary>
        /// Version is -1 by default, as in the startup read, while GetActualItemsAsync passes the
        /// container's version. Any exception is logged and turned into null, which callers treat
        /// as no settings.
        /// </summary>
        private async Task<SyncSettingsV2> ReadFromServer(int version = -1)
        {
            try
            {
                var response = await _api.GetSyncSettingsV2Async(version);
                // Missing organization settings are replaced by an empty item so OrgSettings is
                // never null, and null form or catalog lists become empty arrays.
                var result = new SyncSettingsV2
                {
                    OrgSettings = new OrgSettingItemContainer(response.OrganizationSettings ?? new OrganizationSettingItem()),
                    Forms = CreateFormSettingsContainers(response.Forms),
                    Catalogs = CreateCatalogSettingsContainers(response.Catalogs),
                };

                return result;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return null;
        }

        /// <summary>
        /// An item whose container constructor throws is logged and skipped, so one bad form does
        /// not discard the others.
        /// </summary>
        private static FormSettingsItemContainer[] CreateFormSettingsContainers(IEnumerable<FormSettingItem> items)
        {
            var result = new List<FormSettingsItemContainer>();
            foreach (var item in items ?? Enumerable.Empty<FormSettingItem>())
            {
                try
                {
                    result.Add(new FormSettingsItemContainer(item));
                }
                catch (Exception e)
                {
                    Logger.Error($"Skipping settings of form {item.FormTemplateId}: {e.Message}");
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Same skip-on-failure rule as for forms, with the catalog id in the log.
        /// </summary>
        private static CatalogSettingsItemContainer[] CreateCatalogSettingsContainers(IEnumerable<CatalogSettingItem> items)
        {
            var result = new List<CatalogSettingsItemContainer>();
            foreach (var item in items ?? Enumerable.Empty<CatalogSettingItem>())
            {
                try
                {
                    result.Add(new CatalogSettingsItemContainer(item));
                }
                catch (Exception e)
                {
                    Logger.Error($"Skipping settings of catalog {item.CatalogId}: {e.Message}");
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The profile file is written only after the server accepts the save, so a failed save
        /// leaves the file as it was. A null result logs the text &lt;no exception&gt;.
        /// </summary>
        public async Task SaveSettingsToServerAndFileAsync()
        {
            var res = await SaveSettingsToServerAsync();
            if (res != null && res.ApiError == null)
            {
                SaveLocalSettingsToFile();
                return;
            }
            Logger.Error(string.Format(SyncText.ErrorSaveSettingsFormat, res?.ApiError.Message ?? "<no exception>"));
        }

        /// <summary>
        /// Removes only the profile file; the container and the in-memory running sets are
        /// unchanged, and a failure is only logged.
        /// </summary>
        public void DeleteCompletely()
        {
            try
            {
                File.Delete(Util.ProfileFileName);
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Running catalogs are taken from the container's catalogs that have AutoSync and an Id,
        /// not from _runningCatalogs.
        /// </summary>
        public void SaveLocalSettingsToFile()
        {
            try
            {
                // Serializing into a StringWriter first means a serialization error is caught
                // before File.WriteAllText runs, leaving the old file intact.
                XmlSerializer serializer = new XmlSerializer(typeof(RunningEntitiesData));
                using (StringWriter fileStreamWriter = new StringWriter())
                using (XmlWriter xmlWriter = XmlWriter.Create(fileStreamWriter))
                {
                    var runningEntitiesData = new RunningEntitiesData
                    {
                        RunningCatalogs = Container.Catalogs.Where(p => p.AutoSync && p.Id != null).Select(p => p.Id.Value).ToHashSet(),
                        RunningFormSyncs = Container.RunningFormSyncs?.Select(x => new SyncImportExportInfo { SyncId = x.Value }).ToArray() ?? Array.Empty<SyncImportExportInfo>(),
                        MachineId = Container.MachineId,
                        OneSHRMSyncEnabled = Container.OneSHRMSyncEnabled,
                        OneSHRMEmployeeCardSyncEnabled = Container.OneSHRMEmployeeCardSyncEnabled,
                        ADUserSyncEnabled = Container.ADUserSyncEnabled,
                        ADRoleSyncEnabled = Container.ADRoleSyncEnabled,
                    };

                    serializer.Serialize(xmlWriter, runningEntitiesData);

                    var settingsFileContent = fileStreamWriter.ToString();
                    File.WriteAllText(Util.ProfileFileName, settingsFileContent);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        public async Task<ApiResponseBase> SaveSettingsToServerAsync()
        {
            var currentRetry = 0;

            // The request is built once. Later tries merge it with a fresh one, so pending entries
            // that the fresh request lacks are still sent.
            var param = Container.ToSaveRequest();
            while (true)
            {
                try
                {
                    var res = await SaveSettingsToServerAsync(param);
                    // With currentRetry running from 0 to 6, this allows seven calls; on the
                    // seventh, a failed or null response is returned as it is.
                    if (currentRetry > 5 || (res != null && res.ApiError == null))
                        return res;
                    // After a failed response, the loop waits here and again after the try block,
                    // about two seconds before the next call.
                    currentRetry++;
                    await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    // Exceptions count toward the same limit. A non-transient one ends the loop
                    // with an ApiResponseBase carrying its message.
                    currentRetry++;
                    Logger.Error(ex);
                    if (currentRetry > 5 || !IsTransient(ex))
                        return new ApiResponseBase
                        {
                            ApiError = new LorlerexApiError
                            {
                                Message = ex.Message,
                            }
                        };
                }
                // Пока мы ждали ответа, синхронизация могла успеть записать новый вариант настроек. Если повторить отправку сохранёнными параметрами, бэк перезапишет свежие настройки устаревшими, и обновление, выполненное фоновым потоком во время запроса, без сообщения об ошибке "пропадёт"
                await Task.Delay(1000);
                param = MergePendingSettings(param, Container.ToSaveRequest());
            }
        }

        /// <summary>
        /// При повторных отправках для формы или каталога устаревших настроек нужно мержить эту настройку со свежей а не отправлять старое.
        /// </summary>
        /// <param name="pending">Параметры запроса, отправку которых не удалось выполнить</param>
        /// <param name="fresh">Свежие параметры, которые нужно отправить</param>
        private static SetSyncSettingsV2Params MergePendingSettings(
            SetSyncSettingsV2Params pending, SetSyncSettingsV2Params fresh)
        {
            // Fresh entries win per id, and pending entries are kept only for ids the fresh
            // request lacks. For example, pending catalogs {1,2} and fresh {2,3} give fresh 2 and
            // 3 plus pending 1; org settings follow the same rule.
            var freshCatalogIds = new HashSet<int>(fresh.ChangedCatalogsSettings.Select(x => x.CatalogId));
            var freshFormIds = new HashSet<int>(fresh.ChangedFormsSettings.Select(x => x.FormTemplateId));

            return new SetSyncSettingsV2Params
            {
                NewOrgSettings = fresh.NewOrgSettings ?? pending.NewOrgSettings,
                ChangedCatalogsSettings = fresh.ChangedCatalogsSettings
                    .Concat(pending.ChangedCatalogsSettings.Where(x => !freshCatalogIds.Contains(x.CatalogId))).ToArray(),
                ChangedFormsSettings = fresh.ChangedFormsSettings
                    .Concat(pending.ChangedFormsSettings.Where(x => !freshFormIds.Contains(x.FormTemplateId))).ToArray(),
            };
        }

        private async Task<ApiResponseBase> SaveSettingsToServerAsync(SetSyncSettingsV2Params param)
        {
            // Sends only when the request carries org settings or at least one changed form or
            // catalog. Otherwise it returns a new ApiResponseBase, not null, without calling the
            // API.
            if (param.NewOrgSettings != null ||
                (param.ChangedFormsSettings?.Length ?? 0) > 0 ||
                (param.ChangedCatalogsSettings?.Length ?? 0) > 0)
            {
                SetSyncSettingsV2Response response = null;
                try
                {
                    response = await _api.SetSyncSettingsV2Async(param);
                }
                catch (Exception ex) when (ex is JobRetryException || ex is OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                { }
                return response;
            }

            return new ApiResponseBase();
        }

        /// <summary>
        /// Обновление настроек и актуальных данных с сервера.
        /// </summary>
        public async Task GetActualItemsAsync(bool migrateDuplicateSyncIds = true)
        {
            // Progress is logged only while the container version is 0 or below.
            var version = Container.Version;
            if (version <= 0)
                Logger.Info($"Starting GetActualItemsAsync with version {version}: running {Container.RunningCatalogs?.Count} catalogs, {Container.RunningFormSyncs?.Count} form syncs.");

            try
            {
                // One call returns catalogs, forms, form info, fields, profile and organizations.
                SyncInfoResponse response = await _api.GetSyncInfoAsync();
                List<Catalog> catalogsInfo = response?.Catalogs?.ToList();
                FormsResponse formsResponse;
                // A FormsResponse is built only when forms are present; form info and fields that
                // arrive without forms are dropped.
                if (response?.Forms == null)
                    formsResponse = null;
                else
                {
                    formsResponse = new FormsResponse();
                    formsResponse.Forms = response.Forms;
                    formsResponse.FormsInfo = response.FormsInfo;
                    formsResponse.Fields = response.Fields;
                }
                var userProfile = response?.Profile;
                version = Container.Version;
                if (version <= 0)
                    Logger.Info($"GetSyncInfo received {catalogsInfo?.Count} catalogs, {response?.Forms?.Count} forms, version {version}.");
                // When the reply has none of catalogs, forms or profile, the method returns early,
                // skipping the settings read and the culture update.
                if (catalogsInfo == null && formsResponse == null && userProfile == null)
                    return;

                // A catalog with no Id is keyed as int.MinValue, and null is passed for whatever
                // the reply lacked.
                Container.UpdateActualItems(
                    catalogsInfo != null ? Util.ToHashSet(catalogsInfo, c => c.Id ?? int.MinValue) : null,
                    formsResponse?.Forms.Keys.ToHashSet());

                version = Container.Version;
                // The throttle decides whether settings are read this round; the version captured
                // just before is compared with the received one below.
                var required = _settingsThrottle.CheckStartSync();
                SyncSettingsV2 settings;
                if (required)
                    settings = await ReadFromServer(Container.Version);
                else
                    settings = null;
                // Persons come from the organization whose Id matches the profile's
                // OrganizationId; the value is null when none matches or the profile is missing.
                Container.UpdateContainer(
                    catalogsInfo,
                    formsResponse,
                    userProfile,
                    response?.Organizations?.FirstOrDefault(m => m.Id == userProfile?.OrganizationId)?.Persons,
                    settings?.GetVersion());

                if (settings != null)
                {
                    // Success is reported only when the received version is greater than the one
                    // held before the read; a null version compares as false.
                    _settingsThrottle.SyncFinishedWithSuccess(settings?.GetVersion() > version);
                    Container.Load(settings);
                    // Running sets are copied from the freshly loaded container, filtered locally,
                    // then written back with UpdateRunningItems.
                    var runningCatalogs = new HashSet<int>(Container.RunningCatalogs);
                    var runningFormSyncs = new HashSet<SyncId>(Container.RunningFormSyncs);
                    if ((runningCatalogs.Count > 0))
                        RemoveCatalogsWithoutSyncConfiguration(settings.Catalogs ?? Enumerable.Empty<CatalogSettingsItemContainer>(), runningCatalogs); 
                    
                    // Its return value is ignored here, so unlike the startup load, removals alone
                    // do not rewrite the profile file.
                    RemoveFormSyncConfigurations(settings.Forms ?? Enumerable.Empty<FormSettingsItemContainer>()); 
                    // When migrateDuplicateSyncIds is false, the short-circuit skips migration
                    // entirely.
                    var migratedDuplicateSyncIds = migrateDuplicateSyncIds && MigrateDuplicateSyncIds(runningFormSyncs);
                    Container.UpdateRunningItems(runningCatalogs, runningFormSyncs.ToArray());

                    if (migratedDuplicateSyncIds)
                        await SaveSettingsToServerAndFileAsync();
                }
                else if (required) // Настройки не удалось получить - сообщаем о неуспешной синхронизации.
                    _settingsThrottle.SyncFinishedWithSuccess(false);
                // A missing user or locale defaults to English.
                var userLocale = Container.User?.Locale ?? Locale.en;
                var newUltureInfo = LocaleCultures[userLocale];
                // The culture is changed only when its name differs, so an unchanged locale leaves
                // the thread defaults alone.
                if (CultureInfo.DefaultThreadCurrentCulture?.TextInfo.CultureName != newUltureInfo.TextInfo.CultureName)
                {
                    // Change the current culture used by all threads in the app domain because of timers and threadpool requests:
                    // https://docs.microsoft.com/ru-ru/dotnet/api/system.globalization.cultureinfo.defaultthreadcurrentculture?view=netcore-3.0
                    CultureInfo.DefaultThreadCurrentCulture = newUltureInfo;
                    CultureInfo.DefaultThreadCurrentUICulture = newUltureInfo;
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a Locale missing from LocaleCultures, is logged and
                // not rethrown.
                Logger.Error(ex);
            }

            version = Container.Version;
            if (version <= 0)
                Logger.Info($"Finished GetActualItemsAsync: running {Container.RunningCatalogs?.Count} catalogs, {Container.RunningFormSyncs?.Count} form syncs, version {version}.");
        }

        /// <summary>
        /// Compares this form's configs in the container with the ids in the server's JSON configs
        /// and removes each local config the server no longer lists. JSON that parses to null or
        /// has an empty Id is ignored. For example, local {A,B,C} with server {B} removes A and C
        /// and returns true.
        /// </summary>
        private bool RemoveImportExportConfigs(int formId, List<string> dataSyncConfigs)
        {
            bool configParamsChanged = false;
            // This is a lazy query over Container.DataSyncConfigs, evaluated again by each First
            // call below after earlier removals.
            var currentConfigs = Container.DataSyncConfigs.Where(c => c.FormId == formId);
            var currentConfigsIds = currentConfigs.Select(c => c.SyncId).ToList();

            var serverConfigs = dataSyncConfigs.Select(c => JsonConvert.DeserializeObject<JsonSettings>(c))
                                          .Where(c => c != null && !string.IsNullOrEmpty(c.Id))
                                          .Select(c => new SyncId(c.Id));
            var serverConfigsIds = serverConfigs.ToList();

            // Except yields distinct ids, so each missing id is removed once.
            var syncIdsToRemove = currentConfigsIds.Except(serverConfigsIds).ToList();

            if (syncIdsToRemove.Count > 0)
                configParamsChanged = true;

            foreach (var id in syncIdsToRemove)
            {
                var currentConfig = currentConfigs.First(c => c.SyncId == id);
                Container.Remove(formId, currentConfig.Config);
            }

            return configParamsChanged;
        }

        /// <summary>
        /// Delegates to the container only; the running sets and the profile file are untouched.
        /// </summary>
        public void Clear()
        {
            Container.Clear();
        }

        /// <summary>
        /// Takes the same semaphore as the startup load before refreshing, with duplicate migration
        /// on by default, and always returns null.
        /// </summary>
        protected override async Task<int?> DoWorkAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                await GetActualItemsAsync();
            }
            finally
            {
                _semaphore.Release();
            }

            return null;
        }
    }
}
