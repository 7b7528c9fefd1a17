/*
 * Keeps a process-wide table of login tokens and turns remote callers' requests into calls on
 * Dbms. Each connection is named by the instance name and the token joined with a semicolon. Login
 * creates a token, opens a first connection and stores the instance, user ID and encrypted
 * password under the bare token. CheckDatabaseOpen adds one entry per extra instance under
 * "token:instance", reusing those credentials by default. Close and Logout remove entries and
 * close the matching connections. Most methods read the token's entry under the table's SyncRoot
 * lock, which serializes them with each other. For an unknown token, CheckDatabaseOpen throws
 * LoginTokenInvalid, while the other lookups fail when they index the null entry.
 */
using System;
using System.Collections;
using System.Security.Permissions;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// To a large extent, this class performs as a message queue.  Its function is to make it easier to execute requests
	/// remotely.  This class provides the same behaviors as the DBMS class, it simply provides the connections for the requests.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public sealed class RemoteDbms : System.MarshalByRefObject {
		// This class supports the remote DBMS calls.
		internal static Hashtable LoginTokens = new Hashtable();
	  
		public RemoteDbms() {
		}

		#region Login, Close
		/// <summary>
		/// The token is a new GUID in "N" format: 32 hex digits with no hyphens. The connection is
		/// opened before the entry is added, so if OpenLocal throws, no token is recorded.
		/// </summary>
		public string Login(string databaseInstanceName, string databaseUserID, string databasePassword) {
			lock (LoginTokens.SyncRoot) {
				string loginToken = Guid.NewGuid().ToString("N");
				Dbms.OpenLocal(databaseInstanceName + ";" + loginToken, databaseUserID, databasePassword);
				// Entry layout, read by index elsewhere: [0] instance name, [1] user ID, [2]
				// encrypted password.
				LoginTokens.Add(loginToken, new string[]{databaseInstanceName, databaseUserID, Instance.Encrypt(databasePassword)});
				return loginToken;
			}
		}
		
		public void Logout(string loginToken) {
			lock (LoginTokens.SyncRoot) {
				// Close down all of the related database connections.
				// When the login token was assigned, it will be entered with the format...
				// loginToken
				// loginToken + ":" + databaseInstanceName
				ArrayList tokenEntries = new ArrayList(LoginTokens.Keys);
				// The keys are copied into a list first, because removing from a Hashtable while
				// enumerating its live Keys collection would invalidate the enumerator.
				foreach (string loginTokenName in tokenEntries) {
					// The prefix test matches both the bare token and every "token:instance"
					// entry. Each match closes the connection named from its own entry's instance.
					// A null token closes nothing.
					if (loginToken != null && loginTokenName.StartsWith(loginToken)) {
						Dbms.Close(((string[])LoginTokens[loginTokenName])[0] + ";" + loginToken);
						LoginTokens.Remove(loginTokenName);
					}
				}
			}
		}
		#endregion
	

		#region Password Change/Expiration
		/// <summary>
		/// Resolves the user in the login's own instance and throws ArgumentOutOfRangeException if
		/// the user is unknown. It then asks that user's role. A null password selects the role
		/// overload that takes only the user; otherwise the supplied password is passed on to be
		/// checked.
		/// </summary>
		public bool VerifyPasswordConformance(string loginToken, string databaseUserID, string databasePassword, bool throwError) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				User user = Dbms.Users(loginInfo[0] + ";" + loginToken)[databaseUserID];
				if (user == null) throw new ArgumentOutOfRangeException("databaseUserID");
			
				Role role = Dbms.Roles(loginInfo[0] + ";" + loginToken)[user.RoleName];
				if (databasePassword == null)
					return role.VerifyPasswordConformance(user, throwError);
				else
					return role.VerifyPasswordConformance(user, databasePassword, throwError);
			}
		}
		
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a28e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public void ChangeUserPassword(
			string loginToken, 
			string databaseInstanceName, 
			string userID, 
			string oldPassword, 
			string newPassword)
		{
			// If no connection named "instance;token" is open, one is opened with the old
			// password. The finally block closes it only in that case, so a connection that was
			// already open stays open. This method neither reads nor changes the token table.
			bool openTransaction = false;
			string tokenCode = databaseInstanceName + ";" + loginToken;
			
			// Make sure the instance is open.
			if (!Dbms.InstanceIsOpen(tokenCode))
			{
				Dbms.OpenLocal(tokenCode, userID, oldPassword);
				openTransaction = true;
			}
			
			try
			{
			// Legacy instances do not allow remote connections.
			bool isLegacyInstance = Dbms.GetInstanceInfo(databaseInstanceName + ";" + loginToken).IsLegacyConnection;
			// For a legacy instance the change is skipped and no error is raised.
			if (!isLegacyInstance)
			{
				// Perform the password change.
				User user = Dbms.Users(tokenCode)[userID];
				user.ChangePassword(oldPassword, newPassword);
			}
		
			}
			finally
			{
			// Close the database connection if it was opened.
			if (openTransaction)
			{
				Dbms.Close(tokenCode);
			}
			}
		}
		
		/// <summary>
		/// Returns the role's integer result unchanged, after the same user and role lookup as
		/// VerifyPasswordConformance.
		/// </summary>
		public int VerifyPasswordAge(string loginToken, string databaseUserID, bool throwError) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				User user = Dbms.Users(loginInfo[0] + ";" + loginToken)[databaseUserID];
				if (user == null) throw new ArgumentOutOfRangeException("databaseUserID");
				Role role = Dbms.Roles(loginInfo[0] + ";" + loginToken)[user.RoleName];
				return role.VerifyPasswordAge(user, throwError);
			}
		}
		#endregion
	
	
		#region Open
		/// <summary>
		/// Empty, null and "BRIDEVEL" names are rejected here because CheckDatabaseOpen would
		/// otherwise ignore them and open nothing.
		/// </summary>
		public void Open(string loginToken, string databaseInstanceName, string databaseUserID, string databasePassword) {
			if (databaseInstanceName == null || databaseInstanceName.Length == 0 || databaseInstanceName == "BRIDEVEL")
				throw new ArgumentOutOfRangeException("databaseInstanceName");

			// Open the specified database if it has not been opened.
			CheckDatabaseOpen(loginToken, databaseInstanceName, databaseUserID, databasePassword);
		}

		
		/// <summary>
		/// Only closes connections recorded under "token:instance". The connection opened by Login
		/// is stored under the bare token and is left for Logout. An unknown token and instance
		/// pair does nothing.
		/// </summary>
		public void Close(string loginToken, string databaseInstanceName) {
			if (databaseInstanceName == null || databaseInstanceName.Length == 0 || databaseInstanceName == "BRIDEVEL")
				throw new ArgumentOutOfRangeException("databaseInstanceName");

			lock (LoginTokens.SyncRoot) {
				// Close the database that has the specified loginToken and databaseInstanceName.
				string tokenEntry = loginToken + ":" + databaseInstanceName;
				string[] loginInfo = (string[])LoginTokens[tokenEntry];
				if (loginInfo != null) {
					// Close the database that has this loginToken.
					Dbms.Close(loginInfo[0] + ";" + loginToken);
					LoginTokens.Remove(tokenEntry);
				}
			}
		}
		
		internal static void CheckDatabaseOpen(string loginToken, string databaseInstanceName) {
			CheckDatabaseOpen(loginToken, databaseInstanceName, null, null);
		}

		/// <summary>
		/// Opens each instance at most once per token, tracked by the "token:instance" entry. A
		/// missing user ID or password falls back to the login's own, with the stored password
		/// decrypted. The new entry uses Login's layout, so Close and Logout can read element 0.
		/// For a null, empty or "BRIDEVEL" instance name, only the token is checked.
		/// </summary>
		internal static void CheckDatabaseOpen(string loginToken, string databaseInstanceName, string databaseUserID, string databasePassword) {
			lock (LoginTokens.SyncRoot) {
			string[] loginInfo = (string[])LoginTokens[loginToken];
			if (loginInfo == null)
				throw new DataManagerException("LoginTokenInvalid");
			if (databaseInstanceName != null && databaseInstanceName.Length > 0 && databaseInstanceName != "BRIDEVEL") {
				// Keep the database instance connections in a separate stack by including the databaseInstanceName name in the token.
				string tokenEntry = loginToken + ":" + databaseInstanceName;
				if (LoginTokens[tokenEntry] == null) {
					// Open the database with this loginToken.
					if (databaseUserID == null)
						databaseUserID = loginInfo[1];
					if (databasePassword == null)
						databasePassword = Instance.Decrypt(loginInfo[2]);
				
					Dbms.OpenLocal(databaseInstanceName + ";" + loginToken, databaseUserID, databasePassword);
					LoginTokens.Add(tokenEntry, new string[]{databaseInstanceName, databaseUserID, Instance.Encrypt(databasePassword)});
				}
			}
			}
		}
		#endregion
	
	
		#region GenerateLicense, UseLicense, ReleaseLicense
		/// <summary>
		/// Each license call goes to the connection opened by Login, named from element 0 of the
		/// token's entry.
		/// </summary>
		public string GenerateLicense(string loginToken, string licenseTemplate) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				return Dbms.GenerateLicense(loginInfo[0] + ";" + loginToken, licenseTemplate);
			}
		}

		public void UseLicense(string loginToken, string programName, string licenseNumber) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				Dbms.UseLicense(loginInfo[0] + ";" + loginToken, programName, licenseNumber);
			}
		}

		public void ReleaseLicense(string loginToken, string programName, string licenseNumber) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				Dbms.ReleaseLicense(loginInfo[0] + ";" + loginToken, programName, licenseNumber);
			}
		}
		#endregion
	
	
		#region WriteSync
		/// <summary>
		/// Unlike most methods here, the connection name is built from the instance name the caller
		/// passes rather than from the stored entry.
		/// </summary>
		public void WriteSync(
			string loginToken, 
			string databaseInstanceName,
			string dataspaceName, 
			string tableName, 
			string dataIdentity, 
			string syncCommand, 
			string keyColumns, 
			string keyData)
		{
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];

				Dbms.WriteSync(
					databaseInstanceName + ";" + loginToken,
					dataspaceName, 
					tableName, 
					dataIdentity, 
					syncCommand, 
					keyColumns, 
					keyData
				);
			}
		}
		#endregion
	

		#region Authentication
		/// <summary>
		/// Answers from the entry stored at Login, without calling the database.
		/// </summary>
		public string GetUserID(string loginToken) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				return loginInfo[1];
			}
		}
		
		/// <summary>
		/// Looks up the login's stored user ID in its instance's user list and returns that user's
		/// display name.
		/// </summary>
		public string GetUserName(string loginToken) {
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				User user = Dbms.Users(loginInfo[0] + ";" + loginToken)[loginInfo[1]];
				return user.UserName;
			}
		}
		
		public string GetRoleName(string loginToken) {
			return GetRoleName(loginToken, null);
		}
		/// <summary>
		/// A null or empty instance name falls back to the login's instance. The lock is held only
		/// for that lookup, not for the Dbms call.
		/// </summary>
		public string GetRoleName(string loginToken, string databaseInstanceName) {
			if (databaseInstanceName == null || databaseInstanceName.Length == 0) {
				lock (LoginTokens.SyncRoot) {
					string[] loginInfo = (string[])LoginTokens[loginToken];
					databaseInstanceName = loginInfo[0];
				}
			}
			return Dbms.RoleName(databaseInstanceName + ";" + loginToken);
		}
		
		public string[] GetRoleNames(string loginToken, string databaseInstanceName) {
			if (databaseInstanceName == null || databaseInstanceName.Length == 0) {
				lock (LoginTokens.SyncRoot) {
					string[] loginInfo = (string[])LoginTokens[loginToken];
					databaseInstanceName = loginInfo[0];
				}
			}
			
			// Collects the Name of each role in that instance's collection, in enumeration order,
			// into a string array.
			ArrayList roleNames = new ArrayList();
			foreach (Role role in Dbms.Roles(databaseInstanceName + ";" + loginToken)) {
				roleNames.Add(role.Name);
			}
			return (string[])roleNames.ToArray(typeof(string));
		}
		
		/// <summary>
		/// The instance name is read under the lock, and the query then runs outside it. The
		/// finally block closes the query even if preparing or reading throws.
		/// </summary>
		public string[] GetLoginDomains(string loginToken) {
			string databaseInstanceName = string.Empty;
			lock (LoginTokens.SyncRoot) {
				string[] loginInfo = (string[])LoginTokens[loginToken];
				databaseInstanceName = loginInfo[0];
			}
		
			Query query = Dbms.Query(databaseInstanceName + ";" + loginToken);
			try {
				ArrayList loginDomains = new ArrayList();
				string roleName = Dbms.RoleName(databaseInstanceName + ";" + loginToken);
				// The role name is bound as a parameter rather than joined into the SQL text.
				// Domains come back sorted by DOMAIN_NAME.
				query.Prepare("select DOMAIN_NAME from BRIDEVEL.LOGIN_CONTEXT where ROLE_NAME = ? order by DOMAIN_NAME");
				query.Parameters[0] = roleName;
				query.Execute();
				while (query.Read()) {
					loginDomains.Add((string)query[0]);
				}
				return (string[])loginDomains.ToArray(typeof(string));
			}
			finally {
				query.Close();
			}
		}
		#endregion
	
	
		#region Instance Group	
		/// <summary>
		/// Needs no token; the group list comes straight from Instance.
		/// </summary>
		public string[] GetInstanceGroupNames() {
			return Instance.GetGroupInfo();
		}
		#endregion
	
	
		#region Connection Status Info	
		/// <summary>
		/// These three status methods build the connection name without checking the token table.
		/// </summary>
		public bool GetIsLegacyConnection(string loginToken, string databaseInstanceName) {
			return Dbms.GetInstanceInfo(databaseInstanceName + ";" + loginToken).IsLegacyConnection;
		}

		public bool GetIsInstanceOpen(string loginToken, string databaseInstanceName) {
			return Dbms.InstanceIsOpen(databaseInstanceName + ";" + loginToken);
		}

		public Instance GetInstanceInfo(string loginToken, string databaseInstanceName) {
			return Dbms.GetInstanceInfo(databaseInstanceName + ";" + loginToken);
		}
		#endregion
	}
}
