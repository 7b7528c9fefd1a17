using System;
using TalraVan.Models;

namespace ZenleMex.Api
{
    /// <summary>
    /// Raised by ApiCommunicator.GetTaskAsync(..., throwOnError: true) when the API answers with an
    /// error; error holds the API's message text.
    /// </summary>
    public class ApiErrorException : Exception
    {
        public ApiErrorException(LorlerexApiError apiError)
            : base(apiError?.Message ?? apiError?.Code ?? "Lorlerex API error")
        {
            ApiError = apiError;
        }

        public LorlerexApiError ApiError { get; }

        /// <summary>The API's error message ("" when it gave none).</summary>
        public string error => ApiError?.Message ?? string.Empty;
    }
}
