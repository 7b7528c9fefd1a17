/*
 * Wraps an asynchronous delegate as a command. Execute sets IsExecuting, awaits the delegate with
 * the parameter wrapped in CommandEventArgs, and passes any exception to ShowAndLogException from
 * the base class.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using TalraVan.Exceptions;
using TalraVan.Logging;

namespace TalroRio.Commands
{
    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    public class AsyncCommand : MvvmCommand
    {
        private readonly Func<CommandEventArgs, Task> _action;

        public AsyncCommand(Func<CommandEventArgs, Task> action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Being async void, Execute returns to the caller at the first await; IsExecuting is reset
        /// in finally whether the delegate completes or throws.
        /// </summary>
        public override async void Execute(object parameter)
        {
            try
            {
                IsExecuting = true;
                await _action.Invoke(new CommandEventArgs(parameter));
            }
            catch (Exception e)
            {
                ShowAndLogException(e);
            }
            finally
            {
                IsExecuting = false;
            }
        }
    }
}
