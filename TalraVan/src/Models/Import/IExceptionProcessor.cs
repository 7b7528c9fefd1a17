/*
 * Declares the interface an import run uses to report errors and progress. It has setters for the
 * current task, primary key, CSV line and import rule, plain and formatted logging, and one method
 * per error case, such as job abort, retry, table key collision and task lookup failures.
 * LinesAborted, Events and ElapsedTime expose the results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using TalraVan.Exceptions;
using TalraVan.Models.LorlerexApi;

namespace TalraVan.Models.Import
{
	public interface IExceptionProcessor
	{
		int LinesAborted { get; }

		List<SyncEvent> Events { get; }

		Task<(bool, string)> HandleAsync(Exception ex);
		Task SetCurrentTaskAsync(TaskWithNotes task);
		/// <summary>
		/// The task and primary key setters return a Task, while the line and rule setters are
		/// synchronous, so a caller must await these two before a later report to know they have
		/// completed.
		/// </summary>
		Task SetCurrentPrimaryKeyAsync(string primaryKey);
		void SetCurrentLine(CsvLine currentLine);
		void SetCurrentRule(ImportRule currentRule);
		void Log(string message);
		void Log(string format, params object[] obj);

		/// <summary>
		/// Добавить ошибку в журнал задачи
		/// </summary>
		Task LogErrorAsync(string message);

		/// <summary>
		/// Добавить ошибку в журнал задачи
		/// </summary>
		Task LogErrorAsync(string format, params object[] obj);

		Task JobAbortedAsync(JobAbortException ex);
		Task JobRetryAsync(JobRetryException ex);
		Task UnknownExceptionAsync(Exception ex);
		Task TablePkCollisionAsync(string tableName, string[] pkHeaders, string[] pkValues);
		Task TaskNotFoundAsync(string pkValue);
		Task MultipleTaskFoundAsync(int count, string pkValue);
		Task MultipleFieldChangesAsync(int taskId, string msg);
		Task MultipleFiledChangesLineAsync(string text);
		void LogStartValidatingSource(string source, int fileIndex);
		
		TimeSpan ElapsedTime { get; }
	}
}
