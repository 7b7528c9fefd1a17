/*
 * Exception that pairs a message with a OneSError code and a do-not-retry flag for callers to
 * check.
 */
using System;
using Connector.Interfaces;

namespace OneSConnector
{
    public class OneSException : Exception
    {
        public OneSError Error { get; private set; }
        public bool DoNotRetry { get; private set; }

        public OneSException(OneSError error, string message, bool doNotRetry = false) : base(message)
        {
            this.Error = error;
            this.DoNotRetry = doNotRetry;
        }

        /// <summary>
        /// Leaves DoNotRetry at its default of false.
        /// </summary>
        public OneSException(OneSError error, string message, Exception innerException) : base(message, innerException)
        {
            this.Error = error;
        }
    }
}
