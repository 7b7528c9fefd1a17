/*
 * Exception carrying a QBProcessorError category plus optional details. Error is set by every
 * constructor, ErrorCode only by the code-taking one, and StatusCode and StatusMessage only by the
 * message one.
 */
using Connector.Interfaces;
using System;

namespace QBx86Connector
{
    public class QBProcessorException : Exception
    {
        private const string ExceptionErrorMessage = "error processing QuickBooks";

        public QBProcessorError Error { get; }

        public int? ErrorCode { get; }

        public int? StatusCode { get; }

        public string StatusMessage { get; }

        public QBProcessorException(QBProcessorError error)
            : this(error, ExceptionErrorMessage)
        {

        }

        public QBProcessorException(QBProcessorError error, string message, int? statusCode = null, string statusMessage = null)
            : base(message)
        {
            Error = error;
            StatusCode = statusCode;
            StatusMessage = statusMessage;
        }

        /// <summary>
        /// Keeps the inner exception and prefixes its message, so 'cannot open' becomes 'error
        /// processing QuickBooks: cannot open'.
        /// </summary>
        public QBProcessorException(QBProcessorError error, Exception ex)
            : base(string.Format("{0}: {1}", ExceptionErrorMessage, ex.Message), ex)
        {
            this.Error = error;
        }

        public QBProcessorException(QBProcessorError error, int errorCode, Exception ex)
            : this(error, ex)
        {
            this.ErrorCode = errorCode;
        }
    }
}
