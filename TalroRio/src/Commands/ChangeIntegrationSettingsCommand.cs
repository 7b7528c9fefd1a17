/*
 * Lets an import/export view model that implements IDataSourceChangeable switch its current data
 * source. CanExecute asks the stored view model whether a change is allowed, while Execute acts on
 * the command parameter and does nothing if the parameter lacks that interface.
 */
using System;
using System.Windows.Input;
using TalroRio.ViewModel.Forms;

namespace TalroRio.Commands
{
    internal class ChangeIntegrationSettingsCommand : ICommand
    {
        private readonly FormViewModel _form;
        private readonly BaseImportExportViewModel _imVm;

        public ChangeIntegrationSettingsCommand(BaseImportExportViewModel vm)
        {
            _form = vm.Parent;
            _imVm = vm;
        }

        public bool CanExecute(object parameter)
        {
            if (_form?.Model != null && _imVm == null)
                return _form.Model.IsManager;
            var imVm = _imVm as IDataSourceChangeable;
            // A stored view model without the interface leaves the command enabled.
            if (imVm != null && !imVm.CanChangeCurrentDataSource())
                return false;

            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            var vm = parameter as IDataSourceChangeable;
            if (vm == null)
                return;
            vm.ChangeCurrentDataSource();
        }
    }
}
