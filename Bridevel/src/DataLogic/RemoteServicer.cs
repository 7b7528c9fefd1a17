using System;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Base Class for all Remoting Server-Side Classes (Document, Service, and Transaction)
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public abstract class RemoteServicer : System.MarshalByRefObject
	{
		protected RemoteServicer()
		{
		}

		protected void PreInitialize(string loginToken, string databaseInstanceName)
		{
			// Every remote servicer calls this with the first two tab-separated fields before it
			// creates its data object.
			RemoteDbms.CheckDatabaseOpen(loginToken, databaseInstanceName);
		}
	}
}
