using System;
using System.Resources;
using System.Reflection;
using System.Runtime.Serialization;
namespace Bridevel.Data
{
	/// <summary>Exception class for the Bridevel Framework Data</summary>
  [Serializable]
  [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  public class DataManagerException : Exception, ISerializable
  {
		private string message;
		private string messageName;

    /// <summary>Constructor.</summary>
    public DataManagerException() : base()
    {
    }

    /// <summary>Constructor (should always include a messageName and any format
    /// args required to format the message).</summary>
    public DataManagerException(string messageName, params object[] args) : base()
    {
      this.messageName = messageName;

			try
			{
				// Looks up messageName in the "Bridevel.Messages" resources of this assembly.
				string localizedMessage = new ResourceManager("Bridevel.Messages", Assembly.GetExecutingAssembly()).GetString(messageName);

				// GetString returns null for an unknown name, so this line then throws and the
				// catch below supplies the message.
				if (localizedMessage.Length == 0)
					localizedMessage = "Invalid message name passed to exception class (" + messageName + ")";

				// A FormatException from placeholders that do not match args also lands in the
				// catch.
				message = string.Format(localizedMessage, args);
			}
			catch
			{
				// The catch ensures constructing the exception never throws itself; it always ends
				// with a message.
				message = "Problem trying to find or report message '" + messageName + "', assembly '" + Assembly.GetExecutingAssembly().FullName + "'";
			}
    }

    /// <summary>Constructor (serialization - should never need to create exception this way).</summary>
    protected DataManagerException(SerializationInfo info, StreamingContext context) : base(info,context)
    {
			// Keys must match those written in GetObjectData below.
			message = info.GetString("LocalizedMessage");
			messageName = info.GetString("MessageName");
    }

    /// <summary>Gets the formatted message from the internal provided properties.</summary>
    public override string Message
    {
      get
			{
				// Replaces the base message; it is null after the parameterless constructor.
				return message;
			}
    }

    /// <summary>Gets the message name for this message.</summary>
    public string MessageName
    {
      get
			{
				return messageName;
			}
    }

		/// <summary>Method to serialize the class for transporting between machines.</summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("MessageName", messageName);
			info.AddValue("LocalizedMessage", message);
			// The base call stores the standard Exception state alongside the two custom values.
			base.GetObjectData(info, context);
		}
	}
}
