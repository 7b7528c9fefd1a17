using System;

namespace ZenleMex.Api.Exceptions
{
	/// <summary>
	/// Thrown when a Lorlerex API response cannot be read as the expected result. Url identifies the
	/// request.
	/// </summary>
	public class DeserializationException : Exception
	{
		public string Url { get; }

		public DeserializationException(string url) : base($"Unexpected result from Lorlerex API for '{url}'.")
		{
			Url = url;
		}
	}
}
