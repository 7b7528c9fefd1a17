/*
 * Base for view models that raises PropertyChanged and runs work on the application's dispatcher.
 * ChangePropertyValue writes a backing field only when the new value differs, then notifies
 * listeners and runs an optional follow-up action. The ProcessInUIThread overloads run code
 * synchronously on the dispatcher of Application.Current.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace TalroRio.ViewModel
{
    internal class NoParentBaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void ProcessInUIThread(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            GetAppDispatcher().Invoke(action);
        }

        protected void ProcessInUIThread<T>(Action<T> action, T param)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            GetAppDispatcher().Invoke(action, param);
        }

        protected T ProcessInUIThread<T>(Func<T> method)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            return GetAppDispatcher().Invoke(method);
        }

        private static Dispatcher GetAppDispatcher()
        {
            var disp = Application.Current?.Dispatcher;
            // Throws when no WPF Application object exists, for example in unit tests.
            if (disp == null) throw new InvalidOperationException("Dispatcher is null");
            return disp;
        }

        protected void OnPropertyChanged([CallerMemberName] string property = null)
        {
            if (PropertyChanged == null)
                return;
            // A separate method, so the dispatcher call is only compiled when a listener exists.
            Raise();
            // Uses the calling thread's own dispatcher, not the application's, so listeners run on
            // the caller's thread.
            void Raise() => Dispatcher.CurrentDispatcher.Invoke(() => PropertyChanged(this, new PropertyChangedEventArgs(property)));
        }

        protected void ChangePropertyValue<T>(ref T propertyValue, T newValue, Action afterChangeAction = null,
            [CallerMemberName]
            string propertyName = null)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            // Equal values return early, with no write, no event and no follow-up action.
            if (EqualityComparer<T>.Default.Equals(propertyValue, newValue))
                return;
            propertyValue = newValue;
            OnPropertyChanged(propertyName);
            // Runs after listeners are notified, so it sees the new value.
            afterChangeAction?.Invoke();
        }
    }
}
