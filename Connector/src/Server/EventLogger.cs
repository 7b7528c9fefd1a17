using System;

namespace Connector.Server
{
	/// <summary>
	/// Log of connectors and services: written to stderr (never stdout, which carries connector
	/// replies).
	/// </summary>
	public static class EventLogger
	{
		public static void WriteError(string message) => Write("ERROR", message);

		public static void WriteWarning(string message) => Write("WARNING", message);

		public static void WriteInformation(string message) => Write("INFO", message);

		static void Write(string level, string message)
		{
			try
			{
				Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level}: {message}");
			}
			catch
			{
			}
		}
	}
}
