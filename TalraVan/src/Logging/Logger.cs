/*
 * Writes application messages through Serilog to a daily rolling file and to a Windows event log,
 * and watches that event log so new entries can be passed on to subscribers. The static Logger
 * class is the entry point: its static constructor first opens and subscribes to the event log,
 * then builds one UniversalLogger, and its Info and Error calls forward to that instance with
 * event id 1000 unless one is given. UniversalLogger folds the event id into 16 bits and carries
 * it in the log event's trace id, which CustomEventIdProvider parses back when the event-log sink
 * asks for an id. Entries reach LogWritten either as they are written or by replaying those since
 * a given time; both paths share one semaphore and a last-index mark, so each entry index is
 * raised once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using TalraVan.Logging;
using TalraVan.Utils;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.EventLog;
using Serilog.Sinks.File;

namespace TalraVan.Logging
{
	public class UniversalLogger : ILogger
	{
		private readonly Serilog.Core.Logger _logger;


		/// <summary>
		/// Minimum level Debug lets Debug and above through; the file sink accepts all of them,
		/// while the event-log sink takes only Information and above. The file rolls daily, caps
		/// each file at 1073741824 bytes (1 GiB) and keeps 92 files; CorrelationId in the file
		/// template is read from the log context enrichment. The event-log sink writes only the
		/// rendered message, on the local machine, and gets its event id from
		/// CustomEventIdProvider.
		/// </summary>
		public UniversalLogger()
		{
			_logger = new LoggerConfiguration()
				.Enrich.FromLogContext()
				.MinimumLevel.Debug()
				.WriteTo.File(Util.LogFileName, LogEventLevel.Verbose,
					"{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{CorrelationId}] {Message:lj}{NewLine}{Exception}",
					fileSizeLimitBytes: 1073741824L,
					rollingInterval: RollingInterval.Day,
					retainedFileCountLimit: 92)
				.WriteTo.EventLog("Lorlerex Sync", "Lorlerex Sync", ".", true, "{Message}", null,
					LogEventLevel.Information, new CustomEventIdProvider())
				.CreateLogger();
		}


		public void Info(string message) => LogMessageToSerilog(LogEventLevel.Information, null, message);


		public void Info(string message, int descriptor) =>
			LogMessageToSerilog(LogEventLevel.Information, null, message, descriptor);


		public void Error(string message) => LogMessageToSerilog(LogEventLevel.Error, null, message);


		public void Error(string message, int descriptor) =>
			LogMessageToSerilog(LogEventLevel.Error, null, message, descriptor);


		public void Error(Exception exception) =>
			LogMessageToSerilog(LogEventLevel.Error, exception, exception.Message);


		public void Error(Exception exception, string message) =>
			LogMessageToSerilog(LogEventLevel.Error, exception, message);


		public void Error(Exception exception, string message, int descriptor) =>
			LogMessageToSerilog(LogEventLevel.Error, exception, message, descriptor);


		/// <summary>
		/// Builds the LogEvent by hand rather than calling the logger's level methods, so the event
		/// id can travel in TraceId. The message is parsed as a message template but no property
		/// values are supplied, so any {Name} token in it has nothing to bind to.
		/// </summary>
		private void LogMessageToSerilog(LogEventLevel level, Exception exception, string message,
			int eventId = 1000)
		{
			var parser = new Serilog.Parsing.MessageTemplateParser();
			var mes = parser.Parse(message);
			// The folded id (0 to 65535) is written as 32 lowercase hex digits, the exact form
			// ActivityTraceId.CreateFromString accepts; 1000 becomes 29 zeros followed by 3e8.
			var bytesFromHex = ConvertEventId(eventId).ToString("X32").ToLower().AsSpan();
			// The timestamp is local time with its offset, and the span id is left at its default.
			var logEvent = new LogEvent(DateTimeOffset.Now, level, exception, mes, Array.Empty<LogEventProperty>(),
				ActivityTraceId.CreateFromString(bytesFromHex), default(ActivitySpanId));
			_logger.Write(logEvent);
		}
		
		/// <summary>
		/// Folds a 32-bit id into 16 bits by XOR-ing its high and low halves, so the result always
		/// fits the ushort the sink needs: 1000 stays 1000, 70000 (0x00011170) becomes 1 ^ 0x1170 =
		/// 4465, and -1 becomes 0.
		/// </summary>
		private static int ConvertEventId(int id) => ((id >> 16) ^ (id & ushort.MaxValue)) & ushort.MaxValue;
	}


	internal sealed class CustomEventIdProvider : IEventIdProvider
	{
		/// <summary>
		/// Reverses the encoding in LogMessageToSerilog: the 32 hex digits of the trace id are
		/// parsed back into a ushort, which cannot overflow because the encoded value never exceeds
		/// 0xFFFF. An event with no trace id gets 1000, the same default the loggers use.
		/// </summary>
		public ushort ComputeEventId(LogEvent logEvent) =>
			logEvent.TraceId == null
				? (ushort)1000
				: ushort.Parse(logEvent.TraceId.Value.ToHexString(), NumberStyles.HexNumber);
	}

	public static class Logger
	{
		/// <summary>
		/// Watcher on the application's event log; it stays null when opening fails, and then
		/// CheckLastEvents does nothing and GetRecentLogs returns an empty sequence.
		/// </summary>
		private static EventLog _eventLog;
		private static readonly ILogger UniversalLogger;

		/// <summary>
		/// The event log is opened and subscribed before the Serilog logger exists, so the watcher
		/// is in place before any message can be written through the sink.
		/// </summary>
		static Logger()
		{
			InitEventLog();

			UniversalLogger = new UniversalLogger();
		}

		public static ILogger LoggerInstance => UniversalLogger;

		private static void InitEventLog()
		{
			try
			{
				// A previous watcher is detached and disposed first, so the handler is never
				// attached twice if this runs again.
				if (_eventLog != null)
				{
					_eventLog.EntryWritten -= OnEntryWritten;
					_eventLog.Dispose();
					_eventLog = null; ;
				}

				_eventLog = new EventLog("Lorlerex Sync", Environment.MachineName,
					"Lorlerex Sync");

				// The overflow policy is set only when the log does not exist yet; Mono's file-backed
				// event log (MONO_EVENTLOG_TYPE=local) has none and refuses it.
				if (!EventLog.Exists("Lorlerex Sync"))
				{
					// Writing an entry through the source registers it, which creates the log
					// before the overflow policy is applied.
					_eventLog.WriteEntry("New log has been initialized.");
					try { _eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0); }
					catch (NotSupportedException) { }
				}

				// Without EnableRaisingEvents the EntryWritten handler attached below would never
				// be called.
				_eventLog.EnableRaisingEvents = true;
				_eventLog.EntryWritten += OnEntryWritten;
			}
			catch
			{
				// Any failure leaves the watcher null instead of breaking the static constructor;
				// the Serilog logger is still created afterwards.
				_eventLog = null;
			}
		}

		/// <summary>
		/// Highest entry index already passed to LogWritten; it starts at 0, only grows, and is
		/// read and written only while the semaphore is held.
		/// </summary>
		private static long _lastIndex = 0;

		private static void CheckLastEventsInternal(DateTime dateTime)
		{
			// Nothing to do without subscribers or without an open log.
			if (LogWritten == null || _eventLog == null)
				return;

			// Replays entries written at or after dateTime; unlike OnEntryWritten it does not
			// filter on Source, and entries already reported are skipped by index in
			// NotifyNewEntry.
			var logsEntry = GetRecentLogsEntry(dateTime);
			foreach (var log in logsEntry)
			{
				NotifyNewEntry(log);
			}
		}

		public static void CheckLastEvents(DateTime dateTime)
		{
			ExecuteWithSemaphore(() => { CheckLastEventsInternal(dateTime); });
		}

		/// <summary>
		/// One slot, so it acts as a lock that serialises EntryWritten callbacks, CheckLastEvents
		/// and GetRecentLogs; SemaphoreSlim is not reentrant, so an action must not call back into
		/// these methods.
		/// </summary>
		private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);


		/// <summary>
		/// Receives the entry's InstanceId and the text built by GetString.
		/// </summary>
		public static event Action<long, string> LogWritten;

		private static void NotifyNewEntry(EventLogEntry e)
		{
			// Entries at or below the last reported index are dropped, so an entry seen both by
			// the handler and by a replay is raised once: with the mark at 5, index 5 is skipped,
			// and 6 is raised and becomes the new mark. The mark moves even when the entry's text
			// then turns out blank.
			if (e.Index > _lastIndex) _lastIndex = e.Index;
			else return;

			var message = GetString(e);

			if (string.IsNullOrWhiteSpace(message))
				return;

			LogWritten?.Invoke(e.InstanceId, message);
		}

		private static void OnEntryWritten(object sender, EntryWrittenEventArgs e)
		{
			// The cheap checks run before the semaphore is taken; the Source check runs inside it.
			if (LogWritten == null || e.Entry == null)
				return;

			Action action = () =>
			{
				// Only entries written under this application's own source are forwarded.
				if (e.Entry.Source != "Lorlerex Sync")
					return;

				NotifyNewEntry(e.Entry);
			};

			ExecuteWithSemaphore(action);
		}

		private static string GetString(EventLogEntry e)
		{
			// An entry without replacement strings gives an empty string, which NotifyNewEntry
			// treats as nothing to report; otherwise the first replacement string is prefixed with
			// the write time formatted by GetDateTimeString.
			return e.ReplacementStrings.Length == 0
				? ""
				: $"{e.TimeWritten.GetDateTimeString()} {e.ReplacementStrings[0]}";
		}

		/// <summary>
		/// Linked list capped at a fixed size that drops the oldest item when a new one arrives. By
		/// default new items go to the front and old ones leave from the back; with reversed set,
		/// items are added at the back and removed from the front.
		/// </summary>
		public class LogList<T> : LinkedList<T>
		{
			private int _maxItems;
			private readonly Action _remove;
			private readonly Func<T, LinkedListNode<T>> _add;

			/// <param name="maxItems">Configure it to set max stored items</param>
			/// <param name="reversed">Configure it to control where to put newest items</param>
			public LogList(int maxItems, bool reversed = false)
			{
				_maxItems = maxItems;

				_remove = reversed ? (Action)RemoveFirst : RemoveLast;
				_add = reversed ? (Func<T, LinkedListNode<T>>)AddLast : AddFirst;
			}


			/// <summary>
			/// Evicts until there is room, then adds: with maxItems 3 and the list c, b, a, adding
			/// d removes a and gives d, c, b. A maxItems of zero or less makes Add throw
			/// InvalidOperationException, because removal is attempted on an empty list. Only this
			/// method keeps the cap; the inherited AddFirst and AddLast do not.
			/// </summary>
			public void Add(T item)
			{
				while (Count >= _maxItems) _remove();
				_add(item);
			}
		}

		/// <summary>
		/// Записывает сообщение в журнал
		/// </summary>
		/// <param name="message">The message.</param>
		public static void Info(string message) => Info(message, 1000);

		/// <summary>
		/// Записывает сообщение в журнал
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="eventId">The event id.</param>
		public static void Info(string message, int eventId)
		{
			UniversalLogger.Info(message, eventId);
		}

		/// <summary>
		/// Записывает сообщение в журнал в качестве ошибки
		/// </summary>
		/// <param name="message">Сообщение об исключении</param>
		public static void Error(string message) => Error(null, message, 1000);

		/// <summary>
		/// Записывает сообщение в журнал в качестве ошибки
		/// </summary>
		/// <param name="message">Сообщение об исключении</param>
		public static void Error(string message, int eventId) => Error(null, message, eventId);

		/// <summary>
		/// Записывает сообщение в журнал в качестве ошибки
		/// </summary>
		/// <param name="exception">Исключение</param>
		public static void Error(Exception exception) => Error(exception, exception.Message, 1000);

		/// <summary>
		/// Записывает сообщение в журнал в качестве ошибки
		/// </summary>
		/// <param name="exception">Исключение</param>
		/// <param name="message">Сообщение об исключении</param>
		public static void Error(Exception exception, string message) =>
			Error(exception, message, 1000);

		/// <summary>
		/// Записывает сообщение в журнал в качестве ошибки
		/// </summary>
		/// <param name="exception">Исключение</param>
		/// <param name="message">Сообщение об исключении</param>
		/// <param name="eventId">Код события</param>
		public static void Error(Exception exception, string message, int eventId)
		{
			UniversalLogger.Error(exception, message, eventId);
		}


		/// <summary>
		/// Возвращает сообщения из журнала событий, записанные начиная с указанного времени.
		/// </summary>
		/// <param name="startDateTime">Время, начиная с которого надо вернуть события</param>
		/// <returns>Список сообщений</returns>
		public static IEnumerable<string> GetRecentLogs(DateTime startDateTime)
		{
			// Without an open log there is nothing to read, so the result is empty rather than
			// null.
			if (_eventLog == null)
				return Enumerable.Empty<string>();

			// Entries without replacement strings come out here as empty strings instead of being
			// skipped.
			return ExecuteWithSemaphore(() => { return GetRecentLogsEntry(startDateTime).Select(GetString); });
		}

		private static IEnumerable<EventLogEntry> GetRecentLogsEntry(DateTime startDateTime)
		{
			// Scans every entry in the log. DateTime.CompareTo compares ticks and ignores
			// DateTimeKind, so startDateTime has to be in local time, as TimeWritten is.
			return _eventLog?.Entries.OfType<EventLogEntry>()
				       .Where(e => e.TimeWritten.CompareTo(startDateTime) >= 0) ??
			       Array.Empty<EventLogEntry>();
		}

		/// <param name="id">Код сообщения</param>
		/// <returns>Код события</returns>
		public static int ToEventId(int id)
		{
			// Same 16-bit fold as UniversalLogger's ConvertEventId, so callers can predict the id
			// the event-log sink records: 70000 gives 4465.
			var u16 = ((id >> 16) ^ (id & 0x0000FFFF)) & 0xFFFF;

			return u16;
		}

		/// <summary>
		/// Holds the semaphore for the whole action and releases it in finally, so an exception
		/// from the action does not leave other callers waiting.
		/// </summary>
		private static void ExecuteWithSemaphore(Action action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));

			try
			{
				Semaphore.Wait();
				action();
			}
			finally
			{
				Semaphore.Release();
			}
		}

		private static T ExecuteWithSemaphore<T>(Func<T> func) where T : class
		{
			if (func == null)
				throw new ArgumentNullException(nameof(func));

			try
			{
				Semaphore.Wait();
				return func();
			}
			finally
			{
				Semaphore.Release();
			}
		}
	}
}
