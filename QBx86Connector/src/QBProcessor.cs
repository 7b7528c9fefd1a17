/*
 * Wraps a QBXMLRP2 RequestProcessor2 COM object in a connection-then-session lifecycle.
 * OpenConnection creates and opens it, BeginSession stores the ticket that ProcessRequest sends,
 * and EndSession and CloseConnection undo these steps in reverse order. Each of these methods runs
 * through Process, which maps COM failures to QBProcessorException by HRESULT. The blocking COM
 * open and begin calls run on pool tasks with timeouts, so a hang becomes an exception.
 */
using System;
using System.Threading.Tasks;
using Connector.Interfaces;
using QBXMLRP2Lib;
using System.IO;
using Connector.Server;
using System.Runtime.InteropServices;

namespace QBx86Connector
{
    internal class QBProcessor : IDisposable
    {
        /// <summary>
        /// Timeouts for the pool tasks: 60 seconds to open the connection, 3 minutes to begin a
        /// session, and 13 minutes when extended waiting is requested.
        /// </summary>
        private static readonly TimeSpan OpenConnectionTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan BeginSessionTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan BeginSessionExtendedTimeout = TimeSpan.FromMinutes(13);

        private const string ApplicationName = "Lorlerex Sync";

        /// <summary>
        /// Non-null exactly while a connection is open. Only OpenConnection and CloseConnection
        /// assign it, and IsConnectionOpened reports it.
        /// </summary>
        private QBXMLRP2Lib.RequestProcessor2 requestProcessor;
        /// <summary>
        /// Session ticket from BeginSession; non-null marks an open session, and the ticket is
        /// passed to each ProcessRequest and EndSession call.
        /// </summary>
        private string ticket;

        /// <summary>
        /// Null without a session; otherwise the COM object is queried outside Process, so a
        /// failure here reaches the caller unmapped.
        /// </summary>
        public string CurrentCompanyFileName => ticket == null ? null : requestProcessor?.GetCurrentCompanyFileName(ticket);
        public DateTime? OpenConnectionTime { get; private set; }

        public QBProcessor()
        {
        }

        /// <summary>
        /// A QBProcessorException is rethrown untouched, so timeouts and precise errors raised
        /// inside the action keep their category. A COMException is mapped by its HRESULT, and
        /// unknown codes fall to QuickBooks. Anything else becomes a QuickBooks error: for example,
        /// 'session is not started' comes out as 'error processing QuickBooks: session is not
        /// started'.
        /// </summary>
        private T Process<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch(QBProcessorException)
            {
                throw;
            }
            catch (COMException comException)
            {
                switch (comException.ErrorCode)
                {
                    case unchecked((int)0x80040154):
                    case unchecked((int)0x80040408):
                        throw new QBProcessorException(QBProcessorError.NoConnection, comException.ErrorCode, comException);
                    case unchecked((int)0x80040417):
                        throw new QBProcessorException(QBProcessorError.InvalidXML, comException.ErrorCode, comException);
                    case unchecked((int)0x80040438):
                        throw new QBProcessorException(QBProcessorError.InvalidAppID, comException.ErrorCode, comException);
                    case unchecked((int)0x80040418):
                    case unchecked((int)0x8004041A):
                    case unchecked((int)0x8004041D):
                    case unchecked((int)0x80040420):
                        throw new QBProcessorException(QBProcessorError.InvalidTicket, comException.ErrorCode, comException);
                    case unchecked((int)0x80040430):
                        throw new QBProcessorException(QBProcessorError.QBVersionMismatch, comException.ErrorCode, comException);
                    case unchecked((int)0x8004040A):
                        throw new QBProcessorException(QBProcessorError.BufferSizeExceeded, comException.ErrorCode, comException);
                    case unchecked((int)0x80040435):
                        throw new QBProcessorException(QBProcessorError.AnotherQuickBooksRunning, comException.ErrorCode, comException);
                    case unchecked((int)0x80040414):
                        throw new QBProcessorException(QBProcessorError.QuickBooksBusy, comException.ErrorCode, comException);
                    default:
                        throw new QBProcessorException(QBProcessorError.QuickBooks, comException.ErrorCode, comException);
                }
            }
            catch (Exception ex)
            {
                throw new QBProcessorException(QBProcessorError.QuickBooks, ex);
            }
        }

        private void Process(Action action)
        {
            Process<object>(() => { action(); return null; });
        }

        public void OpenConnection()
        {
            Process(() =>
            {
                if (requestProcessor != null)
                    throw new Exception("connection is already opened");

                requestProcessor = new QBXMLRP2Lib.RequestProcessor2Class();

                // On any failure, including the timeout, the outer try releases the half-opened
                // COM object and resets the state, so OpenConnection can be retried.
                try
                {
                    try
                    {
                        // Hanging during opening connection
                        var t = Task.Run(() =>
                        {
                            requestProcessor.OpenConnection2("", ApplicationName, QBXMLRPConnectionType.localQBD);
                        });

                        // When the wait expires the task keeps running; the timeout error thrown
                        // here is handled by the cleanup catch below.
                        if (!t.Wait(OpenConnectionTimeout))
                        {
                            throw new QBProcessorException(QBProcessorError.NoConnection, "cannot open connection");
                        }

                        OpenConnectionTime = DateTime.Now;
                    }
                    catch (AggregateException ex)
                    {
                        // Wait wraps a fault from the task; rethrowing the inner exception lets
                        // Process map the original COMException by its code.
                        throw ex.InnerException;
                    }
                }
                catch
                {
                    if (Marshal.IsComObject(requestProcessor)) Marshal.ReleaseComObject(requestProcessor);
                    requestProcessor = null;
                    OpenConnectionTime = null;
                    throw;
                }
            });
        }

        public void CloseConnection()
        {
            Process(() =>
            {
                // Check for already closed connection for safe use in finalizers and whenever
                if (requestProcessor != null)
                {
                    // The unlocked check skips the lock when already closed. The second check,
                    // under the lock shared with EndSession, keeps two callers from closing and
                    // releasing the same object.
                    lock (requestProcessorSyncObject)
                    {
                        if (requestProcessor != null)
                        {
                            try
                            {
                                requestProcessor.CloseConnection();
                                if (Marshal.IsComObject(requestProcessor)) System.Runtime.InteropServices.Marshal.ReleaseComObject(requestProcessor);
                            }
                            finally
                            {
                                // Cleared in finally, so even a failing close leaves the
                                // not-opened state and a later call does nothing.
                                requestProcessor = null;
                                OpenConnectionTime = null;
                            }
                        }
                    }
                }
            });
        }

        public bool IsConnectionOpened
        {
            get { return requestProcessor != null; }
        }

        /// <summary>
        /// Requires an open connection and no current session; extendedTimeout selects the
        /// 13-minute wait over the 3-minute one.
        /// </summary>
        public void BeginSession(string fileName, bool extendedTimeout)
        {
            Process(() =>
            {
                if (requestProcessor == null)
                    throw new Exception("connection is not opened");

                // Check for already opened session
                if (ticket != null)
                    throw new Exception("session is already opened");

                try
                {
                    // Hanging during opening session
                    var t = Task.Run(() =>
                    {
                        QBProcessorException preciseFileNotFoundException = null;

                        // Checked before the COM call but used only if that call fails, replacing
                        // its error with a clearer message. A missing file with a successful call
                        // still yields a ticket.
                        if (!string.IsNullOrEmpty(fileName) && !File.Exists(fileName))
                            preciseFileNotFoundException = new QBProcessorException(QBProcessorError.QuickBooks, $"The company file does not exist: '{fileName}'");

                        try
                        {
                            // The task returns the ticket; a non-null ticket is what marks
                            // the session as open.
                            return requestProcessor.BeginSession(fileName ?? "", QBFileMode.qbFileOpenDoNotCare);
                        }
                        // "Unlike previous versions of QBFC, QBFC versions 5.0 and later do not raise an error if you specify 
                        // a file name that doesnt exist; instead, the QBFC session opens Quickbooks Desktop and loads the 
                        // specified file name into Quickbooks Desktop."
                        catch
                        {
                            if (preciseFileNotFoundException != null)
                                throw preciseFileNotFoundException;
                            else
                                throw;
                        }
                    });


                    // On timeout, a continuation waits for the late call. If it succeeds, the
                    // continuation ends that session on the processor captured in a local, since
                    // the field may change by then, and swallows any error. The ticket field stays
                    // null.
                    if (!t.Wait(extendedTimeout ? BeginSessionExtendedTimeout : BeginSessionTimeout))
                    {
                        var processor = requestProcessor;
                        t.ContinueWith(late => { try { processor.EndSession(late.Result); } catch { } }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        throw new QBProcessorException(QBProcessorError.NoAccessToCompanyFile, "cannot open company file");
                    }

                    ticket = t.Result;
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException;
                }
            });
        }

        public void EndSession()
        {
            Process(() =>
            {
                // Returns quietly when there is nothing to end, so cleanup paths can always call
                // it; the check repeats under the shared lock.
                if (requestProcessor == null || ticket == null) return;

                lock (requestProcessorSyncObject)
                {
                    if (requestProcessor == null || ticket == null) return;

                    try
                    {
                        requestProcessor.EndSession(ticket);
                    }
                    finally
                    {
                        // Dropped even if EndSession throws, so IsSessionStarted turns false and a
                        // new BeginSession is allowed.
                        ticket = null;
                    }
                }
            }); // Process
        }

        public bool IsSessionStarted
        {
            get { return ticket != null; }
        }

        /// <summary>
        /// Sends one qbXML request over the current session and returns the response string; a
        /// connection and a session must both exist.
        /// </summary>
        public string ProcessRequest(string requestXml)
        {
            return Process(() =>
            {
                if (requestProcessor == null)
                    throw new Exception("connection is not opened");

                if (ticket == null)
                    throw new Exception("session is not started");

                return requestProcessor.ProcessRequest(ticket, requestXml);
            });
        }

        #region IDisposable Members

        private object requestProcessorSyncObject = new object();

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // this method is called by user - finalization should be suppressed
        }

        ~QBProcessor()
        {
            // This method is called by finalizer - no need to GC.SuppressFinalize() as it is impossible
            Dispose(false);
        }

        /// <summary>
        /// The disposing argument does not change the work: both paths end the session and close
        /// the connection once, and the disposed flag makes repeat calls no-ops.
        /// </summary>
        public virtual void Dispose(Boolean disposing)
        {
            if (disposed) return;

            SafeEndSessionAndCloseConnection();

            disposed = true; // declare object as disposed
        }

        /// <summary>
        /// EndSession must run first: it returns early without a connection, so closing first would
        /// leave the ticket set. Each step swallows its own exception, so a failing EndSession
        /// still lets the connection close.
        /// </summary>
        public void SafeEndSessionAndCloseConnection()
        {
            try { EndSession(); } catch { }
            try { CloseConnection(); } catch { }
        }

        #endregion
    }

}
