using Newtonsoft.Json;

namespace ZenleMex.Api.Requests
{
	/// <summary>
	/// Base for v4 replies; a non-null Error marks a failed call.
	/// </summary>
	public class ApiV4ResponseBase
	{
		[JsonProperty("error")]
		public string Error { get; set; }

		[JsonProperty("error_code")]
		public string ErrorCode { get; set; }

		/// <summary>
		/// No JsonProperty, so these bind by property name.
		/// </summary>
		public string Message { get; set; }

		public string MessageDetail { get; set; }
	}
}
