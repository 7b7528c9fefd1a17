/*
 * Exposes one read-only integer, LineWasReadCount, for reporting on an import.
 */
using TalraVan.Models.Import;

namespace ZenleMex.ImportExport
{
	public interface IReportingImportProvider
	{
		int LineWasReadCount { get; }
	}
}
