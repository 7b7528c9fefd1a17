/*
 * Backs up tasks with notes from the API into a folder named by the backup's starting date, one
 * batch per timer tick. Each batch starts at info.Completed and is appended to a numbered text
 * file; together with later batches it forms one JSON array. A batch can also download note
 * attachments and file form fields into an Attachments subfolder. Progress, totals and the last
 * message are kept on the shared BackupInfo and saved through the container after each batch. Ids
 * of the previous batch are held to skip tasks the server sends again. Ticks work only while a
 * backup runs for a permitted user on the machine that started it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalraVan.Logging;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;
using ZenleMex.Api;
using Serilog.Context;

namespace ZenleMex.Sync
{
    internal class BackUpManager : TimeManager
    {
        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerManager _container;
        /// <summary>
        /// Ids written in the last batch; tasks with these ids in the next response are skipped,
        /// and the set is cleared when a run starts or ends.
        /// </summary>
        private readonly HashSet<int> _lastBackupBatchTasks;

        /// <summary>
        /// Win32 MoveFileW, called with the \\?\ extended-length prefix to place downloads whose
        /// full path is too long for the regular file APIs.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int MoveFileW([MarshalAs(UnmanagedType.LPTStr), In] string lpExistingFileName,
            [MarshalAs(UnmanagedType.LPTStr), In] string lpNewFileName);

        public BackUpManager(ApiCommunicator api, SyncItemsContainerManager container) : base(10000)
        {
            _api = api;
            _container = container;
            _lastBackupBatchTasks = new HashSet<int>();
        }

        public async Task WriteBatch(TalraVan.Models.BackupInfo info)
        {
            Api.Requests.BackupResponse response = null;
            try
            {
                // Any exception here leaves response null, which the check below reports.
                response = await _api.GetBackupTasksAsync(info.Completed);
            }
            catch (Exception)
            {
            }

            if (response == null || response.TasksWithNotes == null)
            {
                Logger.Error("Cannot get tasks for backup");
                _container.Container.BackupInfo.Message = "Cannot get tasks for backup";
                return;
            }

            // An empty response with no batch size ends the backup: InProgress is turned off and
            // nothing is written.
            if (response.TasksWithNotes.Length == 0 && (response.BatchSize ?? 0) == 0)
            {
                Logger.Info("No tasks to backup");
                _container.Container.BackupInfo.InProgress = false;
                _lastBackupBatchTasks.Clear();
                return;
            }

            // Completed below 1 marks the first batch of a run, so the total is taken and ids left
            // from an earlier run are dropped.
            if (info.Completed < 1)
            {
                Logger.Info("Task backup started.");
                info.Total = response.TotalCount;
                _lastBackupBatchTasks.Clear();
            }

            var backUpPath = Path.Combine(info.Path, $"Lorlerex Backup For {info.StartingDate}");
            var message = string.Empty;
            try
            {
                if (!Directory.Exists(backUpPath))
                    Directory.CreateDirectory(backUpPath);

                // Drops tasks already written in the previous batch, e.g. ids repeated at the
                // start of this response.
                var backupTasks = response.TasksWithNotes.Where(m => !_lastBackupBatchTasks.Contains(m.Id)).ToArray();
                // The file number follows progress: Completed 0 to 499 writes 1.txt, 500 to 999
                // writes 2.txt, and so on.
                int itemNumber = info.Completed / 500 + 1;
                if (info.WithFiles)
                    DownloadFiles(backupTasks, backUpPath, itemNumber, ref message);
                WriteIntoFile(backUpPath, backupTasks, itemNumber);
                var currentBatchTasks = backupTasks.Select(m => m.Id);
                // Advances by the server's batch size, or else by the count returned before
                // filtering; 50 returned with 2 repeats still adds 50.
                info.Completed += response.BatchSize ?? response.TasksWithNotes.Length;
                info.Total = response.TotalCount;
                info.InProgress = response.HasMore;
                // When called from DoWorkAsync, info is already this object; the assignment
                // matters for other callers before the save.
                _container.Container.BackupInfo = info;
                await _container.SaveSettingsToServerAndFileAsync();
                Logger.Info($"Tasks backup: completed tasks {info.Completed}; current batch: {string.Join(",", currentBatchTasks)}");

                // currentBatchTasks is a lazy query over backupTasks, evaluated by the log line
                // and again here to replace the previous batch's ids.
                _lastBackupBatchTasks.Clear();
                _lastBackupBatchTasks.UnionWith(currentBatchTasks);
                if (!response.HasMore)
                {
                    // Writes the closing bracket so the last numbered file becomes a complete JSON
                    // array.
                    EncloseTasksFile(backUpPath, itemNumber);
                    Logger.Info($"Task backup finished. Total {info.Total} tasks processed.");
                    Logger.Info(backUpPath, 1001);
                }
            }
            catch (Exception e)
            {
                // If the failure comes after the increment above, Completed keeps its new value.
                var header = "Couldn't save backup to the folder " + backUpPath;
                message = header + Environment.NewLine + e.Message;
                Logger.Error(e, header);
            }

            // Always overwrites the message: empty on success, the DownloadFiles error if one was
            // set, or the write error above.
            _container.Container.BackupInfo.Message = message;
        }

        private static void WriteIntoFile(string backUpPath, TaskWithNotes[] backupTasks, int itemNumber)
        {
            if (backupTasks.Length == 0)
                return;

            var tasks = JsonConvert.SerializeObject(backupTasks);
            var file = GetTasksFilePath(backUpPath, itemNumber);
            if (File.Exists(file))
            {
                // Appending to an existing file: "[{..},{..}]" becomes ",{..},{..}", continuing
                // the open array.
                tasks = "," + tasks.Substring(1, tasks.Length - 2);
            }
            else
            {
                // A new file first closes the previous numbered file with "]", then gets this
                // batch as "[{..},{..}" with its closing bracket removed, leaving the array open.
                if (itemNumber > 1)
                    EncloseTasksFile(backUpPath, itemNumber - 1);
                tasks = tasks.Remove(tasks.Length - 1);
            }
            File.AppendAllText(file, tasks);
        }

        private static string GetTasksFilePath(string rootFolder, int number) => Path.Combine(rootFolder, $"{number}.txt");
        private static void EncloseTasksFile(string rootFolder, int number) => File.AppendAllText(GetTasksFilePath(rootFolder, number), "]");

        private void DownloadFiles(TaskWithNotes[] tasks, string path, int itemNumber, ref string message)
        {
            if (tasks.Length == 0)
                return;

            try
            {
                // One client carrying the bearer token is reused for every download in the batch.
                using (var downloader = new WebClient())
                {
                    downloader.Headers.Add("Authorization", $"Bearer {_api.AccessToken}");
                    foreach (var task in tasks)
                    {
                        if (task.Notes == null)
                        {
                            continue;
                        }
                        var taskFilePath = Path.Combine(path, "Attachments", itemNumber.ToString(), $"Task #{task.Id}");
                        foreach (var note in task.Notes)
                        {
                            var noteFilePath = Path.Combine(taskFilePath, $"Note #{note.Id}");
                            if (note.Attachments != null)
                            {
                                foreach (var attachment in note.Attachments)
                                    DownloadFile(downloader, attachment.DownloadUrl, noteFilePath, attachment.Name);
                            }

                            if (note.Form != null)
                            {
                                // Only form values whose field type is File and that carry a Files
                                // list are downloaded.
                                var fileValues = note.Form.Where(f => f.Field?.Type == FormFieldType.File && f.Files != null).ToArray();
                                foreach (var fileValue in fileValues)
                                {
                                    foreach (var attachment in fileValue.Files)
                                    {
                                        DownloadFile(downloader, attachment.DownloadUrl, noteFilePath, attachment.Name);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // DownloadFile catches its own errors, so only failures outside single downloads
                // reach here; the text goes back to the caller through message.
                Logger.Error(e);
                message = e.Message;
            }
        }

        private static void DownloadFile(WebClient client, string downloadUrl, string noteFilePath, string name)
        {
            var fileName = Path.Combine(noteFilePath, FileHelper.SafeFileName(name));
            try
            {
                if (!Directory.Exists(noteFilePath))
                    Directory.CreateDirectory(noteFilePath);

                // Paths under 200 characters are downloaded in place; longer ones go to a fixed
                // temporary file in the user data folder, then are moved with MoveFileW.
                if (fileName.Length < 200)
                    client.DownloadFile(downloadUrl, fileName);
                else
                {
                    client.DownloadFile(downloadUrl, Path.Combine(Util.UserDataFolderPath, "backup.tmp"));
                    MoveFileW(Path.Combine(Util.UserDataFolderPath, "backup.tmp"), @"\\?\" + fileName);
                }
            }
            catch (Exception e)
            {
                // A failed download is logged with its URL and target and does not stop the
                // remaining downloads.
                Logger.Error(e, e.Message + "\n" + downloadUrl + "\n" + fileName);
            }
        }

        protected override async Task<int?> DoWorkAsync()
        {
            // No backup info, not in progress, no user, or a user without backup permission: the
            // tick does nothing.
            if (_container.Container.BackupInfo == null || !_container.Container.BackupInfo.InProgress || _container.Container.User == null || !_container.Container.User.CanMakeBackup)
                return 500;

            // A backup started on another machine, or with no local machine id, is switched off
            // here instead of continued.
            if (string.IsNullOrEmpty(_container.Container.MachineId)
                || !_container.Container.MachineId.Equals(_container.Container.BackupInfo.MachineId))
            {
                _container.Container.BackupInfo.InProgress = false;
                return null;
            }

            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            using (LogContext.PushProperty("CorrelationId", "_Backup_"))
            {
                await Task.WhenAll(
                    WriteBatch(_container.Container.BackupInfo)
                );
            }
            timer.Stop();
            _container.Container.BackupInfo.SecondsElapsed = (int)timer.Elapsed.TotalSeconds;
            return null;
        }

    }
}
