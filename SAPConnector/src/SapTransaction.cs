/*
 * Wraps an RFC transaction tied to one SapConnection. Commit commits it on the connection's
 * destination, and Rollback ends that destination's session context. Both wrap failures in
 * SAPConnectorException. Both also clear the connection's CurrentTransaction in a finally block,
 * so the connection stops referring to this transaction after success or failure alike.
 */
using SAP.Middleware.Connector;
using System;

namespace SAPConnector
{
    public class SapTransaction : RfcTransaction
    {
        private readonly SapConnection _connection;
        /// <summary>
        /// Keeps the connection to reach its Destination and to reset its CurrentTransaction when
        /// the transaction ends.
        /// </summary>
        public SapTransaction(SapConnection connection)
        {
            _connection = connection;
        }

        public void Commit()
        {
            try
            {
                base.Commit(_connection.Destination);
            }
            catch (Exception ex)
            {
                throw new SAPConnectorException("An error occurred when trying to commit current transaction. Check inner exception for details.", ex);
            }
            finally
            {
                _connection.CurrentTransaction = null;
            }
        }

        /// <summary>
        /// Ends the destination's session context, which drops the postings still waiting for a
        /// commit, and wraps any failure in SAPConnectorException.
        /// </summary>
        public void Rollback()
        {
            try
            {
                RfcSessionManager.EndContext(_connection.Destination);
            }
            catch (Exception ex)
            {
                throw new SAPConnectorException("An error occurred when trying to Rollback current transaction. Check inner exception for details.", ex);
            }
            finally
            {
                _connection.CurrentTransaction = null;
            }
        }
    }
}
