/*
 * Declares the WEB_SESSION table keyed by USER_ID and APPLICATION_ID. Before each operation, it
 * checks that the dataspace is at least version 9.0.5.
 */
using System;

using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Represents a DataDocument for WebSession
	/// </summary>
	public class WebSessionDataDocument : DataDocument
	{

		#region Private fields
		private ApplGlobal applGlobal;
		#endregion

		#region Constructors / Destructor
		/// <summary>
		/// Default constructor for a WebSessionDataDocument.
		/// </summary>
		public WebSessionDataDocument()
		{
			DeclareTable("VMFG", "WEB_SESSION", "USER_ID", "APPLICATION_ID");
		}
		#endregion

		#region Methods
		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();
			// The ApplGlobal document is added to disposables so it is released along with this
			// document. It must be loaded before DataspaceVersion is read, and a negative
			// comparison result stops the operation with an exception.
			applGlobal = new ApplGlobal(DatabaseInstanceName);
			disposables.Add(applGlobal);
			applGlobal.Load();
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "9.0.5") < 0)
				throw new System.Exception("This api is not supported below database version 9.0.5.");
			// Declared table earlier base on old dataspace	
			DeclareTable("VMFG", "WEB_SESSION", "USER_ID", "APPLICATION_ID");
		}

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}
		#endregion
	}
}
