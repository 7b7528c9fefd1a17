/*
 * Event data that carries one message string, stored exactly as given, null included.
 */
using System;

namespace TalraVan.Logging
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
