using System;
using System.IO;
using Bridevel.Data;

namespace Bridevel.BusinessLogic
{
	/// <summary>A business document: one record (with its child tables) loaded, changed and saved as a whole.</summary>
	public interface IBusinessDocument : IDisposable
	{
		DataSet DataSet { get; }
		DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords);
		void LoadSchema();
		void Load(params object[] keyValues);
		void Load(Stream stream, params object[] keyValues);
		void LoadByIdentity(string recordIdentity);
		void Find(params object[] keyValues);
		bool Exists(params object[] keyValues);
		void Save();
		void Save(Stream stream);
		void SaveBod();
		void SaveBod(SeldaDexAttribute[] bodAttributes);
		string LoadWorkflow(string workflowName, string dataIdentity);
		void SaveWorkflow(string workflowName, string dataIdentity, string workflowData, bool active);
		void BeginLoadData();
		void EndLoadData();
		event ProgressEventHandler Progress;
	}

	/// <summary>A business service: prepared input, executed on the server.</summary>
	public interface IBusinessService : IDisposable
	{
		DataSet DataSet { get; }
		void Prepare();
		void Execute();
		event ProgressEventHandler Progress;
	}

	/// <summary>A business transaction: prepared input, saved on the server in one transaction.</summary>
	public interface IBusinessTransaction : IDisposable
	{
		DataSet DataSet { get; }
		void Prepare();
		void Save();
		event ProgressEventHandler Progress;
	}
}

namespace Bridevel.BusinessLogic
{
	/// <summary>A general query: named SQL statements prepared and run into one DataSet.</summary>
	public interface IGeneralQuery : IDisposable
	{
		Bridevel.Data.DataSet DataSet { get; }
		ParameterCollection Parameters { get; }
		void Prepare(string tableName, string sqlCommand);
		void Execute();
		void Execute(string tableName);
		void Execute(int startRecord, int maxRecords);
		void Execute(string tableName, int startRecord, int maxRecords);
	}
}
