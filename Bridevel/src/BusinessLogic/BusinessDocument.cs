using System;
using System.ComponentModel;
using System.IO;
using System.Resources;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.BusinessLogic
{
	/// <summary>
	/// BusinessDocument
	/// </summary>
	[Serializable]	
	[EditorBrowsable(EditorBrowsableState.Never)]
	[SupportsWorkflow(false)]
	public class BusinessDocument : BusinessObject, IBusinessDocument 
	{
		#region Constructors
        /// <summary>
        /// Business Document default constructor.
        /// </summary>
		protected BusinessDocument() : base() {}

        /// <summary>
        /// Constructor to provide dataconnection assignment.
        /// </summary>
		protected BusinessDocument (string databaseInstanceName) : base(databaseInstanceName) {}

        #endregion Constructors

		#region Methods
        /// <summary>
        /// Creates the data object.
        /// </summary>
		virtual public IDataDocument CreateDataObject()
		{
			// When remoting is requested, every Invoke* call goes through the remote servicer and
			// not the local data object type.
			if (BusinessObject.RemotingRequested)
			{
				return new RemoteDocumentServicer();
			}
			else
			{
				return (IDataDocument)DataObject.Create(this.DataObjectType);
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
        /// Invokes the Browse on the DataObject
        /// </summary>
        /// <param name="columnNames">Columns to return</param>
        /// <param name="searchCondition">Search condition</param>
		/// <param name="sortColumns">Columns to sort by</param>
		/// <param name="startRecord">Position to start </param>
		/// <param name="maxRecords">Number of records</param>
        /// <returns>The browse data.</returns>
		protected DataSet InvokeBrowse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// Browse does not replace the document's DataSet; the result goes only to the caller.
			this.StartTimer();
			DataSet ds = null;
			IDataDocument dataObject = this.CreateDataObject();
			if (dataObject != null)
			{
				ds = dataObject.Browse(this.SessionInstanceName(databaseInstanceName), columnNames, searchCondition, sortColumns, startRecord, maxRecords);
			}
			this.EndTimer("InvokeBrowse");
			return ds;
		}

        /// <summary>
        /// Loads the schema for the data object.
        /// </summary>
		protected void InvokeLoadSchema()
		{
			this.StartTimer();
			try
			{
				// Event monitors are detached while the DataSet is replaced, and the finally block
				// reattaches them even when the call throws.
				this.DetachEventMonitors();
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{		
					DataSet newDataSet = dataObject.LoadSchema(this.SessionInstanceName(databaseInstanceName), additionalRelatedColumns.ToArray());
					// The old DataSet is disposed only after the new one has been received, so a
					// failed call leaves the previous data in place.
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
			this.EndTimer("InvokeLoadSchema");
		}

		/// <summary>
		/// Invokes the data load on the server.
		/// </summary>
		protected void InvokeLoad(params object[] keyValues)
		{
			this.StartTimer();
			try
			{
				this.DetachEventMonitors();
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					DataSet newDataSet = dataObject.Load(this.SessionInstanceName(databaseInstanceName), additionalRelatedColumns.ToArray(), keyValues);
					if (dataSet != null) 
					{
						dataSet.Dispose();
					}
					dataSet = newDataSet;
					// Loading resets inDataLoad. InvokeFind does not reset it, so a document still
					// inside BeginLoadData stays blocked for saves after a Find.
					inDataLoad = false;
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
			this.EndTimer("InvokeLoad");
		}

		/// <summary>
		/// Invokes the data load on the server from a XML string.
		/// </summary>
		protected void InvokeLoad(Stream stream, params object[] keyValues)
		{
			this.StartTimer();
			try
			{
				this.DetachEventMonitors();
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					DataSet newDataSet = dataObject.Load(stream, this.SessionInstanceName(databaseInstanceName), additionalRelatedColumns.ToArray(), keyValues); 
					if (dataSet != null) 
					{
						dataSet.Dispose();
					}
					dataSet = newDataSet;
					inDataLoad = false;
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
			this.EndTimer("InvokeLoad");
		}

        /// <summary>
        /// Loads data using an identity.
        /// </summary>
		/// <param name="recordIdentity">Identity of document record being loaded.</param>
		protected void InvokeLoadByIdentity(string recordIdentity)
		{
			this.StartTimer();
			try
			{
				this.DetachEventMonitors();
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
                    DataSet newDataSet = dataObject.LoadByIdentity(this.SessionInstanceName(databaseInstanceName), additionalRelatedColumns.ToArray(), recordIdentity);
					if (dataSet != null) 
					{
						dataSet.Dispose();
					}
					dataSet = newDataSet;
					inDataLoad = false;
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
			this.EndTimer("InvokeLoadByIdentity");
		}

		/// <summary>
		/// Invokes the data find on the server.
		/// </summary>
		protected void InvokeFind(params object[] keyValues)
		{
			this.StartTimer();
			try
			{
				this.DetachEventMonitors();
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					DataSet newDataSet = dataObject.Find(this.SessionInstanceName(databaseInstanceName), additionalRelatedColumns.ToArray(), keyValues);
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
			this.EndTimer("InvokeFind");
		}

        /// <summary>
        /// To determine if a record exists.
        /// </summary>
		/// <param name="keyValues">Key values of the record.</param>
        /// <returns>True if the record exists.</returns>
		protected bool InvokeExists(params object[] keyValues)
		{
			this.StartTimer();
			bool exists = false;
			IDataDocument dataObject = this.CreateDataObject();
			if (dataObject != null)
			{		
				exists = dataObject.Exists(this.SessionInstanceName(databaseInstanceName), keyValues);
			}
			this.EndTimer("InvokeExists");
			return exists;
		}

        /// <summary>
        /// Invokes the data save on the server
        /// </summary>
		protected void InvokeSave()
		{
			this.StartTimer();
            try
            {
                // Saving in the middle of BeginLoadData/EndLoadData is refused before anything
                // else runs.
                if (inDataLoad)
                {
                    throw new InvalidOperationException("Cannot save document!  Document is loading data!  Did you forget to call EndLoadData()?");
                }
                this.DetachEventMonitors();
                // The workflow runs before the save, so the WORKFLOW_* columns it fills go to the
                // server in the same DataSet.
                RunWorkflow();
                this.SetLicenseExtendedProperty();
                this.SetSampleBODPathExtendedProperty();
                // The class name is stored on the DataSet so the data layer receives the concrete
                // business object type.
                this.DataSet.ExtendedProperties["BUSINESS_OBJECT_CLASS_NAME"] = this.GetType().FullName;
                IDataDocument dataObject = this.CreateDataObject();
                if (dataObject != null)
                {
                    // The DataSet the server returns replaces the local one, so any server-side
                    // changes are visible after the save.
                    DataSet newDataSet = dataObject.Save(this.SessionInstanceName(databaseInstanceName), this.DataSet);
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
        /// Invokes the data save to a stream.
        /// </summary>
        /// <param name="stream">The target stream.</param>
		protected void InvokeSave(Stream stream)
		{
			this.StartTimer();
			try
			{
				if (this.inDataLoad)
				{
					throw new InvalidOperationException("Cannot save document!  Document is loading data!  Did you forget to call EndLoadData()?");
				}
				this.DetachEventMonitors();
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
					// A stream save leaves the current DataSet in place and does not run the
					// workflow.
					dataObject.Save(this.SessionInstanceName(databaseInstanceName), stream, this.dataSet);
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
        /// Invokes the bod save on the server.
        /// </summary>
		protected void InvokeSaveBod()
		{
			// A null attribute array is passed straight through to SaveBod.
			InvokeSaveBod(null);
		}
        

		/// <summary>
		/// Invokes the bod save on the server.
		/// </summary>
		protected void InvokeSaveBod(SeldaDexAttribute[] bodAttributes)
		{
			this.StartTimer();
			try
			{
				if (this.inDataLoad)
				{
					throw new InvalidOperationException("Cannot save BOD!  Document is loading data!  Did you forget to call EndLoadData()?");
				}
				this.DetachEventMonitors();
				// A BOD save sets the same extended properties as a normal save but skips the
				// workflow and keeps the current DataSet.
				this.SetLicenseExtendedProperty();
				this.SetSampleBODPathExtendedProperty();
                this.DataSet.ExtendedProperties["BUSINESS_OBJECT_CLASS_NAME"] = this.GetType().FullName;
				IDataDocument dataObject = this.CreateDataObject();
				if (dataObject != null)
				{
                    dataObject.SaveBod(this.SessionInstanceName(databaseInstanceName), this.DataSet, bodAttributes);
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
			this.EndTimer("InvokeSaveBod");
		}

		/// <summary>
		/// Internal method called by the child class when the event handler is to be run.
		/// </summary>
		protected void InvokeVerifyRelatedData(DataRow dataRow, string proposedName, object proposedValue)
		{
			// Deleted rows are skipped, because reading their current values would throw.
			if(dataRow.IsDeleted)
			{
				return;
			}
			this.StartTimer();
			this.LoadAndVerifyRelatedTableData(dataRow, proposedName, proposedValue);
			this.EndTimer("InvokeVerifyRelatedData");
		}

        /// <summary>
        /// Internal method called by the child class when the event handler is to be run.
        /// </summary>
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

        /// <summary>
        /// Invokes workflow data.
        /// If the document supports workflow then read the the workflow data from the server
        /// </summary>
		/// <param name="workflowName">Name of workflow to load.</param>
		protected string InvokeLoadWorkflow(string workflowName, string dataIdentity)
		{
			string workflowData = null;

			// Indexing [0] depends on an inherited SupportsWorkflowAttribute; the base class
			// declares one with false, so any subclass has one.
			SupportsWorkflowAttribute workflowAttr = (SupportsWorkflowAttribute)GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0];
			if (workflowAttr.SupportsWorkflow)
			{
				this.StartTimer();
				try
				{
					IDataDocument dataObject = this.CreateDataObject();
					if (dataObject != null)
					{
						workflowData = dataObject.LoadWorkflow(this.SessionInstanceName(databaseInstanceName), workflowAttr.DocumentName, workflowName, dataIdentity);
					}
				}
				catch (Exception ex)
				{
				    this.WriteLogEntry(ex);
					throw;
				}
				// The timer is ended only on success; on an exception the log entry is written and
				// EndTimer is skipped.
				this.EndTimer("LoadWorkflow");
			}
			return workflowData;
		}

        /// <summary>
        /// Saves workflow data if the document supports workflow.
        /// </summary>
		/// <param name="workflowName">Name of the workflow.</param>
		/// <param name="dataIdentity">Identity of the record.</param>
		/// <param name="workflowData">The workflow data.</param>
		/// <param name="active">Whether the workflow is active.</param>
		protected void InvokeSaveWorkflow(string workflowName, string dataIdentity, string workflowData, bool active)
		{
			SupportsWorkflowAttribute workflowAttr = (SupportsWorkflowAttribute)GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0];
			if (workflowAttr.SupportsWorkflow)
			{
				this.StartTimer();
				try
				{
					IDataDocument dataObject = this.CreateDataObject();
					if (dataObject != null)
					{
						dataObject.SaveWorkflow(this.SessionInstanceName(databaseInstanceName), workflowAttr.DocumentName, workflowName, dataIdentity, workflowData, active);
					}
				}
				catch (Exception ex)
				{
				    this.WriteLogEntry(ex);
					throw;
				}
				this.EndTimer("SaveWorkflow");
			}
		}
		#endregion Methods

		#region IBusinessDocument Members
        #region Properties
        /// <summary>
        /// Gets the data set.
        /// </summary>
		Bridevel.Data.DataSet IBusinessDocument.DataSet
		{
			get { return this.dataSet; }
		}
        #endregion Properties

        #region Methods
        /// <summary>
        /// To provide a browse capability
        /// </summary>
		/// <param name="columnNames">comma delimited list of columns to return</param>
        /// <param name="searchCondition">Any custom search condition</param>
		/// <param name="sortColumns">comma delimited list of columns followed by ASC|DESC to use for sorting</param>
        /// <returns>A DataSet containing the browse data.</returns>
		Bridevel.Data.DataSet IBusinessDocument.Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return this.InvokeBrowse(columnNames, searchCondition,sortColumns, startRecord, maxRecords);
		}

        /// <summary>
        /// Loads the schema.
        /// </summary>
		void  IBusinessDocument.LoadSchema()
		{
			this.InvokeLoadSchema();
		}

		/// <summary>
		/// Loads the data for the provided key or keys.
		/// </summary>
        /// <param name="keyValues">Key values of the record.</param>
		void IBusinessDocument.Load(params object[] keyValues)
		{
			this.InvokeLoad(keyValues);
		}

		/// <summary>
		/// Loads the docuemnt's data structure from a XML string.
		/// </summary>
        /// <param name="stream">The source stream.</param>
        /// <param name="keyValues">Key values of the record.</param>
		void IBusinessDocument.Load(Stream stream, params object[] keyValues)
		{
			this.InvokeLoad(stream, keyValues);
		}

		/// <summary>
		/// Loads data using an identity.
		/// </summary>
		/// <param name="recordIdentity">Identity of document record being loaded.</param>
		void IBusinessDocument.LoadByIdentity(string recordIdentity)
		{
			this.InvokeLoadByIdentity(recordIdentity);
		}

        /// <summary>
        /// Finds the data for the provided key or keys.
        /// </summary>
        /// <param name="keyValues">Key values of the record.</param>
		void IBusinessDocument.Find(params object[] keyValues)
		{
			this.InvokeFind(keyValues);
		}

        /// <summary>
        /// Determines if a record exists.
        /// </summary>
        /// <param name="keyValues">Key values of the record.</param>
        /// <returns>Boolean</returns>
		bool  IBusinessDocument.Exists(params object[] keyValues)
		{   
			return this.InvokeExists(keyValues);
		}

		/// <summary>
		/// Saves the document to the database.
		/// </summary>
		void IBusinessDocument.Save()
		{
			this.InvokeSave();
		}

		/// <summary>
		/// Saves the document to a XML stream.
		/// </summary>
        /// <param name="stream">The target stream.</param>
		void IBusinessDocument.Save(Stream stream)
		{
			this.InvokeSave(stream);
		}

		/// <summary>
		/// Saves the document as a BOD to the database.
		/// </summary>
		void IBusinessDocument.SaveBod()
		{
			this.InvokeSaveBod();
		}

		/// <summary>
		/// Saves the document as a BOD to the database.
		/// </summary>
		/// <param name="bodAttributes">The BOD attributes.</param>
		void IBusinessDocument.SaveBod(SeldaDexAttribute[] bodAttributes)
		{
			this.InvokeSaveBod(bodAttributes);
		}

        /// <summary>
        /// Loads workflow data.
        /// </summary>
        /// <param name="workflowName">Name of the workflow.</param>
        /// <param name="dataIdentity">Identity of the record.</param>
        /// <returns>WorkflowData</returns>
		string IBusinessDocument.LoadWorkflow(string workflowName, string dataIdentity)
		{
			return this.InvokeLoadWorkflow(workflowName, dataIdentity);
		}

        /// <summary>
        /// Saves workflow data.
        /// </summary>
        /// <param name="workflowName">Name of the workflow.</param>
        /// <param name="dataIdentity">Identity of the record.</param>
        /// <param name="workflowData">The workflow data.</param>
        /// <param name="active">Whether the workflow is active.</param>
		void IBusinessDocument.SaveWorkflow(string workflowName, string dataIdentity, string workflowData, bool active)
		{
			this.InvokeSaveWorkflow(workflowName, dataIdentity, workflowData, active);
		}

        /// <summary>
        /// Begins loading data.
        /// </summary>
		void IBusinessDocument.BeginLoadData()
		{
			this.BeginLoadData();
		}

        /// <summary>
        /// Ends loading data.
        /// </summary>
		void IBusinessDocument.EndLoadData()
		{
			this.EndLoadData();
		}
        #endregion Methods

		#endregion IBusinessDocument Members

		#region Private Methods

        /// <summary>
        /// Private method to handle workflow.
        /// </summary>
		private void RunWorkflow()
		{
			SupportsWorkflowAttribute workflowAttr = (SupportsWorkflowAttribute)GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0];
			if (!workflowAttr.SupportsWorkflow)
			{
				return;
			}

			// Workflow support without a document name is a declaration error and stops the save.
			if(workflowAttr.DocumentName == null || workflowAttr.DocumentName.Length == 0)
			{
				throw new Exception("Programmer: You did not declare the document name in SupportsWorkflowAttribute in the business document");
			}
			// Only the first table is processed; it must contain the workflow columns.
			if (!DataSet.Tables[0].Columns.Contains("WORKFLOW_DATA"))
			{
				throw new Exception("Programmer: You did not declare SupportsWorkflowAttribute in the data document");
			}
				
			// Select() takes a snapshot of the rows before any of them are changed.
			foreach (Bridevel.Data.DataRow recDR in this.DataSet.Tables[0].Select())
			{
				// initialize
				recDR["WORKFLOW_DATA"] = DBNull.Value;
				recDR["WORKFLOW_NAME"] = DBNull.Value;
				recDR["WORKFLOW_LOG"] = DBNull.Value;
				recDR["WORKFLOW_MAIL"] = DBNull.Value;
					
				// New rows have no stored identity yet, so they take the active template workflow
				// for the document.
				if (recDR.IsNew)
				{
					// User workflow template.
					Query query = NewQuery();
					try
					{
						query.Prepare("select WORKFLOW_DATA, WORKFLOW_NAME " +
							"from BRIDEVEL.WORKFLOW where DOCUMENT_NAME = ? and ACTIVE_FLAG = TRUE and DATA_IDENTITY = 'TEMPLATE'");
						query.Parameters[0] = workflowAttr.DocumentName;
						query.Execute();
						if (query.Read())
						{
							recDR["WORKFLOW_DATA"] = query["WORKFLOW_DATA"];
							recDR["WORKFLOW_NAME"] = query["WORKFLOW_NAME"];
						}
					}
					finally
					{
						query.Dispose();
					}
				}
				else
				{
					// User current workflow
					Query query = NewQuery();
					try
					{
						query.Prepare("select WORKFLOW_DATA, WORKFLOW_NAME " +
							"from BRIDEVEL.WORKFLOW where DOCUMENT_NAME = ? and ACTIVE_FLAG = TRUE and DATA_IDENTITY = ?");
						query.Parameters[0] = workflowAttr.DocumentName;
						// The original record identity is used, so a row whose identity was edited
						// still finds its stored workflow.
						query.Parameters[1] = recDR.ToOrigString("RECORD_IDENTITY");
						query.Execute();
						if (query.Read())
						{
							recDR["WORKFLOW_DATA"] = query["WORKFLOW_DATA"];
							recDR["WORKFLOW_NAME"] = query["WORKFLOW_NAME"];
						}
					}
					finally
					{
						query.Dispose();
					}
				}
				// Only rows where a workflow was found are executed; the updated XML is written
				// back before the save.
				if(recDR.IsNotNull("WORKFLOW_DATA")) // workflow available
				{
					Workflow workflow = new Workflow(this);
					workflow.WorkflowExpandTeam += new WorkflowExpandTeamEventHandler(workflow_WorkflowExpandTeam);
					workflow.PutXml(recDR.ToString("WORKFLOW_DATA"));
					workflow.Execute(recDR);
					recDR["WORKFLOW_DATA"] = workflow.GetXml();
					// The handler is removed after each row so the Workflow instance does not keep
					// a reference to this document.
					workflow.WorkflowExpandTeam -= new WorkflowExpandTeamEventHandler(workflow_WorkflowExpandTeam);
				}
			} // next row
		}//RunWorkFlow Private Method

        /// <summary>
        /// Private event for expanding team.
        /// </summary>
		/// <param name="sender">Object raising event.</param>
		/// <param name="e">Event args.</param>
		private void workflow_WorkflowExpandTeam(object sender, WorkflowExpandTeamEventArgs e)
		{
			this.OnWorkflowExpandTeam(e);
		}//workflow_WorkflowExpandTeam Private Method

        /// <summary>
        /// Protected overridable event for doc to handle expanding team.
        /// </summary>
		/// <param name="e">Event args.</param>
		protected virtual void OnWorkflowExpandTeam(WorkflowExpandTeamEventArgs e)
		{
		}//OnWorkflowExpandTeam Protected Method
		#endregion of Private Methods
	}// end BusinessDocument Class
}// end Bridevel.BusinessLogic Namespace
