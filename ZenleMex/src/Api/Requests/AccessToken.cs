/*
 * Types for obtaining an access token. AccessTokenResponse is the JSON reply: it adds the token
 * and three server roots to the common v4 error fields. The two result classes pass a result code
 * onward, with either an error text or the token and the roots.
 */
using Newtonsoft.Json;

namespace ZenleMex.Api.Requests
{
	public class AccessTokenResponseResult
	{
		public GetAccessTokenResultCode Code { get; set; }
		public string Token { get; set; }
		public string ErrorMessage { get; set; }

		/// <summary>
		/// These are the same three roots that EndpointManager's constructor requires, and it
		/// rejects null for any of them.
		/// </summary>
		public string BaseUrl { get; set; }
		public string ApiUrl { get; set; }
		public string FilesUrl { get; set; }

		public AccessTokenResponseResult() { }

		public AccessTokenResponseResult(GetAccessTokenResultCode code)
		{
			Code = code;
		}
	}

	public class CatalogSyncStatusUpdate
	{
		/// <summary>
		/// The wire names are lowercase without underscores, unlike the snake_case names used
		/// elsewhere.
		/// </summary>
		[JsonProperty(PropertyName = "success")]
		public bool IsSyncedSuccessfully { get; set; }

		[JsonProperty(PropertyName = "errorcode")]
		public string SyncErrorCode { get; set; }

		[JsonProperty(PropertyName = "errormessage")]
		public string SyncErrorMessage { get; set; }
	}

	public class GetAccessTokenResult
	{
		public GetAccessTokenResultCode Code { get; }
		public string ErrorText { get; }

		public GetAccessTokenResult(GetAccessTokenResultCode code, string errorText = null)
		{
			Code = code;
			ErrorText = errorText;
		}
	}

	public class AccessTokenResponse : ApiV4ResponseBase
	{
		[JsonProperty("access_token")]
		public string AccessToken { get; set; }

		[JsonProperty("base_url")]
		public string BaseUrl { get; set; }

		[JsonProperty("api_url")]
		public string ApiUrl { get; set; }

		[JsonProperty("files_url")]
		public string FilesUrl { get; set; }
	}
}
