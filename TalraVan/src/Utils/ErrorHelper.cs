/*
 * Builds user-facing server-failure and login messages from resource templates. The server's error
 * text is inserted only when it is not blank.
 */
using TalraVan.Resources;
using System;

namespace TalraVan.Utils
{
	public static class ErrorHelper
	{
		public static string BuildServerFailureErrorMessage(string error)
		{
			string actualError = !String.IsNullOrWhiteSpace(error) ? Environment.NewLine + error + Environment.NewLine : String.Empty;
			return string.Format(SyncText.CheckTokenFailed, actualError);
		}
		
		public static string BuildInvalidCredentialsErrorMessage(string error)
		{
			return !String.IsNullOrWhiteSpace(error) ? string.Format(SyncText.WrongLoginWithError, error) : SyncText.WrongLogin;
		}
	}
}
