/*
 * Runs the view model's connection test as an MvvmCommand, which stays unavailable while the test
 * runs.
 */
using System;
using TalroRio.ViewModel.Primitives;

namespace TalroRio.Commands
{
    internal class TestExporterConnectionAsyncCommand : MvvmCommand
    {
        private readonly ITestExporterConnectionModel _vm;

        public TestExporterConnectionAsyncCommand(ITestExporterConnectionModel vm)
        {
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            // Enablement is taken from CanSave once, at construction.
            IsEnabled = vm.CanSave();
        }

        public override async void Execute(object parameter)
        {
            IsExecuting = true;
            await _vm.TestConnectionAsync();
            IsExecuting = false;
        }
    }
}
