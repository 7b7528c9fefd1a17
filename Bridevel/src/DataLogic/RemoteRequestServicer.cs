using System;
using System.Collections;
using System.Resources;
using System.Threading;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// This class supports remote requests that execute business transactions.  It is required since the remote request
	/// could be running for a long time making the results from a request object useless.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public sealed class RemoteRequestServicer : System.MarshalByRefObject {
		// This class runs a transaction on a separate thread and maintains a collection of objects with the status of the transactions.
		private static Hashtable stateArray = new Hashtable();
	  
		/// <summary>
		/// stateArray is static, so all instances share it. It is keyed by request name and guarded
		/// by a lock on this type.
		/// </summary>
		public RemoteRequestServicer() {
		}

		public bool Invoke(
			string name, 
			string databaseInstanceName, 
			string className, 
			string libraryName, 
			string methodName, 
			params object[] args) 
		{
			if (name == null)
				throw new ArgumentNullException("name");
			if (databaseInstanceName == null)
				throw new ArgumentNullException("databaseInstanceName");
			if (className == null)
				throw new ArgumentNullException("className");
			if (libraryName == null)
				throw new ArgumentNullException("libraryName");
			if (methodName == null)
				throw new ArgumentNullException("methodName");
		
			lock (typeof(RemoteRequestServicer)) {
				// Cleanup runs before the duplicate check, so a request that ended over 12 hours
				// ago frees its name for reuse.
				Cleanup();
		
				// A name is rejected while its request is running or ended less than 12 hours ago.
				if (stateArray[name] != null)
					throw new DataManagerException("RemoteTransactionExists", name);

				RemoteRequestState asyncState = new RemoteRequestState(name, databaseInstanceName, className, libraryName, methodName, args);
				stateArray.Add(name, asyncState);

				Thread thread = new Thread(new ThreadStart(asyncState.ThreadProc));
				// Set before Start so AbortRequest can reach the thread. ThreadProc clears it on
				// exit.
				asyncState.Thread = thread; // For the AbortRequest method.
				thread.Name = name;
				thread.Start();
		
				// Wait a little while to see if the transaction will start running right away.
				// This allows for immediate detection of a WCF Binding error.
				Thread.Sleep(200);
				// Returns false if the thread ended within 200 ms. The lock is held during the
				// sleep, so other calls wait.
				return thread.IsAlive;
			}
		}
	
		public void RemoveInactiveRequests() {
			lock (typeof(RemoteRequestServicer)) {
				Cleanup();
			}
		}
	
		private void Cleanup() {
			// Monitor locks are reentrant, so calling this from inside Invoke's lock does not
			// block.
			lock (typeof(RemoteRequestServicer)) {
				// Clear out any old transaction requests.
				ArrayList requestList = new ArrayList(stateArray.Keys);
				for (int i = requestList.Count - 1; i >= 0; i--) {
					string requestName = (string)requestList[i];
					RemoteRequestState requestState = (RemoteRequestState)stateArray[requestName];
					if (!requestState.ProcessActive) {
						// Finished requests are kept for 12 hours so callers can still read their
						// state. A request ending at 09:00 UTC is removed by the first cleanup
						// after 21:00 UTC.
						if (requestState.EndTime < DateTime.UtcNow.AddHours(-12)) {
							stateArray.Remove(requestName);
						}
					}
				}
			}
		}
		
		public void AbortRequest(string name) {
			lock (typeof(RemoteRequestServicer)) {
				RemoteRequestState requestState = this.GetRequestState(name);
				// A null thread means the request has already ended, so nothing is aborted.
				if (requestState != null && requestState.Thread != null) {
					requestState.Thread.Abort();
				}
			}	
		}
	
		public RemoteRequestState GetRequestState(string name) {
			lock (typeof(RemoteRequestServicer)) {
				return (RemoteRequestState)stateArray[name];
			}
		}
	}
}
