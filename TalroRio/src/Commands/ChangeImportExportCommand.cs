/*
 * Opens the import/export settings window, either for an existing import/export view model passed
 * as the parameter or for a new one created through AddImportViewModel. Built from a form alone,
 * the command is executable only for managers; built from a view model, CanExecute returns true.
 * The window is kept in _wnd so the add-flow callback can swap its DataContext to the newly
 * created view model.
 */
using System;
using System.Windows.Input;
using TalroRio.Models;
using TalroRio.View;
using TalroRio.ViewModel.Forms;
using TalroRio.Utils;

namespace TalroRio.Commands
{

    internal class ChangeImportExportCommand : ICommand
    {
        private readonly FormViewModel _form;
        private readonly BaseImportExportViewModel _imVm;
        private readonly bool _import;
        NewImportWindow _wnd;
        public ChangeImportExportCommand(FormViewModel form, bool import)
        {
            _form = form;
            _import = import;
        }

        public ChangeImportExportCommand(BaseImportExportViewModel vm, bool import)
        {
            _form = vm.Parent;
            _imVm = vm;
            _import = import;
        }

        public bool CanExecute(object parameter)
        {
            // A null form or form model falls through to true.
            if (_form?.Model != null && _imVm == null)
                return _form.Model.IsManager;

            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this,null);
            _form.UpdateTooltip();
        }

        public void Execute(object parameter)
        {
            var vm = parameter as BaseImportExportViewModel;
            if (vm != null)
            {
                vm.BeforeChangeSettings();
                 _wnd = new NewImportWindow
                    {
                        DataContext = vm
                    };
                // Existing settings go through WindowsManager.ShowIfNowExists, while the add flow
                // below shows a modal dialog.
                WindowsManager.ShowIfNowExists(_wnd);
            }
            else
            {
                var user = SyncItemsContainerHolder.Instance.User;
                var addVm = new AddImportViewModel(_form, _import, user);
                // The handler reads _wnd when the event fires, so it targets the window assigned
                // just below, and the still-open dialog switches to the new view model.
                addVm.OnImportAdded += (newVm) => _wnd.DataContext = newVm;
                _wnd = new NewImportWindow
                    {
                        DataContext = addVm
                    };
                    _wnd.ShowDialog();
            }
        }
    }
}
