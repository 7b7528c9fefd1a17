/*
 * Wraps a delegate as an MvvmCommand that marks itself executing for the duration of the call, so
 * the base class reports it unavailable meanwhile.
 */
using System;

namespace TalroRio.Commands
{
    public class Command : MvvmCommand
    {
        private readonly System.Action<CommandEventArgs> _action;

        public Command(Action<CommandEventArgs> action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public override void Execute(object parameter)
        {
            try
            {
                IsExecuting = true;
                _action.Invoke(new CommandEventArgs(parameter));
            }
            catch (Exception exc)
            {
                // Exceptions from the action are shown and logged instead of propagated; the
                // finally block still clears IsExecuting.
                ShowAndLogException(exc);
            }
            finally
            {
                IsExecuting = false;
            }
        }

    }
}
