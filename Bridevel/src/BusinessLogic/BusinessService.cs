using System;
using System.ComponentModel;
using System.Reflection;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.BusinessLogic
{
	/// <summary>
    /// <c>BusinessService</c> class
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
	public class BusinessService : BusinessObject, IBusinessService
	{
		#region Constructors
        /// <summary>
        /// Business Service default constructor.
        /// </summary>
		protected BusinessService() : base() {}
        
        /// <summary>
        /// Constructor to provide dataconnection assignment.
        /// </summary>
		protected BusinessService (string databaseInstanceName) : base(databaseInstanceName) {}
		#endregion

		#region Methods
        /// <summary>
        /// Checks whether a private, VMfg-only service may be used by the calling program.
        /// </summary>
        /// <param name="obj">object to be checked.</param>
		public static bool CheckVmfgAttributes(object obj)
		{
			// Types without the attribute, or with IsPrivate false, are always allowed.
			VmfgIsPrivate[] isPrivateAttr = (VmfgIsPrivate[])obj.GetType().GetCustomAttributes(typeof(VmfgIsPrivate), true);
			if (isPrivateAttr.Length == 0) return true;
			if (!isPrivateAttr[0].IsPrivate) return true;
			// For private services, verify the program caller is a VMfg service.
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			if (entryAssembly == null) return false;
			byte[] publicKeyToken = entryAssembly.GetName().GetPublicKeyToken();
			if (publicKeyToken == null || publicKeyToken.Length == 0) return false;
			string d = string.Empty;
			for (int i = 0; i < publicKeyToken.GetLength(0); i++)
			{
				// Each byte is written as two lowercase hex digits, so an 8-byte token gives 16
				// characters for the comparison.
				d += String.Format("{0:x2}", publicKeyToken[i]);
			}
			return (d == "1a93b633ca564902");   // This is VMfg's token.
		}

        /// <summary>
        /// Creates the data object.
        /// </summary>
		virtual public IDataService CreateDataObject()
		{
			// The remote servicer is used when remoting is requested, otherwise DataObjectType is
			// created locally.
			if (BusinessObject.RemotingRequested)
			{
				return new RemoteServiceServicer();
			}
			else
			{
				return (IDataService)DataObject.Create(this.DataObjectType);
			}
		}

        /// <summary>
        /// To load related columns for the child class.
        /// </summary>
        /// <param name="dataRow">The data row.</param>
		protected override void LoadRelatedData(DataRow dataRow)
		{
			InvokeLoadRelatedData(dataRow, "", null);
		}

        /// <summary>
        /// Loads the related data by passing a datarow, a proposed name and a proposed value.
        /// </summary>
		/// <param name="dataRow">The data row.</param>
		/// <param name="proposedName">(String) The default or proposed name.</param>
		/// <param name="proposedValue">(Object) The current or selected value.</param>
		protected override void LoadRelatedData(DataRow dataRow, string proposedName, object proposedValue)
		{
			InvokeLoadRelatedData(dataRow, proposedName, proposedValue);
		}

        /// <summary>
        /// Invokes the prepare on the server.
        /// </summary>
		protected void InvokePrepare()
		{
			this.StartTimer();
			try
			{
				this.DetachEventMonitors();
				IDataService dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					// The prepared DataSet replaces the current one; the old set is disposed only
					// after the call succeeds.
					DataSet newDataSet = dataObject.Prepare(this.SessionInstanceName(databaseInstanceName), additionalRelatedColumns.ToArray());
					if (dataSet != null) 
					{
						dataSet.Dispose();
					}
					dataSet = newDataSet;
				}
			}
			catch (Exception ex)
			{
			    this.WriteLogEntry(ex);
				throw;
			}
			finally
			{
				this.AttachEventMonitors();
			}
			this.EndTimer("InvokePrepare");
		}

        /// <summary>
        /// Invokes the service
        /// </summary>
		protected void InvokeExecute()
		{
			this.StartTimer();
			try
			{
				this.DetachEventMonitors();
                this.SetLicenseExtendedProperty();
                this.SetSampleBODPathExtendedProperty();
                // DataSet must already exist, normally from Prepare, before Execute is called.
                this.DataSet.ExtendedProperties["BUSINESS_OBJECT_CLASS_NAME"] = this.GetType().FullName;

				IDataService dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					// The output DataSet replaces the input; on failure the input is kept and the
					// exception is rethrown after logging.
					DataSet newDataSet = dataObject.Execute(this.SessionInstanceName(databaseInstanceName), dataSet);
					if (dataSet != null) 
					{
						dataSet.Dispose();
					}
					dataSet = newDataSet;
				}
			}
			catch (Exception ex)
			{
			    this.WriteLogEntry(ex);
				throw;
			}
			finally
			{
				this.AttachEventMonitors();
			}
			this.EndTimer("InvokeExecute");
		}
        
        /// <summary>
        /// Verifies the related data of a row.
        /// </summary>
        /// <param name="dataRow">The data row.</param>
        /// <param name="proposedName">The default or proposed name.</param>
        /// <param name="proposedValue">The current or selected value.</param>
		protected void InvokeVerifyRelatedData(DataRow dataRow, string proposedName, object proposedValue)
		{
			// Deleted rows are skipped because their current values cannot be read.
			if(dataRow.IsDeleted)
			{
				return;
			}
			this.StartTimer();
			this.LoadAndVerifyRelatedTableData(dataRow, proposedName, proposedValue);
			this.EndTimer("InvokeVerifyRelatedData");
		}

        /// <summary>
        /// Loads the related data of a row.
        /// </summary>
        /// <param name="dataRow">The data row.</param>
        /// <param name="proposedName">The default or proposed name.</param>
        /// <param name="proposedValue">The current or selected value.</param>
		protected void InvokeLoadRelatedData(DataRow dataRow, string proposedName, object proposedValue)
		{
			if(dataRow.IsDeleted)
			{
				return;
			}
			this.StartTimer();
			this.LoadAndVerifyRelatedTableData(dataRow, proposedName, proposedValue);
			this.EndTimer("InvokeLoadRelatedData");
		}
		#endregion Methods

		#region IBusinessService Members
        #region Properties
        /// <summary>
        /// Gets the data set.
        /// </summary>
		Bridevel.Data.DataSet IBusinessService.DataSet
		{
			get { return this.dataSet; }
		}
        #endregion Properties

        #region Methods

        /// <summary>
        /// Prepares the service.
        /// </summary>
		void IBusinessService.Prepare()
		{
			this.InvokePrepare();
		}

        /// <summary>
        /// Executes the service.
        /// </summary>
		void IBusinessService.Execute()
		{
			this.InvokeExecute();
		}

        #endregion Methods
        #endregion IBusinessService Members
	} // end BusinessService class
}// end Bridevel.BusinessLogic namespace
