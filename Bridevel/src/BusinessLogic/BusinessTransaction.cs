using System;
using System.ComponentModel;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.BusinessLogic
{
	/// <summary>
    /// BusinessTransaction 
    /// </summary>
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
	public class BusinessTransaction : BusinessObject, IBusinessTransaction
	{
	
		#region Constructors
        /// <summary>
        /// Business Transaction default constructor.
        /// </summary>
		protected BusinessTransaction() : base() {}

        /// <summary>
        /// Constructor to provide dataconnection assignment.
        /// </summary>
		protected BusinessTransaction (string databaseInstanceName) : base(databaseInstanceName) {}
        #endregion Constructors

		#region Methods
		/// <summary>
        /// Creates the data object.
		/// </summary>
        /// <returns>DataObject</returns>
		virtual public IDataTransaction CreateDataObject()
		{
			// The remote servicer is used when remoting is requested, otherwise DataObjectType is
			// created locally.
			if (BusinessObject.RemotingRequested)
			{
				return new RemoteTransactionServicer();
			}
			else
			{
				return (IDataTransaction)DataObject.Create(this.DataObjectType);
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
				IDataTransaction dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					// Prepare replaces the DataSet with the structure the server returns; the old
					// set is disposed only after that succeeds.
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
        /// Invokes the data save on the server
        /// </summary>
		protected void InvokeSave()
		{
			this.StartTimer();
			try
			{
				// A transaction save has no inDataLoad check and no workflow step, unlike a
				// document save.
				this.DetachEventMonitors();			
				this.SetLicenseExtendedProperty();
				this.SetSampleBODPathExtendedProperty();
                // If Prepare has not been called, DataSet may still be null at this point.
                this.DataSet.ExtendedProperties["BUSINESS_OBJECT_CLASS_NAME"] = this.GetType().FullName;
				IDataTransaction dataObject = this.CreateDataObject();
                if (dataObject != null)
				{
					// The server result becomes the new DataSet, carrying any output values,
					// warnings or errors.
					DataSet newDataSet = dataObject.Save(this.SessionInstanceName(databaseInstanceName), dataSet);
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
			this.EndTimer("InvokeSave");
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

		#region IBusinessTransaction Members
        #region Properties
        /// <summary>
        /// Gets the data set.
        /// </summary>
		Bridevel.Data.DataSet IBusinessTransaction.DataSet
		{
			get { return this.dataSet; }
		}
        #endregion Properties

        #region Methods
        /// <summary>
        /// Calls InvokePepare to get data for the columns returned about the record's columns data types
        /// </summary>
		void IBusinessTransaction.Prepare()
		{
			this.InvokePrepare();
		}

        /// <summary>
        /// Saves the input data in the transaction.
        /// The serviceer applies any active rules and applies the input data and returns
        /// any wanrings or errors and any output data
        /// </summary>
		void IBusinessTransaction.Save()
		{
			this.InvokeSave();
		}
        #endregion Methods
		#endregion IBusinessTransaction Members
	}
}
