using System;
using System.Runtime.Serialization;

namespace Connector
{
	/// <summary>
	/// failure of a connector call; Code tells where it happened
	/// </summary>
	[Serializable]
	public class ConnectorException : Exception
	{
		public ConnectorExceptionCode Code { get; }

		/// <summary>
		/// details reported by the connector process (stack trace, full error text)
		/// </summary>
		public string ExceptionDetails { get; }

		public ConnectorException(string message, ConnectorExceptionCode code) : this(message, code, null)
		{
		}

		public ConnectorException(string message, ConnectorExceptionCode code, string details) : base(message)
		{
			Code = code;
			ExceptionDetails = details;
		}

		protected ConnectorException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			Code = (ConnectorExceptionCode)info.GetInt32(nameof(Code));
			ExceptionDetails = info.GetString(nameof(ExceptionDetails));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(nameof(Code), (int)Code);
			info.AddValue(nameof(ExceptionDetails), ExceptionDetails);
		}
	}

	/// <summary>
	/// payload of an ERROR reply
	/// </summary>
	public class CommandProcessingError
	{
		public string Message { get; set; }

		public string DetailedInfo { get; set; }
	}
}
