/*
 * Counts lines an import has read; only this class or subclasses set it.
 */
namespace ZenleMex.ImportExport
{
    public class ImportProvider : IReportingImportProvider
    {
        public int LineWasReadCount { get; protected set; }


    }
}
