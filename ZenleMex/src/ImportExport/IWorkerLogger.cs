/*
 * Logger contract with synchronous info and debug writes, four awaitable error-logging overloads,
 * and access to recorded SyncEvents, either as a count or as a list starting from an id.
 */
using TalraVan.Models.Import;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
	public interface IWorkerLogger
	{
		void Log(string message);
		void Log(string format, params object[] obj);
		void LogDebug(string message);
		Task LogErrorAsync(Exception exception);
		Task LogErrorAsync(string message);
		Task LogErrorAsync(string message, Exception exception);
		Task LogErrorAsync(string format, params object[] obj);

		int GetEventCount();
		List<SyncEvent> GetEventList(int fromId);
	}
}
