/*
 * Immutable token-check outcome: an error code plus optional text, which stays null unless given.
 */
namespace ZenleMex.Api.Requests
{
	public class CheckTokenResult
	{
		public CheckTokenResult(CheckTokenErrorCode errorCode, string errorText = null)
		{
			ErrorCode = errorCode;
			ErrorText = errorText;
		}

		public CheckTokenErrorCode ErrorCode { get; }

		public string ErrorText { get; }
	}
}
