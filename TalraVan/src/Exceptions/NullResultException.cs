/*
 * Defines exception types that carry data beyond Message: a code, a step number, a reason, details
 * text, a repeat flag, a help url or a service flag. Several build their message from SyncText
 * resource templates. The Reason-bearing types keep their text in a property that catch blocks can
 * read directly.
 */
using System;
using TalraVan.Resources;

namespace TalraVan.Exceptions
{
    public class ADIntegrationException : Exception
    {
        /// <summary>
        /// Same enum type as ADSynchronizationResultParam.ErrorCode, so a caught exception's code
        /// can be copied into that result.
        /// </summary>
        public ADIntegrationExceptionCode Code { get; }
        public ADIntegrationException(ADIntegrationExceptionCode code, string message) : base(message) => Code = code;
        public ADIntegrationException(ADIntegrationExceptionCode code, string message, Exception innerException) : base(message, innerException) => Code = code;
    }

    public class NullResultException : Exception
    {
        public NullResultException(string description)
            : base(string.Format(SyncText.NullResult, description)) { }
    }

    public class WaitForDataTimeoutException : Exception
    {
        /// <summary>
        /// Formats the date with the "d" short-date pattern of the current culture, dropping the
        /// time part.
        /// </summary>
        public WaitForDataTimeoutException(DateTime date)
            : base(string.Format(SyncText.Db_WaitDataTimeout, date.ToString("d"))) { }
    }

    public class RejectOnStepException : Exception
    {
        public int Step { get; private set; }

        public RejectOnStepException(string message, int resonOnStep, Exception inner = null)
            : base(message, inner)
        {
            Step = resonOnStep;
        }
    }

    public class SyncCatalogException : Exception
    {
        /// <summary>
        /// Not set by either constructor; assign it after creating the exception.
        /// </summary>
        public string HelpUrl { get; set; }

        public SyncCatalogException(string message): this(message, null)
        {
        }

        public SyncCatalogException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class DetailsException : Exception
    {
        public string MessageDetails { get; private set; }

        public bool RepeatProcessing { get; private set; }

        public DetailsException(string message) : this(message, null, false, null)
        {
        }

        public DetailsException(string message, string messageDetails, bool repeatProcessing = false)
                : this(message, messageDetails, repeatProcessing, null)
        {
        }

        public DetailsException(string message, Exception innerException) : this(message, null, false, innerException)
        {
        }

        public DetailsException(string message, bool repeatProcessing, Exception innerException) : this(message, null, repeatProcessing, innerException)
        {
        }

        public DetailsException(string message, string messageDetails, Exception innerException) : this(message, messageDetails, false, innerException)
        {
        }

        /// <summary>
        /// Every other constructor chains here, passing null for messageDetails and false for
        /// repeatProcessing where they are not given.
        /// </summary>
        public DetailsException(string message, string messageDetails, bool repeatProcessing, Exception innerException) : base(message, innerException)
        {
            MessageDetails = messageDetails;
            RepeatProcessing = repeatProcessing;
        }
    }
    
    public class JobAbortException : Exception
    {
        public string Reason { get; private set; }
        public JobAbortException(string reason, Exception inner = null)
            : base(reason, inner)
        {
            Reason = reason;
        }
        /// <summary>
        /// Runs string.Format on the format and arguments, so placeholders must match obj; the
        /// formatted text becomes both Message and Reason.
        /// </summary>
        public JobAbortException(string format, params object[] obj) : base(string.Format(format, obj))
        {
            Reason = string.Format(format, obj);
        }
    }

    public class JobAbortNoTaskException : JobAbortException
    {
        /// <summary>
        /// The cast picks the (string, Exception) constructor; a bare null would fit both it and
        /// the params object[] overload, which makes the call ambiguous.
        /// </summary>
        public JobAbortNoTaskException(string reason) : base(reason, (Exception)null)
        {
        }
    }

    public class JobAbortNoSourceFileException : JobAbortException
    {
        public JobAbortNoSourceFileException(string reason) : base(reason, (Exception)null)
        {
        }
    }

    /// <summary>
    /// Derives from Exception, not JobAbortException, so a catch for JobAbortException does not
    /// catch it.
    /// </summary>
    public class JobRetryException : Exception
    {
        public string Reason { get; private set; }
        public JobRetryException(string reason, Exception inner = null)
            : base(reason, inner)
        {
            Reason = reason;
        }
        public JobRetryException(string format, params object[] obj) : base(string.Format(format, obj))
        {
            Reason = string.Format(format, obj);
        }
    }

    public class POMatchingException : Exception
    {
        /// <summary>
        /// Null unless the two-argument constructor ran or the property was set, so it tells "not
        /// stated" apart from true and false.
        /// </summary>
        public bool? IsService { get; set; }
        public POMatchingException() { }
        public POMatchingException(string message) : base(message) { }
	    public POMatchingException(string message, bool isService) : base(message) { IsService = isService; }
    }

    /// <summary>
    /// Inherits from POMatchingException, so handlers for POMatchingException also catch it;
    /// IsService stays null.
    /// </summary>
    public class PONoItemsException : POMatchingException
    {
        public PONoItemsException(string message) : base(message)
        {
        }
    }

    public class GRMatchingException : Exception
    {
        public GRMatchingException() { }
        public GRMatchingException(string message) : base(message) { }
    }
    
    public class LineAbortException : Exception
    {
        public string Reason { get; private set; }
        /// <summary>
        /// Reason is not passed to the base constructor, so Message keeps the default text and the
        /// reason is held only in Reason.
        /// </summary>
        public LineAbortException(string reason)
        {
            Reason = reason;
        }
        
        public LineAbortException(string format, params object[] obj)
        {
            Reason = string.Format(format, obj);
        }
    }

    public class TablePkCollisionException : Exception
    {
        public TablePkCollisionException() {}
    }
    
    public class TaskChangeAbortException : Exception
    {
        public string Reason { get; private set; }
        /// <summary>
        /// As in LineAbortException, the text goes only to Reason, not to Message.
        /// </summary>
        public TaskChangeAbortException(string reason)
        {
            Reason = reason;
        }
        
        public TaskChangeAbortException(string format, params object[] obj)
        {
            Reason = string.Format(format, obj);
        }
    }
    
    public class TaskSearchException : Exception
    {
        public TaskSearchException() {}
    }
}
