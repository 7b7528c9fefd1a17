using System;
using Newtonsoft.Json;

namespace Connector
{
	/// <summary>
	/// Header line of a request (RUN, EXIT) or a reply (RESULT, ERROR): one line of JSON, followed
	/// by DataLength characters of payload.
	/// </summary>
	public class ConnectorCommand
	{
		public string Command { get; set; }

		public ConnectorCommandParams Params { get; set; }

		public int? DataLength { get; set; }

		public ConnectorCommand()
		{
		}

		public ConnectorCommand(string command, ConnectorCommandParams commandParams, int? dataLength)
		{
			Command = command ?? throw new ArgumentNullException(nameof(command));
			Params = commandParams;
			DataLength = dataLength;
		}

		/// <summary>
		/// one line: JSON escapes line breaks inside strings
		/// </summary>
		public string BuildHeader()
		{
			return JsonConvert.SerializeObject(this, Formatting.None, ConnectorBase.JsonConvertSettings);
		}

		/// <summary>
		/// null if the line is not a command header
		/// </summary>
		public static ConnectorCommand Parse(string header)
		{
			if (string.IsNullOrWhiteSpace(header))
				return null;

			try
			{
				var command = JsonConvert.DeserializeObject<ConnectorCommand>(header, ConnectorBase.JsonConvertSettings);
				return string.IsNullOrEmpty(command?.Command) ? null : command;
			}
			catch (JsonException)
			{
				return null;
			}
		}

		/// <summary>
		/// which service method a RUN command calls
		/// </summary>
		public class ConnectorCommandParams
		{
			public string ServiceName { get; set; }

			public string MethodName { get; set; }

			public ConnectorCommandParams()
			{
			}

			public ConnectorCommandParams(string serviceName, string methodName)
			{
				ServiceName = serviceName;
				MethodName = methodName;
			}
		}
	}
}
