/*
 * Launches an MSI update through msiexec once a newer version has been reported.
 * RaiseCanExecuteChanged stores that flag and makes bound controls recheck CanExecute, which also
 * needs the update file on disk. Execute tells AsyncServiceClient the update started, and reports
 * false and logs if the launch throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.ViewModel;
using TalraVan.Logging;
using TalraVan.Utils;

namespace TalroRio.Commands
{
    /// <summary>
    /// Команда загрузки обновления
    /// </summary>
    class UpdateCommand : ICommand
    {
        private bool _newVersion;

        /// <inheritdoc />
        public bool CanExecute(object parameter)
        {
            return _newVersion && File.Exists(Util.DefaultUpdateFilePath);
        }

        /// <inheritdoc />
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Сообщает о наличии обновления
        /// </summary>
        /// <param name="vers">Наличие новой версии</param>
        public void RaiseCanExecuteChanged(bool vers)
        {
            _newVersion = vers;
            CanExecuteChanged?.Invoke(this, null);
        }

        /// <inheritdoc />
        public void Execute(object parameter)
        {
            try
            {
                AsyncServiceClient.UpdateStarted(true);
                // /passive runs the installer with a progress bar and no prompts; the quotes keep
                // a path with spaces as one argument.
                Process.Start("msiexec.exe", @"/passive /i """ + Util.DefaultUpdateFilePath + @"""");
            }
            catch (Exception ex)
            {
                AsyncServiceClient.UpdateStarted(false);
                Logger.Error(ex);
            }
        }
    }
}
