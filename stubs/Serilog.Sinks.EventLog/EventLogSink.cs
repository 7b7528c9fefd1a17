// A stand-in for the Serilog.Sinks.EventLog package (WriteTo.EventLog, IEventIdProvider), for builds and
// tests here. Only the members the project calls: it renders each event with the output template and
// writes it to System.Diagnostics.EventLog under the given source, with the event id from the provider.
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog.Sinks.EventLog
{
    /// <summary>Chooses the event log entry id for a log event.</summary>
    public interface IEventIdProvider
    {
        ushort ComputeEventId(LogEvent logEvent);
    }

    public sealed class EventLogSink : ILogEventSink
    {
        private const int MaxMessageLength = 31839;
        private readonly string _source;
        private readonly string _logName;
        private readonly string _machineName;
        private readonly MessageTemplateTextFormatter _formatter;
        private readonly IEventIdProvider _eventIdProvider;

        public EventLogSink(string source, string logName, string machineName, bool manageEventSource,
            string outputTemplate, IFormatProvider formatProvider, IEventIdProvider eventIdProvider)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _logName = string.IsNullOrEmpty(logName) ? "Application" : logName;
            _machineName = string.IsNullOrEmpty(machineName) ? "." : machineName;
            _formatter = new MessageTemplateTextFormatter(outputTemplate ?? "{Message}", formatProvider);
            _eventIdProvider = eventIdProvider;

            if (manageEventSource)
            {
                try
                {
                    if (!System.Diagnostics.EventLog.SourceExists(_source, _machineName))
                        System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(_source, _logName) { MachineName = _machineName });
                }
                catch (Exception ex)
                {
                    Debugging.SelfLog.WriteLine("EventLog source {0} could not be created: {1}", _source, ex);
                }
            }
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            _formatter.Format(logEvent, writer);
            var text = writer.ToString();
            if (text.Length > MaxMessageLength)
                text = text.Substring(0, MaxMessageLength);

            // With no provider the entry id here is 0, unlike the Serilog.Sinks.EventLog package,
            // which falls back to an id hashed from the event's message template.
            var eventId = _eventIdProvider?.ComputeEventId(logEvent) ?? 0;
            using (var log = new System.Diagnostics.EventLog(_logName, _machineName, _source))
                log.WriteEntry(text, ToEntryType(logEvent.Level), eventId);
        }

        private static EventLogEntryType ToEntryType(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal:
                case LogEventLevel.Error:
                    return EventLogEntryType.Error;
                case LogEventLevel.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }
    }
}

namespace Serilog
{
    public static class LoggerConfigurationEventLogExtensions
    {
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration,
            string source, string logName = null, string machineName = ".", bool manageEventSource = false,
            string outputTemplate = "{Message}{NewLine}{Exception}", IFormatProvider formatProvider = null,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum, IEventIdProvider eventIdProvider = null)
        {
            if (loggerConfiguration == null)
                throw new ArgumentNullException(nameof(loggerConfiguration));
            var sink = new EventLogSink(source, logName, machineName, manageEventSource, outputTemplate,
                formatProvider, eventIdProvider);
            return loggerConfiguration.Sink(sink, restrictedToMinimumLevel);
        }
    }
}
