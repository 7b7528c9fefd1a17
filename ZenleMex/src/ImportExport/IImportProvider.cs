/*
 * Disposable import contract: runs an import, reports its result, and flags modified tasks.
 */
using System;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
	public interface IImportProvider : IDisposable
	{
		Task DoImportAsync();
		Task NotifyImportResultAsync();
		bool HasModifiedTasks { get; }
	}
}
