/*
 * Exception types for API and form-field failures. One wraps an API error object and takes its
 * message, and one reports a field missing by id or code. One reports a field whose type differs
 * from the one a reader asked for, one marks a required token, and two carry an HTTP status code,
 * split into retryable and non-retryable kinds. The Throw* helpers never return normally even
 * though they declare a return type, while BuildForField returns the exception so the caller
 * decides where to throw it.
 */
using System;
using System.Net;

namespace ZenleMex.Api.Exceptions
{
    public class LorlerexApiV3Exception : Exception
    {
        /// <summary>
        /// A null apiError passes a null message to the base constructor and leaves ApiError null.
        /// </summary>
        public LorlerexApiV3Exception(TalraVan.Models.LorlerexApiError apiError)
            : base(apiError?.Message)
        {
            ApiError = apiError;
        }

        public TalraVan.Models.LorlerexApiError ApiError { get; private set; }
    }

	public class FieldNotFoundException : Exception
	{
		public FieldNotFoundException() { }

		public FieldNotFoundException(string message) : base(message) { }

		/// <summary>
		/// Always throws; the declared return value is never produced.
		/// </summary>
		public static FieldNotFoundException ThrowForId(int id)
		{
			throw new FieldNotFoundException($"Field with ID '{id}' is not found.");
		}

		public static FieldNotFoundException ThrowForCode(string code)
		{
			throw new FieldNotFoundException($"Field with code '{code}' is not found.");
		}
	}

	public class FieldTypeMismatchException : Exception
	{
		public FieldTypeMismatchException() { }

		public FieldTypeMismatchException(string message) : base(message) { }

		/// <summary>
		/// Builds text such as "Amount" ('amt', 12) field has type 'Text' but expected 'Money'. The
		/// code part is left out when the code is null or empty, and the runtime class name stands
		/// in when Type is null.
		/// </summary>
		public static FieldTypeMismatchException BuildForField(LorlerexApiClient.FormField field, string expectedType)
		{
			if (field == null) throw new ArgumentNullException(nameof(field));

			string code = field.Info?.Code;
			string fieldType = field.Type?.ToString()
				?? field.GetType().ToString();

			return new FieldTypeMismatchException(
				$"\"{field.Name}\" ({(!string.IsNullOrEmpty(code) ? ("'" + code + "', ") : "")}{field.Id}) field has type '{fieldType}' but expected '{expectedType}'."
			);
		}

		public static FieldTypeMismatchException ThrowForField(LorlerexApiClient.FormField field, string expectedType)
		{
			throw BuildForField(field, expectedType);
		}
	}

	public class TokenRequiredException : Exception
    {
        public TalraVan.Models.LorlerexApiError ApiError { get; }

        /// <summary>
        /// Unlike LorlerexApiV3Exception, a null apiError here yields the fixed text "Token is
        /// required." instead of a null message.
        /// </summary>
        public TokenRequiredException(TalraVan.Models.LorlerexApiError apiError)
            : base(apiError == null ? "Token is required." : apiError.Message)
        {
            ApiError = apiError;
        }
    }

    public class RetryableHttpException : Exception
    {
        /// <summary>
        /// The status code is kept so a handler can read it after catching.
        /// </summary>
        public RetryableHttpException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    public class NonRetryableHttpException : Exception
    {
        public NonRetryableHttpException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
