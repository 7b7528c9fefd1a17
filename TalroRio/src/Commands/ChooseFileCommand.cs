/*
 * Shows an open-file dialog and raises FileChosen with the picked path when the user clicks OK;
 * cancelling raises nothing. A path passed as the parameter seeds the dialog's folder and file
 * name only if the file is found to exist. With a timeout set, that existence check runs on a
 * worker task and counts as missing when it does not finish in time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Forms;


namespace TalroRio.Commands
{
    internal class ChooseFileCommand : ICommand
    {
        public event Action<string> FileChosen;
        private readonly int? _timeout;
        private readonly string _filterString;
        private readonly bool? _skipFileExists;

        public ChooseFileCommand(string filterString = null, int? timeout = null, bool? skipFileExists = null)
        {
            _timeout = timeout;
            // A null filter falls back to Excel .xls and .xlsx files.
            _filterString = filterString ?? "Excel Files (*.xls, *.xlsx)|*.xls;*.xlsx";
            _skipFileExists = skipFileExists;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public async void Execute(object parameter)
        {
            var selectedFile = parameter as string;
            if (selectedFile != null)
            {
                // Without a timeout File.Exists runs on the calling thread; with one,
                // FastCheckAsync bounds the wait.
                if (!(_timeout == null && File.Exists(selectedFile)
                      || _timeout != null && await FastCheckAsync(selectedFile)))
                    selectedFile = null;
            }
            var dialog = new OpenFileDialog {Filter = _filterString};

            // Left null, the dialog keeps its default name validation; true turns validation off.
            if (_skipFileExists != null)
                dialog.ValidateNames = !_skipFileExists.Value;

            if (selectedFile != null)
            {
                dialog.FileName = Path.GetFileName(selectedFile);
                dialog.InitialDirectory = Path.GetDirectoryName(selectedFile);
            }

            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            FileChosen?.Invoke(dialog.FileName);
        }

        /// <summary>
        /// Races the check against a delay of _timeout milliseconds: with 500, a check still
        /// running after 500 ms loses and false is returned, while the check task is left running.
        /// Execute calls this only when _timeout is set, so the 1000 fallback is not reached from
        /// there.
        /// </summary>
        private async Task<bool> FastCheckAsync(string selectedFile)
        {
            //taks and timeout
            //if Any is taks then return its value 
            //else in any case return false
            var checkTask = System.Threading.Tasks.Task.Run(() => File.Exists(selectedFile));
            var checkWithTimeout = await System.Threading.Tasks.Task.WhenAny(checkTask,
                System.Threading.Tasks.Task.Delay(_timeout ?? 1000));
            if (checkWithTimeout == checkTask)
                return checkTask.Result;
            return false;
        }
    }
}
