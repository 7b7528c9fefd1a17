/*
 * Keeps a queue of workflow mail messages as XML text in the message log, one log row per message,
 * and presents the queue as a flat dataset of mail fields. WorkflowMailQueue is the business
 * document callers use. Its Load and Save go through InvokeLoad and InvokeSave, and both it and
 * the serviced component name WorkflowMailQueueDataDocument as the type that does the work. That
 * data document parses each logged Mail element into row columns on Load. On Save it serializes
 * added rows back to XML for insert and deletes logged rows by user and date. Modified rows are
 * not written back.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Bridevel.BusinessLogic;
using Bridevel;
using Bridevel.Data;
using Bridevel.DataLogic;
using DataColumn = Bridevel.Data.DataColumn;
using DataRow = Bridevel.Data.DataRow;
using DataSet = Bridevel.Data.DataSet;
using DataTable = Bridevel.Data.DataTable;

namespace AlviRio
{
	/// <summary>
	/// Serializable business document; the two types it reports tell the base class which data
	/// document and which serviced component to use.
	/// </summary>
	[System.Serializable]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class WorkflowMailQueue : BusinessDocument
	{
		public WorkflowMailQueue() : base()
		{
		}

		public WorkflowMailQueue(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get { return typeof(WorkflowMailQueueDataDocument); }
		}

		public override Type ServicedComponentType
		{
			get { return typeof(WorkflowMailQueueServicedComponent); }
		}

		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void Save()
		{
			InvokeSave();
		}
	}

	/// <summary>
	/// Serviced counterpart named by ServicedComponentType; it only reports the same data document
	/// type.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class WorkflowMailQueueServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get { return typeof(WorkflowMailQueueDataDocument); }
		}

		public WorkflowMailQueueServicedComponent() : base()
		{
		}
	}

	/// <summary>
	/// Performs the database work. Element names must stay in step between Load and Save, because
	/// Save writes the XML that Load parses.
	/// </summary>
	class WorkflowMailQueueDataDocument : IDataDocument
	{
		public WorkflowMailQueueDataDocument()
		{
		}

		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			throw new NotImplementedException();
		}

		#region IDataDocument Members

		/// <summary>
		/// Builds one flat table whose name matches the dataset name Save checks. The table has no
		/// primary key, so on delete rows are told apart only by MESSAGE_USER and MESSAGE_DATE.
		/// </summary>
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = new DataSet();
			this.databaseInstanceName = databaseInstanceName;

			dataSet.DataSetName = "BRIDEVEL_WORKFLOW_MAIL_QUEUE";

			DataTable workflowMailQueueTable = new DataTable("BRIDEVEL_WORKFLOW_MAIL_QUEUE");
			workflowMailQueueTable.Columns.Add(new DataColumn("MESSAGE_USER", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MESSAGE_DATE", typeof(DateTime)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_TO_ADDRESSES", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_CC_ADDRESSES", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_BCC_ADDRESSES", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_SUBJECT", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_BODY", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_TYPE", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_FORM_TYPE", typeof(string)));
			// The sixteen numbered key columns pair with the Key1 to Key16 elements that Load and
			// Save loop over.
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_1", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_2", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_3", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_4", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_5", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_6", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_7", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_8", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_9", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_10", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_11", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_12", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_13", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_14", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_15", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_KEY_16", typeof(string)));
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_DOCUMENT_DESCRIPTION", typeof(string)));
			// The only non-string mail field; it is filled from the Action element rather than
			// through the name map in Load.
			workflowMailQueueTable.Columns.Add(new DataColumn("MAIL_ACTION_REQUIRED", typeof(bool)));
			dataSet.Tables.Add(workflowMailQueueTable);

			return dataSet;
		}

		/// <summary>
		/// Ignores keyValues and reads every log entry in the workflow mail category, turning the
		/// XML in each entry's text into one table row.
		/// </summary>
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);

			DataTable workflowMailQueueTable = (DataTable)dataSet.Tables[0];

			// Maps XML element names to column names; for example, element Key3 fills
			// MAIL_DOCUMENT_KEY_3 and Subject fills MAIL_SUBJECT. Elements that are not in the map
			// and not named Action are ignored.
			Hashtable columns = new Hashtable();
			columns.Add("To", "MAIL_TO_ADDRESSES");
			columns.Add("Cc", "MAIL_CC_ADDRESSES");
			columns.Add("Bcc", "MAIL_BCC_ADDRESSES");
			columns.Add("Subject", "MAIL_SUBJECT");
			columns.Add("Body", "MAIL_BODY");
			columns.Add("DocumentType", "MAIL_DOCUMENT_TYPE");
			columns.Add("FormType", "MAIL_FORM_TYPE");
			for (int i = 1; i <= 16; i++) columns.Add("Key" + i, "MAIL_DOCUMENT_KEY_" + i);
			columns.Add("DocumentDescription", "MAIL_DOCUMENT_DESCRIPTION");

			Query query = Dbms.Query(databaseInstanceName);
			try
			{
				// Suspends notifications and constraint checks while rows are added; the finally
				// block ends this even if reading or parsing throws.
				workflowMailQueueTable.BeginLoadData();
				query.Prepare(@"select MESSAGE_USER, MESSAGE_DATE, MESSAGE_TEXT from BRIDEVEL.MESSAGE_LOG where MESSAGE_CATEGORY = 'WORKFLOW_MAIL_QUEUE'");
				query.Execute();
				while (query.Read())
				{
					DataRow dataRow = (DataRow)workflowMailQueueTable.NewRow();
					dataRow["MESSAGE_USER"] = query["MESSAGE_USER"];
					dataRow["MESSAGE_DATE"] = query["MESSAGE_DATE"];
					// MESSAGE_TEXT must hold a well-formed XML document; otherwise Load throws out
					// of the loop after the finally block runs.
					StringReader stringReader = new StringReader(query.ToString("MESSAGE_TEXT"));
					XmlTextReader xmlReader = new XmlTextReader(stringReader);
					// With no resolver, external resources referenced by the stored text are not
					// fetched.
					xmlReader.XmlResolver = null;
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.Load(xmlReader);
					// A root other than Mail still yields a row, with only the user and date
					// filled.
					if (xmlDocument.DocumentElement.Name == "Mail")
					{
						foreach (XmlElement e in xmlDocument.DocumentElement.ChildNodes)
						{
							// The flag is true only when the text is exactly True, which is what
							// Save writes. With no Action element the column stays null, not
							// false.
							if (e.Name == "Action") dataRow["MAIL_ACTION_REQUIRED"] = (e.InnerText == "True");
							else if (columns.Contains(e.Name)) dataRow[(string)columns[e.Name]] = e.InnerText;
						}
					}
					xmlReader.Close();
					stringReader.Close();
					workflowMailQueueTable.Rows.Add(dataRow);
				}
			}
			finally
			{
				query.Dispose();
				workflowMailQueueTable.EndLoadData();
			}

			// Marks the loaded rows as unchanged, so Save later finds only the caller's additions
			// and deletions.
			dataSet.AcceptChanges();
			return dataSet;
		}

		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
		{
			throw new NotImplementedException();
		}

		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public bool Exists(string databaseInstanceName, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public DataSet Load(System.IO.Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public void Save(string databaseInstanceName, System.IO.Stream stream, DataSet dataSet)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Inserts added rows as new log entries and then removes the entries of deleted rows, each
		/// through one command reused across rows. The dataset is returned without AcceptChanges,
		/// so its rows keep their Added and Deleted states.
		/// </summary>
		public DataSet Save(string databaseInstanceName, DataSet dataSet)
		{
			this.databaseInstanceName = databaseInstanceName;

			if (dataSet.DataSetName != "BRIDEVEL_WORKFLOW_MAIL_QUEUE") throw new Exception("Programmer: Invalid dataset sent to WorkflowMailQueue.Save()");

			Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
			// Parameter names depend on the connection: a SQL Server connection gets @Param0,
			// @Param1 and so on, others get Param0, Param1. The statements themselves use
			// positional markers.
			string paramPrefix = instance.IsSqlServerConnection ? "@Param" : "Param";

			int param;
			IDbCommand insertCommand, deleteCommand;
			IDbDataParameter parameter;

			param = 0;
			// The table name here is BRIDEVEL_MESSAGE_LOG, while Load reads BRIDEVEL.MESSAGE_LOG.
			insertCommand = instance.GetNewCommand("insert into BRIDEVEL_MESSAGE_LOG (MESSAGE_USER, MESSAGE_DATE, MESSAGE_CATEGORY, MESSAGE_TEXT) values (?, ?, 'WORKFLOW_MAIL_QUEUE', ?)");
			// Parameters are added in the order of the markers: user with size 20, date, then
			// message text.
			parameter = instance.GetNewParameter(paramPrefix + (param++), DbType.String, 20);
			insertCommand.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramPrefix + (param++), DbType.DateTime);
			insertCommand.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramPrefix + (param++), DbType.String, 255);
			insertCommand.Parameters.Add(parameter);

			// Selecting the Added state returns only rows created since the last AcceptChanges.
			foreach (DataRow currentRow in dataSet.Tables["BRIDEVEL_WORKFLOW_MAIL_QUEUE"].Select(null, null, DataViewRowState.Added))
			{
				StringBuilder stringBuilder = new StringBuilder();
				XmlTextWriter xmlWriter = new XmlTextWriter(new StringWriter(stringBuilder));
				xmlWriter.Formatting = Formatting.Indented;
				xmlWriter.Indentation = 4;
				// The XML mirrors the name map in Load. Each non-null column becomes one element
				// and null columns are left out, so Load leaves them null again. For example, a
				// row with only MAIL_SUBJECT set yields a Mail element holding a single Subject
				// element.
				xmlWriter.WriteStartDocument(true);
				xmlWriter.WriteStartElement("Mail");
				if (currentRow.IsNotNull("MAIL_TO_ADDRESSES")) xmlWriter.WriteElementString("To", currentRow.ToString("MAIL_TO_ADDRESSES"));
				if (currentRow.IsNotNull("MAIL_CC_ADDRESSES")) xmlWriter.WriteElementString("Cc", currentRow.ToString("MAIL_CC_ADDRESSES"));
				if (currentRow.IsNotNull("MAIL_BCC_ADDRESSES")) xmlWriter.WriteElementString("Bcc", currentRow.ToString("MAIL_BCC_ADDRESSES"));
				if (currentRow.IsNotNull("MAIL_SUBJECT")) xmlWriter.WriteElementString("Subject", currentRow.ToString("MAIL_SUBJECT"));
				if (currentRow.IsNotNull("MAIL_BODY")) xmlWriter.WriteElementString("Body", currentRow.ToString("MAIL_BODY"));
				if (currentRow.IsNotNull("MAIL_DOCUMENT_TYPE")) xmlWriter.WriteElementString("DocumentType", currentRow.ToString("MAIL_DOCUMENT_TYPE"));
				if (currentRow.IsNotNull("MAIL_FORM_TYPE")) xmlWriter.WriteElementString("FormType", currentRow.ToString("MAIL_FORM_TYPE"));
				for (int i = 1; i <= 16; i++)
				{
					if (currentRow.IsNotNull("MAIL_DOCUMENT_KEY_" + i)) xmlWriter.WriteElementString("Key" + i, currentRow.ToString("MAIL_DOCUMENT_KEY_" + i));
				}
				if (currentRow.IsNotNull("MAIL_DOCUMENT_DESCRIPTION")) xmlWriter.WriteElementString("DocumentDescription", currentRow.ToString("MAIL_DOCUMENT_DESCRIPTION"));
				// Action is written only when the flag reads true, so a false flag loads back as
				// null.
				if (currentRow.ToBoolean("MAIL_ACTION_REQUIRED")) xmlWriter.WriteElementString("Action", "True");
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
				// Closing the writer flushes the whole document into stringBuilder before its text
				// is bound.
				xmlWriter.Close();

				((IDbDataParameter)insertCommand.Parameters[0]).Value = currentRow["MESSAGE_USER"];
				((IDbDataParameter)insertCommand.Parameters[1]).Value = currentRow.IsNull("MESSAGE_DATE") ? DateTime.Now : currentRow["MESSAGE_DATE"];
				// The size is set to the text's actual length, replacing the 255 given when the
				// parameter was created.
				parameter = (IDbDataParameter)insertCommand.Parameters[2];
				parameter.Value = stringBuilder.ToString();
				parameter.Size = stringBuilder.Length;
				// When the row has no date, the current time is stored. The stored user and date
				// are what a later delete must match.
				insertCommand.ExecuteNonQuery();
			}
			// The insert command is closed before the delete command is built, and parameter
			// numbering restarts at zero.
			instance.CloseCommand(insertCommand);

			param = 0;
			// The delete matches on user, date and category only, so it removes every log entry in
			// this category that shares one user and timestamp.
			deleteCommand = instance.GetNewCommand("delete from BRIDEVEL_MESSAGE_LOG where MESSAGE_USER = ? and MESSAGE_DATE = ? and MESSAGE_CATEGORY = 'WORKFLOW_MAIL_QUEUE'");
			parameter = instance.GetNewParameter(paramPrefix + (param++), DbType.String, 20);
			deleteCommand.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramPrefix + (param++), DbType.DateTime);
			deleteCommand.Parameters.Add(parameter);

			// Deleted rows are read through original values, which are the user and date the rows
			// had when they were loaded.
			foreach (DataRow currentRow in dataSet.Tables["BRIDEVEL_WORKFLOW_MAIL_QUEUE"].Select(null, null, DataViewRowState.Deleted))
			{
				((IDbDataParameter)deleteCommand.Parameters[0]).Value = currentRow.ToOrigString("MESSAGE_USER");
				((IDbDataParameter)deleteCommand.Parameters[1]).Value = currentRow.ToOrigDateTime("MESSAGE_DATE");
				deleteCommand.ExecuteNonQuery();
			}
			instance.CloseCommand(deleteCommand);

			return dataSet;
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			return new object[0];
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			return null;
		}

		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
		{
			throw new NotImplementedException();
		}

		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			throw new NotImplementedException();
		}

		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
		{
			throw new NotImplementedException();
		}

		#endregion IDataDocument Members

		private string databaseInstanceName;
	}
}
