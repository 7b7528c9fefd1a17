/*
 * Maps QuickBooks processor error codes to display text and checks a company file by opening it
 * through a connector proxy. The sync and async checks copy the proxy's error code, message and
 * company file into QBFileCheckResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;
using TalraVan.Resources;

namespace TalraVan.QBExport
{

	/// <summary>
	/// Helper methods for QuickBooks
	/// </summary>
	public static class QBTools
	{

		/// <summary>
		/// For the three codes that use the template, the template is a format string whose {0}
		/// receives the specific text. NoError, ProcessorError and OperationTimedOut pass
		/// errorMessage through as is, even when it is null. Unknown codes fall back to generic
		/// text only when errorMessage is null.
		/// </summary>
		public static string BuildErrorDescription(QBProcessorError errorCode, string errorMessage, string template, bool isFileSpecified = false)
		{
			switch (errorCode)
			{
				case QBProcessorError.NoError:
					return errorMessage;
				case QBProcessorError.QBNotRunning:
					return isFileSpecified ? SyncText.QB_NotRunningOrFileInvalid : SyncText.QB_NotRunning;
				case QBProcessorError.ModalDialog:
					return SyncText.QB_ModalDialog;
				case QBProcessorError.TimeoutCompanyFileOpening:
					return SyncText.QB_CompanyFileOpenTimeout;
				case QBProcessorError.CompanyFileNotOpen:
					return SyncText.QB_CompanyFileNotOpened;
				case QBProcessorError.CompanyFileAlreadyOpen:
					return string.Format(template, SyncText.QB_CompanyFileAlreadyOpen);
				case QBProcessorError.MultipleInstancesRunning:
					return string.Format(template, SyncText.QB_MultipleInstancesRunning);
				case QBProcessorError.NoPermissionToQBFile:
					return string.Format(template, SyncText.QB_NoAccess);
				case QBProcessorError.ProcessorError:
				case QBProcessorError.OperationTimedOut:
					return errorMessage;
				case QBProcessorError.SingleUserMode:
					return SyncText.QB_CompanyFileInSingleUserMode;
				default:
					return errorMessage ?? SyncText.QB_UnknownError;
			}
		}

		public static QBFileCheckResult CheckDataFile(string dataFile)
		{
			using (var connector = ConnectorFactory.CreateProxy<IQBProviderAsync>())
			{
				var fileCheckResult = connector.Connector.OpenCompanyFile(dataFile);

				// A null result from the proxy gives an object with every field null. The proxy is
				// disposed after the copy.
				return new QBFileCheckResult
				{
					Error = fileCheckResult?.Error,
					ErrorMessage = fileCheckResult?.ErrorMessage,
					CompanyFile = fileCheckResult?.CompanyFile
				};
			}
		}

        public static async Task<QBFileCheckResult> CheckDataFileAsync(string dataFile,
            CancellationToken cancellationToken = default)
        {
            using (var proxy = ConnectorFactory.CreateProxy<IQBProviderAsync>())
            {
                // Same as CheckDataFile, but the cancellation token is passed on to the open call.
                var fileCheckResult = await proxy.Connector.OpenCompanyFileAsync(dataFile, cancellationToken);
                return new QBFileCheckResult
                {
                    Error = fileCheckResult?.Error,
                    ErrorMessage = fileCheckResult?.ErrorMessage,
                    CompanyFile = fileCheckResult?.CompanyFile
                };
            }
        }
	}

	public class QBFileCheckResult
	{
		/// <summary>
		/// Null when the proxy returned no result at all.
		/// </summary>
		public QBProcessorError? Error { get; set; }
		public string ErrorMessage { get; set; }
		public string CompanyFile { get; set; }
	}

}
