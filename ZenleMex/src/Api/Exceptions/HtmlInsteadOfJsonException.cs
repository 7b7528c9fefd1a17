using System;

namespace ZenleMex.Api.Exceptions
{
    /// <summary>
    /// Thrown when a Lorlerex API call returns an HTML page instead of JSON. Url keeps the requested
    /// address so logs show which call failed.
    /// </summary>
    public class HtmlInsteadOfJsonException : Exception
    {
        public string Url { get; }

        public HtmlInsteadOfJsonException(string url) : base($"Html text was received instead of json from Lorlerex API for '{url}'.")
        {
            Url = url;
        }
    }
}
