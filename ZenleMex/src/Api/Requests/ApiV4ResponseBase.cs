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

		/// <summary>True when the answer carries no error.</summary>
		[JsonIgnore]
		public bool IsSuccessResponse => string.IsNullOrEmpty(Error) && string.IsNullOrEmpty(ErrorCode);

		/// <summary>The error text: Error, else the message, else the error code.</summary>
		[JsonIgnore]
		public string ErrorV3 => Error ?? Message ?? ErrorCode;
	}
}
