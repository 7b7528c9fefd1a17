using System.Text;
using Newtonsoft.Json;

namespace Connector
{
	/// <summary>
	/// Shared by ConnectorClient and ConnectorWorker: the stderr markers, the one-line encoding of
	/// stderr texts and the JSON settings of every payload.
	/// </summary>
	public abstract class ConnectorBase
	{
		/// <summary>
		/// prefix of a stderr line that carries an unhandled error of the connector process
		/// </summary>
		public const string FatalMarker = "#FATAL#";

		/// <summary>
		/// prefix of a stderr line that carries a progress message of the current command
		/// </summary>
		public const string MessageMarker = "#MESSAGE#";

		/// <summary>
		/// Decimal keeps numbers in untyped values (ServerDataTable rows) exact.
		/// </summary>
		public static JsonSerializerSettings JsonConvertSettings { get; } = new JsonSerializerSettings
		{
			FloatParseHandling = FloatParseHandling.Decimal,
		};

		/// <summary>
		/// one line for a multi-line text: backslash, CR and LF are escaped
		/// </summary>
		public static string EncodeWritableMessage(string message)
		{
			if (message is null)
				return string.Empty;

			return message.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		/// <summary>
		/// undoes EncodeWritableMessage
		/// </summary>
		public static string DecodeWritableMessage(string message)
		{
			if (message is null)
				return null;

			var sb = new StringBuilder(message.Length);
			for (var i = 0; i < message.Length; i++)
			{
				var c = message[i];
				if (c == '\\' && i + 1 < message.Length)
				{
					var next = message[++i];
					sb.Append(next == 'r' ? '\r' : next == 'n' ? '\n' : next);
				}
				else
					sb.Append(c);
			}

			return sb.ToString();
		}
	}
}
