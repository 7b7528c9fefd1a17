/*
 * Records one background request and runs it. The request creates a business transaction object by
 * class and library name and calls one of its methods by reflection. Progress and outcome are kept
 * for callers polling from other threads. ThreadProc runs on the worker thread. It logs start and
 * end to the event log and copies each Progress event's counts and texts into fields. It stores
 * any exception instead of rethrowing it. The values pollers read are guarded by locking this
 * instance. ProcessActive turns false once the finally block sets endTime.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Threading;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// This class holds all of the state information for a remote request.
	/// </summary>
	[Serializable]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public sealed class RemoteRequestState {
		/// <summary>
		/// Marked NonSerialized so a serialized copy carries no Thread. It is set to null when
		/// ThreadProc finishes.
		/// </summary>
		[NonSerialized] private Thread thread;
		private string name;
		private string databaseInstanceName;
		private string className;
		private string libraryName;
		private string methodName;
		private object[] methodArgs;
		private DateTime startTime;
		/// <summary>
		/// Defaults to DateTime.MinValue, so the request reads as active from construction until
		/// ThreadProc ends.
		/// </summary>
		private DateTime endTime;
		private int currentCount;
		private int maxCount;
		private string statusText;
		private string statusText2;
		private Exception exception;
	
		internal RemoteRequestState(string name, string databaseInstanceName, string className, 
									string libraryName, string methodName, object[] methodArgs) {
			this.name = name;
			this.databaseInstanceName = databaseInstanceName;
			this.className = className;
			this.libraryName = libraryName;
			this.methodName = methodName;
			this.methodArgs = methodArgs;
		}

		internal void ThreadProc() {
			try {
				// Creates the "Visual" source in the "VisualRemoteRequests" log if it is missing.
				// If this throws, the catch below records the exception and the method is never
				// invoked.
				if (!EventLog.SourceExists("Visual"))
					EventLog.CreateEventSource("Visual", "VisualRemoteRequests");

				ResourceManager messages = new ResourceManager("Bridevel.Messages", System.Reflection.Assembly.GetExecutingAssembly());
				string startingText = messages.GetString("RemoteTransactionStarting");
				string endingText = messages.GetString("RemoteTransactionEnding");
				EventLog.WriteEntry("Visual", string.Format(startingText, this.name), EventLogEntryType.Information);

				this.startTime = DateTime.UtcNow;
				this.endTime = DateTime.MinValue;
			
				// The transaction's constructor receives the instance name as its only argument.
				object[] transactionArgs = new object[]{this.databaseInstanceName};
				IBusinessTransaction transaction = (IBusinessTransaction)Dbms.CreateObject(this.className, this.libraryName, transactionArgs);
				transaction.Progress += new ProgressEventHandler(this.transaction_Progress);
			
				// Get a list of types that represent the specified arguments.
				Type type = transaction.GetType();
				int count = 0;
				// The method is matched on the runtime type of each argument, so parameter types
				// must match exactly. A null argument makes GetType throw, and that exception is
				// recorded below.
				Type[] argTypes = new Type[this.methodArgs.Length];
				foreach (object arg in this.methodArgs) {
					argTypes[count++] = arg.GetType();
				}
			
				// GetMethod returns null when no overload matches. Invoke then throws, and that
				// exception is recorded like any other.
				MethodInfo method = type.GetMethod(this.methodName, argTypes);
				method.Invoke(transaction, this.methodArgs);
				EventLog.WriteEntry("Visual", string.Format(endingText, this.name), EventLogEntryType.Information);
			}
			catch (Exception e) {
				// The exception is kept for HasError. For the log, the inner message is appended
				// after a blank line.
				this.exception = e;
				string message = e.Message;
				if (e.InnerException != null) {
					message = message + "\n\n" + e.InnerException.Message;
				}
				// The log write is wrapped so that a logging failure cannot escape the worker
				// thread.
				try {
					EventLog.WriteEntry("Visual", message, EventLogEntryType.Error);
				}
				catch (Exception) {
				}
			}
			finally {
				// Runs on success and failure alike, so ProcessActive always ends false and the
				// thread reference is dropped.
				this.endTime = DateTime.UtcNow;
				this.thread = null;
			}
		}

		internal Thread Thread {
			get { lock(this) {return this.thread;} }
			set { lock(this) {this.thread = value;} }
		}
	
		/// <summary>
		/// Runs on the worker thread. The lock keeps the four values consistent with one another as
		/// seen by the getters.
		/// </summary>
		private void transaction_Progress(object sender, ProgressEventArgs e) {
			lock (this) {
				this.currentCount = e.CurrentCount;
				this.maxCount = e.MaxCount;
				this.statusText = e.StatusText;
				this.statusText2 = e.StatusText2;
			}
		}
	  
		/// <summary>
		/// True until endTime moves off MinValue, which happens only in ThreadProc's finally block.
		/// </summary>
		public bool ProcessActive {
			get { lock (this) {
				return (this.endTime == DateTime.MinValue);
				}
			}
		}
		
		public bool HasError {
			get { lock (this) { return (this.exception != null); } }
		}
		
		/// <summary>
		/// This is the name that was assigned to the background process.
		/// </summary>
		public string Name {
			get { return this.name; }
		}
		public string DatabaseInstanceName {
			get { return this.databaseInstanceName; }
		}
		public string ClassName {
			get { return this.className; }
		}
		public string LibraryName {
			get { return this.libraryName; }
		}
		public string MethodName {
			get { return this.methodName; }
		}
		public DateTime StartTime {
			get { lock (this) { return this.startTime; } }
		}
		/// <summary>
		/// This is the time the transction ended (UTC).
		/// </summary>
		public DateTime EndTime {
			get { lock (this) { return this.endTime; } }
		}
		public int CurrentCount {
			get { lock (this) { return this.currentCount; } }
		}
		public int MaxCount {
			get { lock (this) { return this.maxCount; } }
		}
		public string StatusText {
			get { lock (this) { return this.statusText; } }
		}
		public string StatusText2 {
			get { lock (this) { return this.statusText2; } }
		}
	}
}
