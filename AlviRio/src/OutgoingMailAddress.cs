/*
 * Pairs a display name with an e-mail address. Both getters return an empty string in place of
 * null, whether the null came through the constructor or a setter.
 */
using System;
using System.ComponentModel;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class OutgoingMailAddress
	{
		private string emailAddress = string.Empty;
		private string name = string.Empty; 
	
		public OutgoingMailAddress(string name, string emailAddress)
		{
			this.emailAddress = emailAddress;
			this.name = name;
		}

		public string Name
		{
			get
			{
				if (name == null)
					return String.Empty;
				else
					return name;
				}
			set { name = value; }
		}

		public string EmailAddress
		{
			get
			{
				if (emailAddress == null)
					return String.Empty;
				else
					return emailAddress;
			}
			set { emailAddress = value; }
		}
	}
}
