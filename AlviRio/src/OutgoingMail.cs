using System;
using System.Collections;
using System.ComponentModel;

using Bridevel.Data;
using Bridevel.DataLogic;

namespace AlviRio
{
	/// <summary>
	/// Represents an outgoing email message.
	/// </summary>
	/// <remarks>
	/// If a business document is attached to this object, then it is assumed that an
	/// audit trail entry will also be created when the message is sent.  This involves
	/// sending a specially formatted message to the person at the address (if any).
	/// </remarks>

	[EditorBrowsable( EditorBrowsableState.Never )]
	public sealed class OutgoingMail: IDisposable
	{
		public OutgoingMail()
		{
		}

		~OutgoingMail()
		{
			Dispose( false );
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		private void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				// No managed resources to clean up on disposing == true

				Close();
				// Set only after Close, because Close throws once disposed is true.
				disposed = true;
			}
		}

		/// <summary>
		/// Opens the mail system.
		/// </summary>
		public void Open()
		{
			if ( disposed ) throw new UserException( this, "OutgoingMail_Disposed" );

			// Settings are read again on each Open, so registry changes apply the next time the
			// client opens.
			GetRegistryEntries();

			// Create the SMTP client

			smtp = new System.Net.Mail.SmtpClient();

			// Point the client at the configured server and port

			smtp = new System.Net.Mail.SmtpClient( smtpServerName, smtpPort );

			// Specify credentials if required

			if ( smtpAccount.Length > 0 )
			{
				// Credentials are set only when an account is configured.
				smtp.Credentials = new System.Net.NetworkCredential( smtpAccount, smtpPassword );
			}
			smtp.EnableSsl = smtpUseSSL;
		}

		/// <summary>
		/// Closes the mail system.
		/// </summary>
		public void Close()
		{
			if ( disposed ) throw new UserException( this, "OutgoingMail_Disposed" );

			if ( smtp != null )
			{
				smtp.Dispose();
				smtp = null;
			}
		}

		/// <summary>
		/// Sends a mail message.
		/// </summary>
		public void Send()
		{
			if ( disposed ) throw new UserException( this, "OutgoingMail_Disposed" );

			// Send opens a client only when none is open, and it closes only the one it opened. A
			// client opened by the caller stays open across sends.
			bool wasOpen = true;
			if (smtp == null)
			{
				this.Open();
				wasOpen = false;
			}

			System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage();
			email.From = new System.Net.Mail.MailAddress( emailAddress, userName );

			foreach ( OutgoingMailAddress item in ParseAddress( this.toAddress ) )
			{
				email.To.Add( new System.Net.Mail.MailAddress( item.EmailAddress, item.Name ) );
			}
			foreach ( OutgoingMailAddress item in ParseAddress( this.ccAddress ) )
			{
				email.CC.Add( new System.Net.Mail.MailAddress( item.EmailAddress, item.Name ) );
			}
			foreach ( OutgoingMailAddress item in ParseAddress( this.bccAddress ) )
			{
				email.Bcc.Add( new System.Net.Mail.MailAddress( item.EmailAddress, item.Name ) );
			}

			email.Subject = this.subject;
			switch ( format )
			{
				case OutgoingMailFormat.HTML :
					{
						email.Body += this.body;
						email.IsBodyHtml = true;
						break;
					}
				default :
					email.Body += this.body;
					break;
			}
			// attache files

			foreach ( string item in attachments )
			{
                email.Attachments.Add( new System.Net.Mail.Attachment( item ) );
			}

			// Set headers

			if ( this.flag ) email.Headers.Add( "X-BRIDEVEL-FLAG", "TRUE" );

			// Document headers, including the action header, are added only when a document type
			// is known.
			if ( this.documentTypeName != null && this.documentTypeName.Length > 0 )
			{
				if ( this.actionRequired ) email.Headers.Add( "X-BRIDEVEL-ACTION", "TRUE" );

				// Each key value is quoted and appended in primary key column order. A type
				// "A.B.C.Order" with keys 7 and 12 gives the header "'A.B.C.Order' '7' '12'".
				string key = string.Empty;
				foreach ( string item in this.documentKey )
				{
					key += @" '" + item + @"'";
				}
				email.Headers.Add( "X-BRIDEVEL-DOC", @"'" + this.documentTypeName + @"'" + key );

				string[] t = documentTypeName.Split('.');
				// Rebuilt from the type name on every send, so a value set through FormTypeName is
				// replaced here when the type name has at least four dot-separated parts; parts
				// after the fourth are dropped: "A.B.C.Order" gives "A.B.C.Forms.OrderForm". A
				// shorter type name keeps the form type name as it is.
				if ( t.Length >= 4 )
					formTypeName = t[0] + "." + t[1] + "." + t[2] + ".Forms." + t[3] + "Form";
				email.Headers.Add( "X-BRIDEVEL-FORM", @"'" + this.formTypeName + @"'" );

				if ( this.documentDescription != null && this.documentDescription.Length > 0 ) email.Headers.Add( "X-BRIDEVEL-DESCR", @"'" + this.documentDescription + @"'" );
			}

			// Send e-mail message

			try
			{
				smtp.Send( email );
			}
			finally
			{
				email.Dispose();
			}
			if ( wasOpen == false )
				Close();
		}

		/// <summary>
		/// Parses a mail "to", "cc" or "bcc" address into separate recipients.
		/// </summary>
		/// <remarks>
		/// Multiple outgoing mail addresses should be separated with a semicolon.
		/// </remarks>
		/// <param name="address"></param>
		/// <returns></returns>

		public static OutgoingMailAddress[] ParseAddress( string address )
		{
			ArrayList list = new ArrayList();
			// Empty entries, such as the one after a trailing semicolon, are skipped. An empty
			// string yields an empty array.
			foreach ( string item in address.Split( ';' ) )
			{
				if ( item.Length > 0 )
				{
					string name, emailAddress;

					// Check for an email address and friendly name

					int i = item.IndexOf( '[' );
					int j = item.IndexOf( ']' );
					// Handles the form "Name [address]". For example, "Jo Lee [SMTP:jo@host]"
					// gives the name "Jo Lee" and the address "jo@host".
					if ( i >= 0 && j > i )
					{
						name = item.Substring( 0, i ).Trim();
						emailAddress = item.Substring( i + 1, j - i - 1 ).Trim();
						// A leading "SMTP:" prefix is removed in any letter case.
						if ( emailAddress.Length >= 5 && string.Compare( emailAddress.Substring( 0, 5 ), "SMTP:", true ) == 0 ) emailAddress = emailAddress.Substring( 5 );
						list.Add( new OutgoingMailAddress( name, emailAddress ) );
						continue;
					}

					// Check for an email address

					if ( item.IndexOf( "@" ) >= 0 )
					{
						name = string.Empty;
						emailAddress = item.Trim();
					}
					else
					{
						// An entry without "@" is kept as a name with an empty address.
						name = item.Trim();
						emailAddress = string.Empty;
					}
					list.Add( new OutgoingMailAddress( name, emailAddress ) );
				}
			}
			return (OutgoingMailAddress[])list.ToArray( typeof( OutgoingMailAddress ) );
		}

		public string ToAddress
		{
			get { return toAddress; }
			set { toAddress = value; }
		}
		private string toAddress = string.Empty;

		public string CcAddress
		{
			get { return ccAddress; }
			set { ccAddress = value; }
		}
		private string ccAddress = string.Empty;

		public string BccAddress
		{
			get { return bccAddress; }
			set { bccAddress = value; }
		}
		private string bccAddress = string.Empty;

		public string Subject
		{
			get { return subject; }
			set { subject = value; }
		}
		private string subject = string.Empty;

		public bool Flag
		{
			get { return flag; }
			set { flag = value; }
		}
		private bool flag = false;

		public bool ActionRequired
		{
			get { return actionRequired; }
			set { actionRequired = value; }
		}
		private bool actionRequired = false;

		public Bridevel.BusinessLogic.BusinessDocument Document
		{
			get { return businessDocument; }
			set
			{
				businessDocument = value;
				// Assigning null keeps the type name, key and description from the previous
				// document.
				if ( businessDocument != null )
				{
					// Get the document type and its key

					if ( businessDocument.Row == null ) throw new ArgumentNullException( "Document.Row", "Programmer: Cannot use document with null Row" );

					documentTypeName = businessDocument.GetType().FullName;
					// Cleared first, so assigning another document does not append to the old key.
					documentKey.Clear();
					foreach ( DataColumn item in businessDocument.Row.Table.PrimaryKey )
					{
						documentKey.Add( businessDocument.Row.ToString( item.ColumnName ) );
					}

					// Derive the form type from the document type

					string[] t = documentTypeName.Split('.');
					// Same derivation as in Send, and with the same four-part minimum.
					if ( t.Length >= 4 )
						formTypeName = t[0] + "." + t[1] + "." + t[2] + ".Forms." + t[3] + "Form";

					// Get the document description

					if ( businessDocument.Row.Table.Columns.Contains( "DESCRIPTION" ) )
					{
						documentDescription = businessDocument.Row.ToString( "DESCRIPTION" );
					}
					else if ( businessDocument.Row.Table.Columns.Contains( "NAME" ) )
					{
						documentDescription = businessDocument.Row.ToString( "NAME" );
					}
					else
					{
						documentDescription = string.Empty;
					}
				}
			}
		}
		private Bridevel.BusinessLogic.BusinessDocument businessDocument = null;

		public string DocumentTypeName
		{
			get { return documentTypeName; }
			set
			{
				// Once a document is set, its type name comes from the document and cannot be
				// overridden.
				if ( businessDocument != null ) throw new InvalidOperationException();
				documentTypeName = value;
			}
		}
		private string documentTypeName = null;

		public string DocumentDescription
		{
			get { return documentDescription; }
			set
			{
				// Error is thrown if the Document property has been set

				// Note:  This is a kludge to support audited job document.  Normally,
				// this field is obtained from the document, but in the case of the
				// job document that field (DESCRIPTION) is empty.  In this case we
				// use the DocumentDescription field to specify a description that
				// is not stored in the document row.

				if ( businessDocument != null ) throw new InvalidOperationException();
				documentDescription = value;
			}
		}
		private string documentDescription = null;

		public System.Collections.ArrayList DocumentKey
		{
			get { return documentKey; }
		}
		private System.Collections.ArrayList documentKey = new System.Collections.ArrayList();

		public string FormTypeName
		{
			get { return formTypeName; }
			set { formTypeName = value; }
		}
		private string formTypeName = null;

		public System.Collections.ArrayList Attachments
		{
			get { return attachments; }
		}
		private System.Collections.ArrayList attachments = new System.Collections.ArrayList();

		public string Body
		{
			get { return body; }
			set { body = value; }
		}
		private string body = string.Empty;

		public OutgoingMailFormat Format
		{
			get { return format; }
			set { format = value; }
		}
		private OutgoingMailFormat format;

		#region Private

		private void GetRegistryEntries()
		{
			userName = Helpers.GetRegistryValue( "Mail", "User Name", "" ) as string;
			emailAddress = Helpers.GetRegistryValue( "Mail", "Email Address", "" ) as string;
			smtpServerName = Helpers.GetRegistryValue( "Mail", "SMTP Server", "" ) as string;
			smtpAccount = Helpers.GetRegistryValue( "Mail", "SMTP Account", "" ) as string;
			smtpPassword = Helpers.GetRegistryValue( "Mail", "SMTP Password", "" ) as string;
			string port = Helpers.GetRegistryValue("Mail", "SMTP Port Number", "25") as string;
			string secure = Helpers.GetRegistryValue( "Mail", "SMTP Enable SSL", "0" ) as string;
			// A port value that is not a number throws here.
			smtpPort = Convert.ToInt32( port );
			// Any value other than "0" enables SSL.
			smtpUseSSL = secure != "0";
			// A password is decrypted only when one is stored. An empty password stays empty.
			if ( smtpPassword.Length > 0 ) smtpPassword = Dbms.DecryptString( smtpPassword );

			// Parse the server and port number in one string where in parts is appropriate.

			if ( smtpServerName.IndexOf( ':' ) >= 0 )
			{
				string[] parts = smtpServerName.Split( ':' );
				smtpServerName = parts[ 0 ];
				// A server written as "host:587" overrides the separate port setting. Any text
				// after a second colon is ignored.
				smtpPort = DataRow.ConvertToInt32( parts[ 1 ] );
			}

			// This check runs after the host:port split, so a value such as ":25" leaves an empty
			// server name and throws.
			if ( smtpServerName.Length == 0 || emailAddress.Length == 0 )
			{
				throw new UserException( this, "OutgoingMail_NotSetup" );
			}
		}

		private string userName = "";
		private string emailAddress = "";
		private string smtpServerName = "";
		private string smtpAccount = "";
		private string smtpPassword = "";
		private int smtpPort = 25;
		private bool smtpUseSSL = false;
		private System.Net.Mail.SmtpClient smtp = null;
		private bool disposed = false;

		#endregion
	}
}
