using System;
using System.Threading;
using System.Windows.Threading;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// A pane of the main window (info pane, job, data source): a name, and a refresh hook called
    /// after SyncItemsContainerHolder has been filled.
    /// </summary>
    internal class InfoViewModel : NoParentBaseViewModel
    {
        private string _name;

        public InfoViewModel(string name)
        {
            _name = name;
        }

        public string Name
        {
            get => _name;
            set => ChangePropertyValue(ref _name, value);
        }

        /// <summary>
        /// Called by SyncViewModel after each refresh of the shared items.
        /// </summary>
        public virtual void DataUpdated()
        {
        }

        /// <summary>
        /// Drops unsaved edits.
        /// </summary>
        public virtual void CleanTemp()
        {
        }
    }

    /// <summary>
    /// A view model shown in a window closed by CloseWindowCommand, which calls CleanTemp first.
    /// </summary>
    internal class ClosableViewModel : NoParentBaseViewModel
    {
        public virtual void CleanTemp()
        {
        }
    }

    /// <summary>
    /// Calls an action at most once per interval: Rise starts the interval, later calls within it
    /// are folded into the one call at its end.
    /// </summary>
    internal class ThrottledEventHandler
    {
        private readonly Action _action;
        private readonly TimeSpan _interval;
        private readonly Timer _timer;
        private int _pending;

        public ThrottledEventHandler(Action action, TimeSpan interval)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _interval = interval;
            _timer = new Timer(_ => { Interlocked.Exchange(ref _pending, 0); _action(); });
        }

        public void Rise()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 0)
                _timer.Change(_interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs an action on the dispatcher once no new Throttle call came for the given milliseconds.
    /// </summary>
    internal class DebounceDispatcher
    {
        private DispatcherTimer _timer;

        public void Throttle(int interval, Action<object> action, object param = null)
        {
            _timer?.Stop();
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), DispatcherPriority.ApplicationIdle,
                (s, e) =>
                {
                    _timer?.Stop();
                    _timer = null;
                    action(param);
                }, Dispatcher.CurrentDispatcher);
            _timer.Start();
        }
    }
}
