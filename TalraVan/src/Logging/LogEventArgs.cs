/*
 * Event data for one log line. A null sender is replaced by a default LogSender, and every sender
 * other than a library sender gets its type and id prefixed to the message.
 */
using System;

namespace TalraVan.Logging
{
    public class LogEventArgs: EventArgs
    {
        public LogEventArgs(string message, LogSender sender)
        {
            Sender = sender ?? new LogSender();
            Message = Sender.Type == SenderType.Library
                ? message
                : $"{Sender.Type},{Sender.Id} {message}";
        }

        public string Message { get; private set; }

        public LogSender Sender { get; }
    }
}
