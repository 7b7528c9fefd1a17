using System;
using System.ComponentModel;
using System.Resources;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// The /Datalogic <c>UserException</c> class...  
	/// </summary>
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class UserException : Exception, System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// The default constructor 
		/// </summary>
		public UserException()  : base()
		{
		}

		/// <summary>
		/// Message based construtor 
		/// </summary>
		public UserException(object sender, string messageName, params object[] args)  : base()
		{
			// The message name is kept even when lookup fails, so callers can still identify the
			// error by MessageName.
			this.messageName = messageName;
			message = string.Empty;

			// Try to find the message string in each derived class including the instantiated class.
			Type senderType = sender.GetType();
			// Lookup starts at the sender's own type and walks up the base types, stopping at the
			// first base outside a namespace starting with "Bridevel". A null or empty resource is
			// treated as not found.
			string resourceMessage = GetMessage(senderType, messageName);
			while (resourceMessage == null && senderType.BaseType.Namespace.StartsWith("Bridevel"))
			{
				senderType = senderType.BaseType;
				resourceMessage = GetMessage(senderType, messageName);
			}

			// Couldn't find the message.
			// Look for the message in the *Shared.Messages resource.
			if (resourceMessage == null)
			{
				try
				{
					// Fallback: for a sender in namespace "Bridevel.X..." this reads resource
					// "Bridevel.X.Shared.Messages" from assembly "XShared". Any load or lookup
					// failure is swallowed so the constructor itself never throws from here.
					string[] nsSplit = sender.GetType().Namespace.Split('.');
					if (nsSplit[0] == "Bridevel")
					{
						string sharedNamespace = "Bridevel." + nsSplit[1] + ".Shared";
						Assembly sharedAssembly = Dbms.LoadAssembly(nsSplit[1] + "Shared");
						resourceMessage = new ResourceManager(sharedNamespace + ".Messages", sharedAssembly).GetString(messageName);
					}
				}
				catch
				{}
			}
			
			// An empty resource string is treated the same as a missing one.
			if (resourceMessage == null || resourceMessage.Length == 0)
			{
				message = "Invalid message name passed to UserException (" + messageName + ")";
                return;
			}
			// we did not have a problem finding the message
			message = String.Format(resourceMessage, args);
		}

        // Deserialization constructor.
#pragma warning disable 618
        protected UserException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// These keys must match the names written in GetObjectData, or deserialization fails.
			message = info.GetString("LocalizedMessage");
			messageName = info.GetString("MessageName");
		}
#pragma warning restore 618

        /// <summary>
        /// Gets the message
        /// </summary>
		public override string Message
		{
			get 
			{
				// Normally we use the standard exception message, but in this case
				// we are storing the localized message already converted by 
				// having the params passed in.
				return message;
			}
		}

        /// <summary>
        /// Gets the MessageName
        /// </summary>
		public string MessageName
		{
			get {return messageName;}
		}

        /// <summary>
        /// Gets the object data
        /// </summary>
#pragma warning disable 618
        [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
#pragma warning restore 618
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The localized text is serialized already formatted, so the receiving side does not
			// need the resource assemblies.
			info.AddValue("MessageName", this.messageName);
			info.AddValue("LocalizedMessage", this.message);
			base.GetObjectData (info, context);
		}

		// Private methods
		private string GetMessage (Type senderType, string messageName)
		{
			Assembly assemblyLoad = senderType.Module.Assembly;
			string ns = senderType.Namespace;
			
			string resourceMessage = null;
			try
			{
				// ResourceManager failures, such as a missing resource set, are caught and
				// reported as null so the caller can move on to the next type.
				resourceMessage = new ResourceManager(ns + ".Messages", assemblyLoad).GetString(messageName);
			}
			catch
			{}
			return resourceMessage;
		}


		private string message;
		private string messageName;

	} // end class UserException
} // end namespace Bridevel.Datalogic
