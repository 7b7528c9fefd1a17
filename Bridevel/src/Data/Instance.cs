/*
 * Connects to one database that is described by a named entry in an XML Database.config file and
 * caches schema metadata read from it. GetDatabaseInfo resolves a "group:name" key to provider,
 * driver, data source and owner credentials. SetConnectionString turns those into a
 * provider-specific connect string and sets dbmsType. One of the OpenDbAs methods then opens the
 * shared Oracle, SQL Server or OLE DB connection and records the local user. After that,
 * GetNewCommand picks a connection for each command from the instance name, the open transaction
 * and the COM+ context, and CloseCommand releases it. The lazy schema properties, nested
 * transactions and the license and login bookkeeping all run through these command helpers, mostly
 * under lock(this).
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Xml;
using System.Globalization;
using System.Security.Principal;
using Microsoft.Win32;
using Oracle.ManagedDataAccess.Client;
using System.Data.SqlClient;
namespace Bridevel.Data
{
	///////////////////////////////////////////////////////////////////////////////
	// File: Instance.cs
	///////////////////////////////////////////////////////////////////////////////
	/// <summary>Provides encapsulation of a database connection instance.</summary>
	/// <remarks>The database being connected to must contain all of the Alvotra
	/// System Administrator (BRIDEVEL) tables and views.  It is also expected that the database has
	/// an BRIDEVEL user account that is the owner of the database, although different
	/// owner user accounts and passwords can be specified.
	/// </remarks>
	///////////////////////////////////////////////////////////////////////////////
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    [System.Security.Permissions.StrongNameIdentityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf579f48"+
        "07669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0d"+
        "d573af749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c"+
        "7b0fe1f03b027bb5a28e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
	public class Instance
	{
        /// <summary>
        /// Result of GetOracleVersion, which inspects the local registry. Oracle10 means some
        /// subkey of SOFTWARE\ORACLE starts with "KEY_". Oracle9 means only an ALL_HOMES key
        /// exists. Oracle0 means neither was found, and GetOracleHome then returns "".
        /// </summary>
        private enum OracleVersion
        {
            Oracle9,
            Oracle10,
            Oracle0
        }
        // this flag can be used to override a com+ context that is actually there.
        private static bool comPlusContextPresent = true;
		// startup directory
		static string startupDirectory = string.Empty;
		// statics used to optimize machine identity calculation from clientname and username
		static bool comPlusContextKnown = false;
		/// <summary>
		/// Process-wide cache for MachineIdentity, shared by every Instance. It stays empty until
		/// the first License or UnLicense call and is then never recomputed, so a change of client
		/// or user name later in the same process is not seen.
		/// </summary>
		static string cachedMachineIdentity = string.Empty;
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Class static constructor to initialize static members.</summary>
		///////////////////////////////////////////////////////////////////////////////
		static Instance()
		{
			// Database.config is looked up in this directory first and is always written back here
			// by WriteConfigFile, whichever directory it was loaded from.
			startupDirectory = AppDomain.CurrentDomain.BaseDirectory;
			// When the app domain's friendly name contains "W3SVC" and a "Bin" subfolder exists,
			// that subfolder replaces the base directory. If the folder is missing, the base
			// directory is kept.
			if (AppDomain.CurrentDomain.FriendlyName.IndexOf("W3SVC") >= 0)
			{
				string binDir = Path.Combine(startupDirectory, "Bin");
				if (System.IO.Directory.Exists(binDir))
				{
					startupDirectory = binDir;
				}
			}
		}
		// protected members
		string							instanceName;
		/// <summary>
		/// May be null or blank. In that case GetDatabaseInfo skips straight to startupDirectory.
		/// </summary>
		string							databaseConfigPath;
		string							applicationName;
		/// <summary>
		/// Main connection set by the OpenDbAs methods and cleared by CloseDb. It is shared by
		/// commands run inside a transaction and by the "ADMIN" instance. GetNewConnection also
		/// copies its connection string, so it must be open before most commands are created.
		/// </summary>
		IDbConnection					connection;
		/// <summary>
		/// Non-null only while transactionLevel is at least 1. BeginTransaction creates it on the
		/// first level, and Commit and Rollback dispose it and null it again.
		/// </summary>
		IDbTransaction					transaction;
		/// <summary>
		/// Empty until an open method accepts a login. OpenDbAsLocal clears it again when a legacy
		/// login fails, and IsOwner compares it with the owner user.
		/// </summary>
		string							localUserID = string.Empty;
		string							localUserRole = string.Empty;
		/// <summary>
		/// Built by SetConnectionString without any credentials. Each open path appends User ID and
		/// Password to its own copy, so this field never holds a password.
		/// </summary>
		string							connectString = string.Empty;
		/// <summary>
		/// SetConnectionString upper-cases this before matching. The open and command methods
		/// instead compare it exactly with "ORACLE" and "SQLSERVER", and any other spelling gets an
		/// OleDbConnection.
		/// </summary>
		string							provider;
		string							driver;
		/// <summary>
		/// Accepted forms, split by SetConnectionString: "server/database" (marks the connection
		/// legacy), "server,x" (server only) and "server,x,database".
		/// </summary>
		string							dataSource;
		string							dataSourceServerName;
		string							dataSourceDatabaseName;
		/// <summary>
		/// Owner account and its password in clear text. GetDatabaseInfo decrypts the password from
		/// the config, and RegisterDbInfo encrypts it again when writing.
		/// </summary>
		string							user;
		string							password;
		/// <summary>
		/// Set only by the single-sign-on branch of OpenDbAsLocal, from the SINGLE_SIGN_ON row of
		/// BRIDEVEL_SETTINGS.
		/// </summary>
		bool							singleSignOnEnabled = false;
		/// <summary>
		/// Set by OpenDbAsLocalSSO and ValidateVESSO, and never cleared in this class. While it is
		/// true, the legacy login check in OpenDbAsLocal uses integrated security instead of the
		/// supplied user and password.
		/// </summary>
		bool							veSingleSignOnEnabled = false;
		/// <summary>
		/// Read only by SetConnectionString, so it must be set before the open call. When false,
		/// SQLOLEDB and SQLSERVER connect strings get "Pooling=no" and lose the 500 pool size.
		/// </summary>
		bool							poolConnections = true;
		/// <summary>
		/// Stays Unknown until SetConnectionString runs, so IsLegacyConnection is false and
		/// TranslateTableName returns "" before any open.
		/// </summary>
		DbmsType						dbmsType = DbmsType.Unknown;
		/// <summary>
		/// Depth of nested BeginTransaction calls. Only the change from 0 to 1 starts a real
		/// transaction, and only a commit at level 1 ends one.
		/// </summary>
		int								transactionLevel = 0;
		// cached attributes of the database
		object							isCaseSensitive = null;
		object							dbmsVersion = null;
		object							isAuditingDeletions = null;
		// cached schema info
		Dataspaces						dataspaces = null;
		Domains							domains = null;
		Enumerations					enumerations = null;
		Roles							roles = null;
		Users							users = null;
		Settings						settings = null;
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Constructor that takes the instance name as input.</summary>
		///
		/// <param name="instanceName">The instance name that will identify which
		/// database to connect to.  When a connection is opened, the configuration
		/// file will be probed for the named instance.</param>
		///////////////////////////////////////////////////////////////////////////////
		public Instance(string instanceName)
			: this(instanceName, null)
		{
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Constructor that takes the instance name and database config path as input.</summary>
		///
		/// <param name="instanceName">The instance name that will identify which
		/// database to connect to.  When a connection is opened, the configuration
		/// file will be probed for the named instance.</param>
        /// <param name="databaseConfigPath">path to the folder/directory containing Database.config</param>
		///////////////////////////////////////////////////////////////////////////////
		public Instance(string instanceName, string databaseConfigPath)
		{
			// No file or database access happens here. An unknown or badly formed name only fails
			// when an open method calls SetDbInfo.
			this.instanceName = instanceName;
			this.databaseConfigPath = databaseConfigPath;
			this.dbmsType = DbmsType.Unknown;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Reads the Database.config file to get the provider, datasource,
		/// user and password for the named instance.</summary>
		///////////////////////////////////////////////////////////////////////////////
		private void SetDbInfo()
		{
			// The out values are named out of step with their contents. serverconfig receives the
			// provider, serverdb the driver, serveruser the data source, serverownerpass the owner
			// user and serverpass the decrypted password, as the assignments at the end of this
			// method show.
			string serverconfig = "", serverdb = "", serveruser = "", serverownerpass = "", serverpass = "";
			string name = instanceName;
			// Text after '|' is not part of the lookup key. For example, "PLANT:SALES|x" is looked
			// up as "PLANT:SALES", and GetDatabaseInfo then splits off the group.
			if (instanceName.IndexOf('|') != -1)
			{
				name = instanceName.Split('|')[0];
			}
			// GetDatabaseInfo always returns an element and creates an empty one in memory when
			// none matches. An empty provider is therefore the test for "not defined".
			XmlElement element = Instance.GetDatabaseInfo(name, databaseConfigPath, out serverconfig, out serverdb, out serveruser, out serverownerpass, out serverpass);
			XmlElement parentNode = (XmlElement) element.ParentNode;
			XmlDocument document = element.OwnerDocument;
			// The registry is consulted only when the provider is empty and the entry's group is
			// not "_default". A name without a group prefix never reaches the registry. The subkey
			// is named by the full pre-'|' string, for example "PLANT:SALES".
			if ((serverconfig.Length == 0) && (parentNode.GetAttribute("name") != "_default"))
			{
				// Each registry value is copied into a new Instance element under the same group.
				// Missing values become "", and the whole document is then written out.
				RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Peltavan Software\\Data\\" + name);
				if (key != null)
				{
					element = document.CreateElement("Instance");
					parentNode.AppendChild(element);
					element.SetAttribute("name", name);
					element.SetAttribute("provider", (string)key.GetValue("Provider", ""));
					element.SetAttribute("driver", (string)key.GetValue("Driver", ""));
					element.SetAttribute("datasource", (string)key.GetValue("Datasource", ""));
					element.SetAttribute("user", (string)key.GetValue("User", ""));
					element.SetAttribute("password", (string)key.GetValue("Password", ""));
					key.Close();
					// Rewrites Database.config in startupDirectory with everything in the loaded
					// document, including any group or instance GetDatabaseInfo created in memory.
					Instance.WriteConfigFile(document);
				}
			}
			// Throws when the provider returned by GetDatabaseInfo is empty. The message uses the
			// base name, so "PLANT:SALES;opt" is reported as "SALES".
			if (serverconfig.Length == 0)
			{
				throw new DataManagerException("InstanceNotDefined", new object[] { Instance.GetBaseInstanceName(name) });
			}
			// These fields feed SetConnectionString and every later connection. The password
			// arrives here already decrypted.
			provider = serverconfig;
			driver = serverdb;
			dataSource = serveruser;
			user = serverownerpass;
			password = serverpass;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Registers named database configuration in Database.config file.</summary>
		///
		/// <returns>None</returns>
		///
		/// <param name="instanceName">Instance name to make all connections.</param>
		///////////////////////////////////////////////////////////////////////////////
		public void RegisterDbInfo(string instanceName)
		{
			// Writes the fields held in memory under the given name. The static overload encrypts
			// the clear-text password before storing it. ChangeOwnerPassword relies on this to
			// persist a new password.
			Instance.RegisterDbInfo(instanceName, provider, driver, dataSource, user, password);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Registers named database configuration in Database.config file.</summary>
		///
		/// <returns>None</returns>
		///
		/// <param name="instanceName">Instance name to make all connections.</param>
		/// <param name="provider">One of the supported providers.</param>
		/// <param name="driver">Driver filename.</param>
		/// <param name="dataSource">Instance datasource.</param>
		/// <param name="owner">Database owner username.</param>
		/// <param name="ownerPassword">Owner password.</param>
		///////////////////////////////////////////////////////////////////////////////
		public static void RegisterDbInfo(string instanceName, string provider, string driver, string dataSource, string owner, string ownerPassword)
		{
			string serverconfig = "", serverdb = "", serveruser = "", serverownerpass = "", serverpass = "";
			// No config path is passed, so the lookup uses startupDirectory or the fixed fallback
			// folder. A missing entry is created, so this call both adds and updates. The lookup
			// can also throw InstanceDefined when another group already has this name with the
			// same stored provider and data source.
			XmlElement element = Instance.GetDatabaseInfo(instanceName, out serverconfig, out serverdb, out serveruser, out serverownerpass, out serverpass);
			XmlElement parentNode = (XmlElement) element.ParentNode;
			XmlDocument document = element.OwnerDocument;
			element.SetAttribute("provider", provider);
			element.SetAttribute("driver", driver);
			element.SetAttribute("datasource", dataSource);
			element.SetAttribute("user", owner);
			// Stored as four hex digits per character plus a leading seed word. An empty password
			// is stored as "", which GetDatabaseInfo leaves undecrypted.
			element.SetAttribute("password", Instance.Encrypt(ownerPassword));
			// Saved to startupDirectory even when the document was read from the fallback folder.
			Instance.WriteConfigFile(document);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Unregisters named database configuration in Database.config file.</summary>
		///
		/// <returns>None</returns>
		///
		/// <param name="instanceName">Instance name to make all connections.</param>
		///////////////////////////////////////////////////////////////////////////////
		public static void UnregisterDbInfo(string instanceName)
		{
			string serverconfig = "", serverdb = "", serveruser = "", serverownerpass = "", serverpass = "";
			XmlElement element = Instance.GetDatabaseInfo(instanceName, out serverconfig, out serverdb, out serveruser, out serverownerpass, out serverpass);
			// Unlike registration, an entry with no provider counts as absent and raises
			// InstanceNotDefined instead of being removed.
			if (serverconfig.Length == 0)
			{
				throw new DataManagerException("InstanceNotDefined", new object[] { Instance.GetBaseInstanceName(instanceName) });
			}
			XmlNode parentNode = element.ParentNode;
			XmlDocument document = element.OwnerDocument;
			// Only the Instance element is removed. Its InstanceGroup stays in the file even when
			// it becomes empty.
			parentNode.RemoveChild(element);
			Instance.WriteConfigFile(document);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Returns the database info from the config file.</summary>
		///
		/// <param name="instanceName">Instance name to retrieve database configuration.</param>
		/// <param name="provider">One of the supported providers.</param>
		/// <param name="driver">Driver filename.</param>
		/// <param name="dataSource">Instance datasource.</param>
		/// <param name="user">Database owner username.</param>
		/// <param name="password">Owner password.</param>
		/// <returns>Returns the database info from the config file.</returns>
		///////////////////////////////////////////////////////////////////////////////
		public static XmlElement GetDatabaseInfo(string instanceName, out string provider, out string driver, out string dataSource, out string user, out string password)
		{
			// A null path makes the lookup start in startupDirectory.
			return Instance.GetDatabaseInfo(instanceName, null, out provider, out driver, out dataSource, out user, out password);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Returns the database info from the config file.</summary>
		///
		/// <param name="instanceName">Instance name to retrieve database configuration.</param>
        /// <param name="databaseConfigPath">path to the folder/directory containing Database.config</param>
		/// <param name="provider">One of the supported providers.</param>
		/// <param name="driver">Driver filename.</param>
		/// <param name="dataSource">Instance datasource.</param>
		/// <param name="user">Database owner username.</param>
		/// <param name="password">Owner password.</param>
		/// <returns>Returns the database info from the config file.</returns>
		///////////////////////////////////////////////////////////////////////////////
		public static XmlElement GetDatabaseInfo(string instanceName, string databaseConfigPath, out string provider, out string driver, out string dataSource, out string user, out string password)
		{
			XmlElement result = null;
			XmlElement groupElement = null;
			// Parses "group:name;suffix|tail". For "PLANT:SALES;opt|x", the group is "PLANT" and
			// the name is "SALES". With no colon the group is "_default". In "a:b:c" the group is
			// "a" and the name is "c".
			string[] parts = instanceName.Split(':');
			string group = (parts.Length == 1) ? "_default" : parts[0];
			string name = parts[parts.Length - 1];
			name = name.Split(';')[0];
			if (name.IndexOf('|') != -1)
			{
				name = name.Split('|')[0];
			}
			// Search order: databaseConfigPath, then startupDirectory, then a fixed folder. If no
			// Database.config exists in any of them, an empty Configuration document is built in
			// memory.
			XmlDocument document = new XmlDocument();
			string startupPath = "";

			// check databaseconfigpath first
			if (string.IsNullOrWhiteSpace(databaseConfigPath))
			{
				// Used when no path was given, or when the given folder has no Database.config.
				startupPath = Path.Combine(startupDirectory, "Database.config");
			}
			else
			{
				// database config path was specified
				startupPath = Path.Combine(databaseConfigPath, "Database.config");

				// check to see if the db config file exists in the database config path
				if (!File.Exists(startupPath))
				{
					startupPath = Path.Combine(startupDirectory, "Database.config");
				}
			}
			// don't use this config if it doesn't exist, use the common files folder
			if (!File.Exists(startupPath))
			{
				// Last place searched before falling back to an in-memory document.
				startupPath = Path.Combine(@"c:\VISUAL Development\Common\Files", "Database.config");
			}

			if (File.Exists(startupPath))
			{

				// load the xml document
				XmlTextReader reader = new XmlTextReader(startupPath);
				// With no resolver, DTDs and external entities referenced by the file are not
				// fetched while it loads.
				reader.XmlResolver = null;
				document.Load(reader);
				reader.Close();
			}
			else
			{
				// This document exists only in memory. Nothing is written unless a caller passes
				// it to WriteConfigFile.
				document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\" ?><Configuration></Configuration>");
			}
			// With any other root name no entry is matched, and a new group is appended under
			// whatever the root is.
			if (document.DocumentElement.Name == "Configuration")
			{
				// foreach casts every child of the root to XmlElement, so a comment or other
				// non-element node there throws InvalidCastException.
				foreach (XmlElement groupCandidate in document.DocumentElement)
				{
					// Group and instance names compare case-insensitively. Only the first matching
					// group is searched, and the loop stops there whether or not the instance was
					// found.
					if ((groupCandidate.Name == "InstanceGroup") && (string.Compare(groupCandidate.GetAttribute("name"), group, true) == 0))
					{
						groupElement = groupCandidate;
						foreach (XmlElement instanceCandidate in groupCandidate)
						{
							if ((instanceCandidate.Name == "Instance") && (string.Compare(instanceCandidate.GetAttribute("name"), name, true) == 0))
							{
								result = instanceCandidate;
								break;
							}
						}
						break;
					}
				}
			}
			// Missing groups and instances are created in memory, so callers always get an element
			// to read or edit. A created element has no attributes, so every out value is "".
			if (groupElement == null)
			{
				groupElement = document.CreateElement("InstanceGroup");
				document.DocumentElement.AppendChild(groupElement);
				groupElement.SetAttribute("name", group);
			}
			if (result == null)
			{
				result = document.CreateElement("Instance");
				groupElement.AppendChild(result);
				result.SetAttribute("name", name);
			}
			provider = result.GetAttribute("provider");
			driver = result.GetAttribute("driver");
			dataSource = result.GetAttribute("datasource");
			user = result.GetAttribute("user");
			password = result.GetAttribute("password");
			// GetAttribute returns "" for a missing attribute, so only non-empty stored passwords
			// are decrypted.
			if ((password != "") && (password != null))
			{
				password = Instance.Decrypt(password);
			}
			// Scans every group for another instance with the same name and the same provider and
			// data source, including entries just created with empty values. A match throws
			// InstanceDefined naming the other entry as "group:name". For example,
			// "_default:SALES" and "PLANT:SALES" that both point to one server fail on either
			// lookup.
			foreach (XmlElement otherGroup in document.DocumentElement)
			{
				if (otherGroup.Name == "InstanceGroup")
				{
					foreach (XmlElement otherInstance in otherGroup)
					{
						if ((otherInstance.Name == "Instance") && (string.Compare(otherInstance.GetAttribute("name"), name, true) == 0))
						{
							string otherProvider = otherInstance.GetAttribute("provider");
							string otherDataSource = otherInstance.GetAttribute("datasource");
							if ((otherInstance != result) && (provider == otherProvider) && (dataSource == otherDataSource))
							{
								// The first argument is the base name. The second identifies the
								// conflicting entry.
								throw new DataManagerException("InstanceDefined", new object[] { Instance.GetBaseInstanceName(instanceName), otherGroup.GetAttribute("name") + ":" + otherInstance.GetAttribute("name") });
							}
						}
					}
				}
			}
			return result;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Given a machine id, it returns the user login info.</summary>
		///
		/// <param name="machineID">The machine ID (concatenation of client name and user name).</param>
		/// <returns>user login info</returns>
		///////////////////////////////////////////////////////////////////////////////
		public static string GetLoginInfo(string machineID)
		{
			// Reverses Encrypt. MachineIdentity encrypts "client.user", so this turns a MACHINE_ID
			// from BRIDEVEL_LOGINS back into readable text.
			return Decrypt(machineID);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Return an array of group names.</summary>
		///
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		public static string[] GetGroupInfo()
		{
			string provider;
			string driver;
			string dataSource;
			string user;
			string password;
			// Looking up "BRIDEVEL" loads the document. It also adds a "_default" group in memory
			// when the file has none, so that name is always in the result. The lookup can throw
			// InstanceDefined.
			XmlElement element = Instance.GetDatabaseInfo("BRIDEVEL", out provider, out driver, out dataSource, out user, out password);
			XmlElement parentNode = (XmlElement) element.ParentNode;
			XmlDocument document = element.OwnerDocument;
			// Two passes over the root's children: the first counts InstanceGroup elements to size
			// the array, and the second fills it in document order.
			int groupCount = 0;
			foreach (XmlElement child in document.DocumentElement)
			{
				if (child.Name == "InstanceGroup")
				{
					groupCount++;
				}
			}
			int groupIndex = 0;
			string[] groupNames = new string[groupCount];
			foreach (XmlElement child in document.DocumentElement)
			{
				if (child.Name == "InstanceGroup")
				{
					groupNames[groupIndex++] = child.GetAttribute("name");
				}
			}
			return groupNames;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Determine if a default BRIDEVEL database is defined.</summary>
		///
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		public static bool IsDefaultBridevelDefined()
		{
			string provider;
			string driver;
			string dataSource;
			string user;
			string password;
			Instance.GetDatabaseInfo("BRIDEVEL", out provider, out driver, out dataSource, out user, out password);
			// True when the "_default" group has a BRIDEVEL entry with a non-empty provider
			// attribute.
			return (provider != string.Empty);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Writes out the Database.config file.</summary>
		///
		/// <param name="document">The database configuration info to write to the configuration file.</param>
		///////////////////////////////////////////////////////////////////////////////
		private static void WriteConfigFile(XmlDocument document)
		{
			// FileMode.Create replaces any existing file. The target is always startupDirectory,
			// wherever the document came from.
			XmlTextWriter writer = new XmlTextWriter(new FileStream(Path.Combine(startupDirectory, "Database.config"), FileMode.Create), Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.Indentation = 4;
			// Writes the whole document, including its XML declaration, with four-space
			// indentation.
			document.WriteContentTo(writer);
			writer.Flush();
			writer.Close();
		}
		/// <summary>
		/// The connect string with a login appended; AppendKeyValuePair quotes a user or password
		/// whose text holds separators, so it cannot add keywords of its own.
		/// </summary>
		private string ConnectStringWithLogin(string loginUser, string loginPassword)
		{
			// The other open paths append ";User ID=...;Password=..." by plain concatenation. This
			// one is used for owner and login credentials in OpenDbAsDirect and for legacy login
			// checks.
			StringBuilder builder = new StringBuilder(connectString);
			System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(builder, "User ID", loginUser);
			System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(builder, "Password", loginPassword);
			return builder.ToString();
		}

		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Sets the connect string using the instance provider, driver
		/// and datasource.  Also sets the DBMS type.</summary>
		///////////////////////////////////////////////////////////////////////////////
		private void SetConnectionString()
		{
			// Only the "server/database" form marks a legacy connection. The comma forms keep the
			// non-legacy DbmsType.
			bool isLegacy = false;

			// Extract the server and (optionally) database names from the datasource
			dataSourceServerName = dataSource;
			dataSourceDatabaseName = "";
			// "SRV/PROD" gives server "SRV", database "PROD" and legacy. A datasource with no '/'
			// keeps the whole text as the server name until the comma split below.
			string[] parts = dataSource.Split('/');
			if (parts.Length == 2)
			{
				dataSourceServerName = parts[0];
				dataSourceDatabaseName = parts[1];
				isLegacy = true;
			}
			// "A,B" sets only the server to "A". "A,B,C" gives server "A" and database "C".
			// "SRV/DB,X" ends with server "SRV/DB" and database "DB,X", because the '/' split ran
			// first.
			parts = dataSource.Split(',');
			if (parts.Length == 2)
			{
				dataSourceServerName = parts[0];
			}
			if (parts.Length == 3)
			{
				dataSourceServerName = parts[0];
				dataSourceDatabaseName = parts[2];
			}

			// Build the connect string
			switch (this.provider.ToUpper())
			{
				case "SQLOLEDB":
					this.dbmsType = isLegacy ? DbmsType.SqlServerLegacy : DbmsType.SqlServer;
					this.connectString = @"Provider=SQLOLEDB;Data Source=" + dataSourceServerName;
                    if (dataSourceDatabaseName.Length > 0)
                    {
                        this.connectString += ";Database=" + dataSourceDatabaseName;
                    }
                    // The instance named "ADMIN" never pools, whatever PoolConnections says.
                    if (this.instanceName == "ADMIN" || !this.poolConnections)
                    {
                        this.connectString += ";Pooling=no";
                    }
					break;

				case "SQLSERVER":
					this.dbmsType = isLegacy ? DbmsType.SqlServerLegacy : DbmsType.SqlServer;
                    this.connectString = "Data Source=" + dataSourceServerName;
                    if (dataSourceDatabaseName.Length > 0)
                    {
                        this.connectString += ";Database=" + dataSourceDatabaseName;
                    }
                    if (this.instanceName == "ADMIN" || !this.poolConnections)
                    {
                        this.connectString += ";Pooling=no";
                    }
                    // Multiple active result sets are always on. The pool size is raised to 500
                    // only when pooling was not turned off. With pooling off the result is "Data
                    // Source=S;Database=D;Pooling=no;MultipleActiveResultSets=True".
                    this.connectString += ";MultipleActiveResultSets=True";
                    if (!this.connectString.Contains("Pooling=no"))
                    {
                        this.connectString += ";max pool size=500";
                    }
					break;
				case "ORAOLEDB":
					this.dbmsType = isLegacy ? DbmsType.OracleLegacy : DbmsType.Oracle;
					// For Oracle the database part, when present, is the name sent as Data Source.
					// GetOracleConnectionString later resolves that name through tnsnames.ora.
					if (dataSourceDatabaseName == "")
					{
						this.connectString = @"Provider=OraOLEDB.Oracle;Data Source=" + dataSourceServerName;
					}
					else
					{
						this.connectString = @"Provider=OraOLEDB.Oracle;Data Source=" + dataSourceDatabaseName;
					}
					break;
				case "ORACLE":
					this.dbmsType = isLegacy ? DbmsType.OracleLegacy : DbmsType.Oracle;
					if (dataSourceDatabaseName == "")
					{
						this.connectString = "Data Source=" + dataSourceServerName;
					}
					else
					{
						this.connectString = "Data Source=" + dataSourceDatabaseName;
					}
					break;
				case "SQLBASE":
					this.dbmsType = isLegacy ? DbmsType.SqlBaseLegacy : DbmsType.SqlBase;
					if (dataSourceDatabaseName == "")
					{
						// With no database part, SQLBASE uses the owner user name as Data Source,
						// so user must already be set.
						this.connectString = @"Data Source=" + user;
					}
					else
					{
						this.connectString = @"Data Source=" + dataSourceDatabaseName;
					}
					break;
				default:
					// Reached for any provider other than the five handled above.
					throw new System.ArgumentException("Unsupported setting for provider");
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public Dataspaces Dataspaces
		{
			get
			{
				// Locks the instance, so cache loading is serialized with opening, closing and the
				// other properties. The lock is re-entrant for the same thread.
				lock (this)
				{
                    if (this.dataspaces == null)
                    {
                        // The collection is assigned before it is filled. If the non-legacy query
                        // throws, the exception propagates and the empty collection stays cached
                        // until ResetDataspaces.
                        this.dataspaces = new Dataspaces(this);
                        // Legacy databases have no BRIDEVEL_DATASPACE table. The probes below are
                        // tried in order, each with its errors swallowed, and the first one that
                        // returns a row decides the single dataspace. If none does, the collection
                        // stays empty.
                        if (this.IsLegacyConnection)
                        {
                            // Get the schema version from one or more places
                            IDbCommand command = null;
                            IDataReader dataReader = null;
                            try
                            {
                                // First probe: a DBVERSION column in APPLICATION_GLOBAL gives the
                                // first hard-wired dataspace name, with that column as its schema
                                // version.
                                command = this.GetNewCommand("select DBVERSION from APPLICATION_GLOBAL");
                                dataReader = command.ExecuteReader();
                                if (dataReader.Read())
                                {
                                    string dataspaceName = "VMFG";	// hard wired
                                    string schemaVersion = dataReader["DBVERSION"].ToString();
                                    string documentation = "Legacy VISUAL Manufacturing database connection";
                                    this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                }
                            }
                            catch
                            {
                                ;
                            }
                            finally
                            {
                                if (dataReader != null)
                                {
                                    dataReader.Close();
                                }
                                if (command != null)
                                {
                                    this.CloseCommand(command);
                                }
                            }
                            // Each later probe runs only if every earlier one added nothing,
                            // whether it failed or found no row.
                            if (this.dataspaces.Count == 0)
                            {
                                try
                                {
                                    // Second probe: reads DB_VERSION from VQ_APPLICATION_GLOBAL.
                                    command = this.GetNewCommand("select DB_VERSION from VQ_APPLICATION_GLOBAL");
                                    dataReader = command.ExecuteReader();
                                    if (dataReader.Read())
                                    {
                                        string dataspaceName = "IQM";	// hard wired
                                        string schemaVersion = dataReader["DB_VERSION"].ToString();
                                        string documentation = "DORVEREN IQM connection";
                                        this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                    }
                                }
                                catch
                                {
                                    ;
                                }
                                finally
                                {
                                    if (dataReader != null)
                                    {
                                        dataReader.Close();
                                    }
                                    if (command != null)
                                    {
                                        this.CloseCommand(command);
                                    }
                                }
                            }
                            if (this.dataspaces.Count == 0)
                            {
                                try
                                {
                                    // Third probe: reads DB_VERSION from APPLICATION_GLOBAL, a
                                    // different column name in the same table as the first probe.
                                    command = this.GetNewCommand("select DB_VERSION from APPLICATION_GLOBAL");
                                    dataReader = command.ExecuteReader();
                                    if (dataReader.Read())
                                    {
                                        string dataspaceName = "VQ";	// hard wired
                                        string schemaVersion = dataReader["DB_VERSION"].ToString();
                                        string documentation = "Legacy VISUAL Quality database connection";
                                        this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                    }
                                }
                                catch
                                {
                                    ;
                                }
                                finally
                                {
                                    if (dataReader != null)
                                    {
                                        dataReader.Close();
                                    }
                                    if (command != null)
                                    {
                                        this.CloseCommand(command);
                                    }
                                }
                            }
                            if (this.dataspaces.Count == 0)
                            {
                                try
                                {
                                    // Fourth probe: needs SITE_ID and COMPANY_MANAGER to exist
                                    // alongside DBVERSION in APPLICATION_GLOBAL.
                                    command = this.GetNewCommand("select DBVERSION, SITE_ID, COMPANY_MANAGER from APPLICATION_GLOBAL");
                                    dataReader = command.ExecuteReader();
                                    if (dataReader.Read())
                                    {
                                        string dataspaceName = "VDCMS";	// hard wired
                                        string schemaVersion = dataReader["DBVERSION"].ToString();
                                        string documentation = "Legacy VISUAL DCMS database connection";
                                        this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                    }
                                }
                                catch
                                {
                                    ;
                                }
                                finally
                                {
                                    if (dataReader != null)
                                    {
                                        dataReader.Close();
                                    }
                                    if (command != null)
                                    {
                                        this.CloseCommand(command);
                                    }
                                }
                            }
                            if (this.dataspaces.Count == 0)
                            {
                                try
                                {
                                    // Fifth probe: reads APP_VERSION from a table named
                                    // APPLICATION.
                                    command = this.GetNewCommand("select APP_VERSION, PAY_HELP, HR_HELP from APPLICATION");
                                    dataReader = command.ExecuteReader();
                                    if (dataReader.Read())
                                    {
                                        string dataspaceName = "VPHR";	// hard wired
                                        string schemaVersion = dataReader["APP_VERSION"].ToString();
                                        string documentation = "Legacy VISUAL Payroll database connection";
                                        this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                    }
                                }
                                catch
                                {
                                    ;
                                }
                                finally
                                {
                                    if (dataReader != null)
                                    {
                                        dataReader.Close();
                                    }
                                    if (command != null)
                                    {
                                        this.CloseCommand(command);
                                    }
                                }
                            }
                            if (this.dataspaces.Count == 0)
                            {
                                try
                                {
                                    // "WHERE 0 = 1" returns no rows. Success here means only that
                                    // the table and column exist, and the version "8.0" is added
                                    // without reading anything.
                                    command = this.GetNewCommand("select C_ID from COR_OUTBOX_ENTRY WHERE 0 = 1");
                                    dataReader = command.ExecuteReader();
                                    string dataspaceName = "BOD";	// hard wired
                                    string schemaVersion = "8.0";
                                    string documentation = "Legacy DORVEREN BOD";
                                    this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                }
                                catch
                                {
                                    ;
                                }
                                finally
                                {
                                    if (dataReader != null)
                                    {
                                        dataReader.Close();
                                    }
                                    if (command != null)
                                    {
                                        this.CloseCommand(command);
                                    }
                                }
                            }
                        }
                        else
                        {
                            IDbCommand command = null;
                            IDataReader dataReader = null;
                            try
                            {
                                // Non-legacy schemas list every dataspace in the table, ordered by
                                // name. There is no catch, so errors reach the caller.
                                command = this.GetNewCommand("select * from BRIDEVEL_DATASPACE order by DATASPACE_NAME");
                                dataReader = command.ExecuteReader();
                                while (dataReader.Read())
                                {
                                    string dataspaceName = dataReader["DATASPACE_NAME"].ToString();
                                    string schemaVersion = dataReader["SCHEMA_VERSION"].ToString();
                                    string documentation = dataReader["DOCUMENTATION"].ToString();
                                    this.dataspaces.Add(dataspaceName, schemaVersion, documentation);
                                }
                            }
                            finally
                            {
                                if (dataReader != null)
                                {
                                    dataReader.Close();
                                }
                                if (command != null)
                                {
                                    this.CloseCommand(command);
                                }
                            }
                        }
                    }
                    // Returned inside the lock, so the same thread sees the object it just built.
                    return this.dataspaces;
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public Domains Domains
		{
			get
			{
				lock (this)
				{
					if (this.domains == null)
					{
						// The same pattern is used by Domains, Enumerations, Roles and Users. The
						// collection is cached first, and any exception resets it to null and is
						// rethrown, so the next read tries again.
						this.domains = new Domains(this);
						try
						{
                        // Legacy connections keep an empty collection cached. Returning here
                        // leaves the lock normally.
                        if (this.IsLegacyConnection)
                            return this.domains;
						IDbCommand command = this.GetNewCommand("select * from BRIDEVEL_DOMAIN order by DOMAIN_NAME");
						IDataReader dataReader = command.ExecuteReader();
						while (dataReader.Read())
						{
							// DOMAIN_NAME and DATA_TYPE are cast directly, so a NULL in either
							// throws InvalidCastException, and the catch below clears the cache.
							string domainName = (string)dataReader["DOMAIN_NAME"];
							DataType dataType = Domain.ToDataType((string)dataReader["DATA_TYPE"]);
							// The numeric columns go through DataRow helpers rather than direct
							// casts.
							int maxLength = DataRow.ConvertToInt32(dataReader["MAX_LENGTH"]);
							int numericPrecision = DataRow.ConvertToInt32(dataReader["NUMERIC_PREC"]);
							int numericScale = DataRow.ConvertToInt32(dataReader["NUMERIC_SCALE"]);
							string defaultValue = dataReader["DEFAULT_VALUE"].ToString();
							string rangeLow = dataReader["RANGE_LOW"].ToString();
							string rangeHigh = dataReader["RANGE_HIGH"].ToString();
							string rangeList = dataReader["RANGE_LIST"].ToString();
							bool isEnumeration = DataRow.ConvertToBoolean(dataReader["IS_ENUM"]);
							string documentation = dataReader["DOCUMENTATION"].ToString();
							this.domains.Add(domainName, dataType, maxLength, numericPrecision, numericScale, defaultValue, rangeLow, rangeHigh, rangeList, isEnumeration, documentation);
						}
						dataReader.Close();
						this.CloseCommand(command);
						}
						catch
						{
							// Clearing the cache before rethrowing prevents a half-filled
							// collection from being served on the next read.
							this.domains = null;
							throw;
						}
					}
				}
				return this.domains;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public Enumerations Enumerations
		{
			get
			{
				lock (this)
				{
					if (this.enumerations == null)
					{
						// Same load-or-reset pattern as Domains. Here an inner finally also closes
						// the reader and command when the loop fails.
						this.enumerations = new Enumerations(this);
						try
						{
                        if (this.IsLegacyConnection)
                            return this.enumerations;
						IDbCommand command = null;
						IDataReader dataReader = null;
						try
						{
							// Rows come back grouped by domain and ordered by symbol within each
							// domain.
							command = this.GetNewCommand("select * from BRIDEVEL_ENUM order by DOMAIN_NAME, SYMBOL");
							dataReader = command.ExecuteReader();
							while (dataReader.Read())
							{
								string domainName = DataRow.ConvertToString(dataReader["DOMAIN_NAME"]);
								string symbol = DataRow.ConvertToString(dataReader["SYMBOL"]);
								int enumValue = DataRow.ConvertToInt32(dataReader["ENUM_VALUE"]);
								string userValue = DataRow.ConvertToString(dataReader["USER_VALUE"]);
								this.enumerations.Add(domainName, symbol, enumValue, userValue);
							}
						}
						finally
						{
							if (dataReader != null)
							{
								dataReader.Close();
							}
							if (command != null)
							{
								this.CloseCommand(command);
							}
						}
						}
						catch
						{
							// Cleared so that the failed load is retried on the next access.
							this.enumerations = null;
							throw;
						}
					}
				}
				return this.enumerations;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public Roles Roles
		{
			get
			{
				lock (this)
				{
					if (this.roles == null)
					{
						// Same load-or-reset pattern. Roles for a legacy connection stay empty, so
						// the password policy checks in the open methods never apply to legacy
						// databases.
						this.roles = new Roles(this);
						try
						{
                        if (this.IsLegacyConnection)
                            return this.roles;
						IDbCommand command = this.GetNewCommand("select * from BRIDEVEL_ROLE order by ROLE_NAME");
						IDataReader dataReader = command.ExecuteReader();
						while (dataReader.Read())
						{
							string roleName = dataReader["ROLE_NAME"].ToString();
							int pwdMinLetters = 0;
							int pwdMinNumbers = 0;
							bool pwdMixLettersAndNumbers = false;
							int pwdChangeInterval = 0;
							int pwdReuseInterval = 0;
							int pwdFailuresAllowed = 0;
							DateTime pwdExpiration = DateTime.MinValue;
							// begin process additional member role columns 
							if (HasColumn(dataReader, "PASSWORD_ALENGTH"))
							{
								pwdMinLetters = DataRow.ConvertToInt32(dataReader["PASSWORD_ALENGTH"]);
							}
							if (HasColumn(dataReader, "PASSWORD_NLENGTH"))
							{
								pwdMinNumbers = DataRow.ConvertToInt32(dataReader["PASSWORD_NLENGTH"]);
							}
							if (HasColumn(dataReader, "PASSWORD_SIM"))
							{
								pwdMixLettersAndNumbers = DataRow.ConvertToBoolean(dataReader["PASSWORD_SIM"]);
							}
							if (HasColumn(dataReader, "PASSWORD_INTERVAL"))
							{
								pwdChangeInterval = DataRow.ConvertToInt32(dataReader["PASSWORD_INTERVAL"]);
							}
							if (HasColumn(dataReader, "PASSWORD_REUSE"))
							{
								pwdReuseInterval = DataRow.ConvertToInt32(dataReader["PASSWORD_REUSE"]);
							}
							if (HasColumn(dataReader, "PASSWORD_FAILS"))
							{
								pwdFailuresAllowed = DataRow.ConvertToInt32(dataReader["PASSWORD_FAILS"]);
							}
							// end process additional member role columns 
							this.roles.Add(roleName, pwdMinLetters, pwdMinNumbers, pwdMixLettersAndNumbers, pwdChangeInterval, pwdReuseInterval, pwdFailuresAllowed);
						}
						dataReader.Close();
						this.CloseCommand(command);
						}
						catch
						{
							this.roles = null;
							throw;
						}
					}
				}
				return this.roles;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public Users Users
		{
			get
			{
				lock (this)
				{
					if (this.users == null)
					{
						// Same load-or-reset pattern as the other schema properties.
						this.users = new Users(this);
						try
						{
						// Legacy users come from SYSUSERAUTH. NAME serves as both ID and display
						// name, and role, email, SSO and Windows identity fields are left empty,
						// false or 0.
						if (this.IsLegacyConnection)
						{
							IDbCommand command = null;
							IDataReader dataReader = null;
							try
							{
								// Ordered by name, so users are added alphabetically.
								command = this.GetNewCommand("select NAME, PASSWORD from SYSUSERAUTH order by NAME");
								dataReader = command.ExecuteReader();
								while (dataReader.Read())
								{
									string userId = dataReader["NAME"].ToString();
									string userName = dataReader["NAME"].ToString();
									string userPassword = dataReader["PASSWORD"].ToString();
									string roleName = string.Empty;
									string emailAddress = string.Empty;
									bool singleSignOnEnabled = false;
									int pwdPasswordAge = 0;
									bool accountDisabled = false;
                                    string winUserSID = string.Empty;
                                    string winDomainName = string.Empty;
                                    string winDomainSID = string.Empty;

                                    this.users.Add(userId, userName, userPassword, roleName, emailAddress, pwdPasswordAge
                                                 , singleSignOnEnabled
                                                 , winUserSID, winDomainName, winDomainSID
                                                 , accountDisabled);
								}
							}
							finally
							{
								if (dataReader != null)
								{
									dataReader.Close();
								}
								if (command != null)
								{
									this.CloseCommand(command);
								}
							}
							return this.users;
						}
						IDbCommand command2 = null;
						IDataReader dataReader2 = null;
						try
						{
							// The current date is taken from the database server through
							// TranslateSysDateTime, so password age uses the server clock. On SQL
							// Server this becomes "select GETDATE() as TODAYS_DATE,
							// BRIDEVEL_USER.* ...".
							command2 = this.GetNewCommand("select " + this.TranslateSysDateTime() + " as TODAYS_DATE, BRIDEVEL_USER.* from BRIDEVEL_USER order by USER_ID");
							dataReader2 = command2.ExecuteReader();
							while (dataReader2.Read())
							{
								string userId = dataReader2["USER_ID"].ToString();
								string userName = dataReader2["USER_NAME"].ToString();
								string userPassword = dataReader2["USER_PASSWORD"].ToString();
								string roleName = dataReader2["ROLE_NAME"].ToString();
                                string emailAddress = string.Empty;
                                if (dataReader2.GetOrdinal("EMAIL_ADDRESS") >= 0)
                                {
                                    emailAddress = dataReader2["EMAIL_ADDRESS"].ToString();
                                }
                                

								bool singleSignOnEnabled = false;
								int pwdPasswordAge = 0;
								bool accountDisabled = false;
                                string winUserSID = string.Empty;
                                string winDomainName = string.Empty;
                                string winDomainSID = string.Empty;

                                // The SSO and Windows identity columns are read only when the
                                // instance name is exactly "BRIDEVEL". For any other name they
                                // stay empty or false. A failure reading the SSO flag is swallowed
                                // and leaves it false.
                                if (this.instanceName == "BRIDEVEL")
                                {
                                    try
                                    {
                                        if (dataReader2.GetOrdinal("SINGLE_SIGN_ON_ENABLED") >= 0 && !dataReader2.IsDBNull(dataReader2.GetOrdinal("SINGLE_SIGN_ON_ENABLED")))
                                        {
                                            singleSignOnEnabled = DataRow.ConvertToInt32(dataReader2["SINGLE_SIGN_ON_ENABLED"]) != 0;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    if (dataReader2.GetOrdinal("WINDOWS_USER_SID") >= 0)
                                    {
                                        winUserSID = dataReader2["WINDOWS_USER_SID"].ToString();
                                    }
                                    if (dataReader2.GetOrdinal("WINDOWS_DOMAIN_NAME") >= 0)
                                    {
                                        winDomainName = dataReader2["WINDOWS_DOMAIN_NAME"].ToString();
                                    }
                                    if (dataReader2.GetOrdinal("WINDOWS_DOMAIN_SID") >= 0)
                                    {
                                        winDomainSID = dataReader2["WINDOWS_DOMAIN_SID"].ToString();
                                    }
                                }
                                // Age counts whole calendar days because both timestamps are cut
                                // to midnight. A change late yesterday read early today gives 1,
                                // not 0. A NULL PASSWORD_CHANGED leaves the age at 0.
                                if (dataReader2.GetOrdinal("PASSWORD_CHANGED") >= 0 && !dataReader2.IsDBNull(dataReader2.GetOrdinal("PASSWORD_CHANGED")))
								{
									DateTime today = (DateTime)dataReader2["TODAYS_DATE"];
									DateTime dateTime = new DateTime(today.Year, today.Month, today.Day);
									today = (DateTime)dataReader2["PASSWORD_CHANGED"];
									DateTime time2 = new DateTime(today.Year, today.Month, today.Day);
									pwdPasswordAge = (dateTime - time2).Days;
								}
								// Any non-zero value marks the account disabled. NULL leaves it
								// enabled.
								if (dataReader2.GetOrdinal("ACCOUNT_DISABLED") >= 0 && !dataReader2.IsDBNull(dataReader2.GetOrdinal("ACCOUNT_DISABLED")))
								{
									accountDisabled = DataRow.ConvertToInt32(dataReader2["ACCOUNT_DISABLED"]) != 0;
								}
                                this.users.Add(userId, userName, userPassword, roleName, emailAddress, pwdPasswordAge
                                             , singleSignOnEnabled
                                             , winUserSID, winDomainName, winDomainSID
                                             , accountDisabled);
							}
						}
						finally
						{
							if (dataReader2 != null)
							{
								dataReader2.Close();
							}
							if (command2 != null)
							{
								this.CloseCommand(command2);
							}
						}
						}
						catch
						{
							// Cleared before rethrowing so the next read reloads.
							this.users = null;
							throw;
						}
					}
				}
				return this.users;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public Settings Settings
		{
			get
			{
				lock (this)
				{
					if (this.settings == null)
					{
						// Unlike the other schema caches, a failed load is not cleared here. The
						// partly filled collection stays cached until ResetSettings.
						this.settings = new Settings(this);
						// Non-legacy settings come from BRIDEVEL_SETTINGS. Legacy ones come from a
						// table named SETTINGS with the same NAME and SETTING_VALUE columns.
						if (!this.IsLegacyConnection)
						{
							IDbCommand command = null;
							IDataReader dataReader = null;
							try
							{
								command = this.GetNewCommand("select * from BRIDEVEL_SETTINGS order by NAME");
								dataReader = command.ExecuteReader();
								while (dataReader.Read())
								{
									string name = dataReader["NAME"].ToString();
									object rawValue = dataReader["SETTING_VALUE"];
									// Binary values are decoded by ConvertBytesToString. Anything
									// else goes through Convert.ToString, which turns DBNull into
									// "".
									string strValue = rawValue is byte[] ? ConvertBytesToString((byte[])rawValue) : Convert.ToString(rawValue);
									this.settings.Add(name, strValue);
								}
							}
							finally
							{
								if (dataReader != null)
								{
									dataReader.Close();
								}
								if (command != null)
								{
									this.CloseCommand(command);
								}
							}
						}
						else
						{
							IDbCommand command2 = null;
							IDataReader dataReader2 = null;
							try
							{
								command2 = this.GetNewCommand("select * from SETTINGS order by NAME");
								dataReader2 = command2.ExecuteReader();
								while (dataReader2.Read())
								{
									string name = dataReader2["NAME"].ToString();
									object rawValue = dataReader2["SETTING_VALUE"];
									string strValue = rawValue is byte[] ? ConvertBytesToString((byte[])rawValue) : Convert.ToString(rawValue);
									this.settings.Add(name, strValue);
								}
							}
							finally
							{
								if (dataReader2 != null)
								{
									dataReader2.Close();
								}
								if (command2 != null)
								{
									this.CloseCommand(command2);
								}
							}
						}
					}
				}
				return this.settings;
			}
		}
        public string ConvertBytesToString(byte[] bytes)
        {
            string result = string.Empty;
            // The bytes are copied to unmanaged memory so that PtrToStringAnsi can decode exactly
            // bytes.Length bytes with the system ANSI code page.
            IntPtr NativeDataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, NativeDataPtr, bytes.Length);
                // Each byte is read as one ANSI character and decoding stops after bytes.Length
                // bytes.
                result = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(NativeDataPtr, bytes.Length);
            }
            finally
            {
                // The unmanaged block is freed even when the copy or decode throws.
                if (NativeDataPtr != (IntPtr)0)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(NativeDataPtr);
            }
            return result;
        }
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Opens a database connection using the given provider, driver,
		/// datasource, user and password.  The given user becomes the local user
		/// and no role is assigned.</summary>
		///
		/// <param name="provider">The provider to use.</param>
		/// <param name="driver">The driver to use.</param>
		/// <param name="dataSource">The database name or TNS name to use in the provider.</param>
		/// <param name="user">The database owner user name.</param>
		/// <param name="password">The database owner password.</param>
		///////////////////////////////////////////////////////////////////////////////
		public void OpenDbAsAdmin(string provider, string driver, string dataSource, string user, string password)
		{
			// The arguments replace the owner settings without reading Database.config, and no
			// BRIDEVEL_USER check is made.
			lock (this)
			{
				this.provider = provider;
				this.driver = driver;
				this.dataSource = dataSource;
				this.user = user;
				this.password = password;
				// The owner becomes the local user, so IsOwner is true after this call.
				this.localUserID = this.user;
				this.localUserRole = string.Empty;
				SetConnectionString();
				// The local copy shadows the field. The stored connectString keeps no credentials.
				string connectString = this.connectString + ";User ID=" + this.user + ";Password=" + this.password;
				// An exact match is required. Any other provider text, including "SQLBASE", opens
				// through OLE DB.
				if (this.provider == "ORACLE")
				{
					connectString = GetOracleConnectionString(connectString);
					this.connection = new OracleConnection(connectString);
				}
				else if (this.provider == "SQLSERVER")
				{
					this.connection = new SqlConnection(connectString);
				}
				else
				{
					this.connection = new System.Data.OleDb.OleDbConnection(connectString);
				}
				this.connection.Open();
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Does not open a database, but can be used to check credentials
		/// that were entered by the user if desired.</summary>
		///
		/// <param name="userID">User ID to attempt login.</param>
		/// <param name="userPassword">User password to attempt login.</param>
		///
		/// <returns>True if the given userID and userPassword are valid for a
		/// subsequent OpenDbAsLocal(userID, password) call to succeed.</returns>
		///////////////////////////////////////////////////////////////////////////////

		public bool CheckAltUserLogin(string userID, string userPassword)
		{
			lock (this)
			{
				IDbConnection dbConnection = null;

				bool loggedIn = false;

				// Depends on dbmsType from an earlier open. Before any open it is Unknown, so the
				// method returns false without checking anything, and it also returns false for
				// non-legacy databases.
				if (IsLegacyConnection)
				{
					// Re-reads the config and rebuilds the connect string, so the owner fields and
					// dbmsType are refreshed before the test connection.
					SetDbInfo();
					SetConnectionString();
					string loginConnectString = ConnectStringWithLogin(userID, userPassword);
					try
					{
						if (provider == "ORACLE")
						{
							loginConnectString = GetOracleConnectionString(loginConnectString);
							dbConnection = new OracleConnection(loginConnectString);
						}
						else if (provider == "SQLSERVER")
						{
							dbConnection = new SqlConnection(loginConnectString);
							// On SQL Server the application name set on the instance is written
							// into the connection string through SqlConnectionStringBuilder.
							if (IsLegacyConnection && ApplicationName.Length > 0)
							{
								SqlConnectionStringBuilder notNativeOleDbCnnStringBuilder = new SqlConnectionStringBuilder(dbConnection.ConnectionString);
								notNativeOleDbCnnStringBuilder.ApplicationName = ApplicationName;
								dbConnection.ConnectionString = notNativeOleDbCnnStringBuilder.ConnectionString;
							}							
						}
						else
						{
							dbConnection = new System.Data.OleDb.OleDbConnection(loginConnectString);
						}
						// The connection is opened and closed at once. Success only proves that
						// the server accepted these credentials.
						dbConnection.Open();
						dbConnection.Close();
						loggedIn = true;
					}
					catch
					{
						// Any failure, including network or configuration errors, is reported as
						// UserNotFound.
						throw new DataManagerException("UserNotFound", new object[] { userID, GetBaseInstanceName(this.instanceName) });
					}
					finally
					{
						if (dbConnection != null)
						{
							dbConnection.Dispose();
						}
					}
				}
				return loggedIn;
			}

		}

		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Opens a database connection to the BRIDEVEL database as the given user.
		/// The user must already exist in the BRIDEVEL database or an error will occur.
		/// The same connection is used to perform all subsequent Data Manager, Data
		/// Miner and Data Pump operations.  This should only be called when the
		/// caller has already been authenticated and you wish to perform actions
		/// as the caller.</summary>
		///
		/// <param name="userID">The user ID to perform all subsequent operations as.</param>
		/// <param name="userPassword">The user password to use to authenticate the user.</param>
		///////////////////////////////////////////////////////////////////////////////
		public void OpenDbAsLocal(string userID, string userPassword)
		{
			lock (this)
			{
				// The main connection always logs in as the owner from the config. The caller's
				// own credentials are checked afterwards against the database or BRIDEVEL_USER.
				SetDbInfo();
				SetConnectionString();
				string cnString = connectString + ";User ID=" + user + ";Password=" + password;
				if (provider == "ORACLE")
				{
					cnString = GetOracleConnectionString(cnString);
                    connection = new OracleConnection(cnString);
				}
				else if (provider == "SQLSERVER")
				{
                    connection = new SqlConnection(cnString);
					if (IsLegacyConnection && ApplicationName.Length > 0)
					{
						SqlConnectionStringBuilder notNativeOleDbCnnStringBuilder = new SqlConnectionStringBuilder(connection.ConnectionString);
						notNativeOleDbCnnStringBuilder.ApplicationName = ApplicationName;
						connection.ConnectionString = notNativeOleDbCnnStringBuilder.ConnectionString;
					}							
				}
				else
				{
					connection = new System.Data.OleDb.OleDbConnection(cnString);
				}
				connection.Open();

				// single sign on
				if (Encrypt("_+_##SINGLE##SIGN##ON##_+_") == userPassword)
				{
					IDbCommand command = GetNewCommand("select SETTING_VALUE from BRIDEVEL_SETTINGS where NAME = 'SINGLE_SIGN_ON'");
					IDataReader dataReader = command.ExecuteReader();
					if (dataReader.Read() && dataReader.GetOrdinal("SETTING_VALUE") >= 0 && !dataReader.IsDBNull(dataReader.GetOrdinal("SETTING_VALUE")))
					{
						singleSignOnEnabled = DataRow.ConvertToInt32(dataReader["SETTING_VALUE"]) != 0;
					}
					dataReader.Close();
					CloseCommand(command);
					// Skips every user, role and password check below.
					return;
				}

				// Legacy databases have no BRIDEVEL_USER table. The login is proved by opening a
				// second, throwaway connection with the caller's credentials.
				if (IsLegacyConnection)
				{
					IDbConnection dbConnection = null;
					try
					{
						string loginConnectString = string.Empty;
						// After OpenDbAsLocalSSO or ValidateVESSO the throwaway connection uses
						// Windows integrated security, with the keyword each provider expects, and
						// the supplied password is ignored.
						if (veSingleSignOnEnabled)
						{
							switch (provider)
							{
								case "SQLSERVER":
									loginConnectString = connectString + ";Integrated Security=true";
									break;
								case "ORACLE":
									loginConnectString = connectString + ";Integrated Security=yes";
									break;
								default:
									loginConnectString = connectString + ";Trusted_Connection=yes";
									break;
							}
						}
						else
						{
							// Otherwise the caller's user ID and password are appended through
							// AppendKeyValuePair.
							loginConnectString = ConnectStringWithLogin(userID, userPassword);
						}
						if (provider == "ORACLE")
						{
							loginConnectString = GetOracleConnectionString(loginConnectString);
							dbConnection = new OracleConnection(loginConnectString);
						}
						else if (provider == "SQLSERVER")
						{
							dbConnection = new SqlConnection(loginConnectString);
						}
						else
						{
							dbConnection = new System.Data.OleDb.OleDbConnection(loginConnectString);
						}
						dbConnection.Open();
						dbConnection.Close();
					}
					catch
					{
						// A failed login clears the local user and closes the owner connection
						// before throwing, so the instance is left unopened.
						localUserID = "";
						CloseDb();
						throw new DataManagerException("UserNotFound", new object[] { userID, GetBaseInstanceName(this.instanceName) });
					}
					finally
					{
						if (dbConnection != null)
						{
							dbConnection.Dispose();
						}
					}
					// No role is set for legacy users. localUserRole keeps its previous value.
					localUserID = userID;
					return;
				}

				// Loads the role table through the cached Roles property. It is needed for the
				// lockout threshold below.
				Roles roles = Roles;
				if (roles == null)
				{
					CloseDb();
					throw new DataManagerException("UserNotFound", new object[] { userID, GetBaseInstanceName(this.instanceName) });
				}
				string roleName = string.Empty;
				string encryptedPassword = string.Empty;
				int passwordFailures = 0;
				bool accountDisabled = false;
				// A single "?" bound to userID. GetNewCommand renames it to the provider's
				// parameter syntax.
				IDbCommand command2 = GetNewParameterizedCommand("select * from BRIDEVEL_USER where USER_ID = ?", userID);
				IDataReader dataReader2 = command2.ExecuteReader();
				if (dataReader2.Read())
				{
					encryptedPassword = (string)dataReader2["USER_PASSWORD"];
					roleName = (string)dataReader2["ROLE_NAME"];
					if (dataReader2.GetOrdinal("ACCOUNT_DISABLED") >= 0 && !dataReader2.IsDBNull(dataReader2.GetOrdinal("ACCOUNT_DISABLED")))
					{
						accountDisabled = DataRow.ConvertToInt32(dataReader2["ACCOUNT_DISABLED"]) != 0;
					}
					if (dataReader2.GetOrdinal("PASSWORD_FAILED") >= 0 && !dataReader2.IsDBNull(dataReader2.GetOrdinal("PASSWORD_FAILED")))
					{
						passwordFailures = DataRow.ConvertToInt32(dataReader2["PASSWORD_FAILED"]);
					}
				}
				dataReader2.Close();
				CloseCommand(command2);
				// An empty role name means no user row was found, or the row's role was empty.
				if (roleName.Length == 0)
				{
					CloseDb();
					throw new DataManagerException("UserNotFound", new object[] { userID, GetBaseInstanceName(this.instanceName) });
				}
				// The BRIDEVEL account and the account named like the instance skip the disabled,
				// role and lockout checks. Only their password is compared, and a wrong password
				// does not raise their failure count.
				if (userID != "BRIDEVEL" && userID != GetBaseInstanceName(this.instanceName))
				{
					if (accountDisabled)
					{
						CloseDb();
						throw new DataManagerException("UserAccountDisabled", new object[] { userID, GetBaseInstanceName(this.instanceName) });
					}

					Role role = roles[roleName];
					if (role == null)
					{
						CloseDb();
						throw new DataManagerException("RoleNotFound", new object[] { roleName });
					}
					// Lockout is checked before the password. With 3 failures allowed and a stored
					// count of 3, the account is disabled and UserAccountBeingDisabled is thrown
					// even if the password is right. A threshold of 0 never locks.
					if (role.PasswordFailuresAllowed != 0 && passwordFailures >= role.PasswordFailuresAllowed)
					{
						command2 = GetNewParameterizedCommand("update BRIDEVEL_USER set ACCOUNT_DISABLED = 1 where USER_ID = ?", userID);
						command2.ExecuteNonQuery();
						CloseCommand(command2);
						CloseDb();
						throw new DataManagerException("UserAccountBeingDisabled", new object[] { userID });
					}
					// Encrypt is deterministic, so the stored hex is compared with the hex of the
					// typed password. Each mismatch adds one to PASSWORD_FAILED before throwing.
					if (encryptedPassword != Encrypt(userPassword))
					{
						command2 = GetNewParameterizedCommand("update BRIDEVEL_USER set PASSWORD_FAILED = PASSWORD_FAILED + 1 where USER_ID = ?", userID);
						command2.ExecuteNonQuery();
						CloseCommand(command2);
						CloseDb();
						throw new DataManagerException("UserNotFound", new object[] { userID, GetBaseInstanceName(this.instanceName) });
					}
				}
				else if (encryptedPassword != Encrypt(userPassword))
				{
					// Owner accounts with a wrong password are rejected without any update to
					// BRIDEVEL_USER.
					CloseDb();
					throw new DataManagerException("UserNotFound", new object[] { userID, GetBaseInstanceName(this.instanceName) });
				}
				// Every successful login resets the failure counter, so failures only accumulate
				// between successes.
				command2 = GetNewParameterizedCommand("update BRIDEVEL_USER set PASSWORD_FAILED = 0 where USER_ID = ?", userID);
				command2.ExecuteNonQuery();
				CloseCommand(command2);
				// Set only after all checks pass. Until then localUserID keeps whatever it held
				// before this call.
				localUserID = userID;
				localUserRole = roleName;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		public void OpenDbAsLocalSSO(string userID, string userPassword)
		{
			// The flag is never reset in this class, so later OpenDbAsLocal calls on this instance
			// also use integrated security for legacy logins.
			veSingleSignOnEnabled = true;
			OpenDbAsLocal(userID, userPassword);
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Opens a database connection to the BRIDEVEL database as the database
		/// owner and then authenticates the given login user.  If no exception
		/// is thrown, LocalUserID will reflect the login user.
		/// </summary>
		///
		/// <param name="provider">The provider to use.</param>
		/// <param name="driver">The driver to use.</param>
		/// <param name="dataSource">The database name or TNS name to use in the provider.</param>
		/// <param name="ownerUser">The database owner user name.</param>
		/// <param name="ownerPassword">The database owner password.</param>
		/// <param name="loginUser">The user ID to make subsequent operations as.</param>
		/// <param name="loginPassword">The user password to use to authentiate the login user.</param>
		///////////////////////////////////////////////////////////////////////////////
		public void OpenDbAsDirect(string provider, string driver, string dataSource, string ownerUser, string ownerPassword, string loginUser, string loginPassword)
		{
			lock (this)
			{
				// Connection details come from the arguments instead of Database.config. Unlike
				// OpenDbAsAdmin, the owner is not made the local user.
				this.provider = provider;
				this.driver = driver;
				this.dataSource = dataSource;
				this.user = ownerUser;
				this.password = ownerPassword;
				SetConnectionString();
				// The owner credentials are appended through AppendKeyValuePair rather than by
				// concatenation.
				string cnString = ConnectStringWithLogin(user, password);
				if (this.provider == "ORACLE")
				{
					cnString = GetOracleConnectionString(cnString);
					this.connection = new OracleConnection(cnString);
				}
				else if (this.provider == "SQLSERVER")
				{
					this.connection = new SqlConnection(cnString);
				}
				else
				{
					this.connection = new System.Data.OleDb.OleDbConnection(cnString);
				}
				this.connection.Open();
				if (IsLegacyConnection)
				{
					// A legacy login that names the owner returns at once because the owner
					// connection already proved the password. localUserID is not assigned on this
					// path.
					if (user == loginUser)
						return;
					try
					{
						// The login user's credentials are tested on a second connection. A
						// failure closes the owner connection and throws UserNotFound.
						string loginConnectString = ConnectStringWithLogin(loginUser, loginPassword);
						IDbConnection dbConnection;
						if (provider == "ORACLE")
						{
							loginConnectString = GetOracleConnectionString(loginConnectString);
							dbConnection = new OracleConnection(loginConnectString);
						}
						else if (provider == "SQLSERVER")
						{
							dbConnection = new SqlConnection(loginConnectString);
						}
						else
						{
							dbConnection = new System.Data.OleDb.OleDbConnection(loginConnectString);
						}
						dbConnection.Open();
						dbConnection.Close();
					}
					catch
					{
						CloseDb();
						throw new DataManagerException("UserNotFound", new object[] { loginUser, GetBaseInstanceName(this.instanceName) });
					}
					// A successful legacy login also returns without assigning localUserID or a
					// role.
					return;
				}

				// Non-legacy logins run the same BRIDEVEL_USER checks, in the same order, as
				// OpenDbAsLocal.
				Roles roles = Roles;
				if (roles == null)
				{
					CloseDb();
					throw new DataManagerException("UserNotFound", new object[] { loginUser, GetBaseInstanceName(this.instanceName) });
				}
				string roleName = string.Empty;
				string encryptedPassword = string.Empty;
				int passwordFailures = 0;
				bool accountDisabled = false;
				IDbCommand command = GetNewParameterizedCommand("select * from BRIDEVEL_USER where USER_ID = ?", loginUser);
				IDataReader dataReader = command.ExecuteReader();
				if (dataReader.Read())
				{
					encryptedPassword = (string)dataReader["USER_PASSWORD"];
					roleName = (string)dataReader["ROLE_NAME"];
					if (dataReader.GetOrdinal("ACCOUNT_DISABLED") >= 0 && !dataReader.IsDBNull(dataReader.GetOrdinal("ACCOUNT_DISABLED")))
					{
						accountDisabled = DataRow.ConvertToInt32(dataReader["ACCOUNT_DISABLED"]) != 0;
					}
					if (dataReader.GetOrdinal("PASSWORD_FAILED") >= 0 && !dataReader.IsDBNull(dataReader.GetOrdinal("PASSWORD_FAILED")))
					{
						passwordFailures = DataRow.ConvertToInt32(dataReader["PASSWORD_FAILED"]);
					}
				}
				dataReader.Close();
				CloseCommand(command);

				if (roleName.Length == 0)
				{
					CloseDb();
					throw new DataManagerException("UserNotFound", new object[] { loginUser, GetBaseInstanceName(this.instanceName) });
				}
				// Same owner exemption as OpenDbAsLocal: only the password is checked for
				// "BRIDEVEL" and the instance-named account.
				if (loginUser != "BRIDEVEL" && loginUser != GetBaseInstanceName(this.instanceName))
				{
					if (accountDisabled)
					{
						CloseDb();
						throw new DataManagerException("UserAccountDisabled", new object[] { loginUser, GetBaseInstanceName(this.instanceName) });
					}
					Role role = roles[roleName];
					if (role == null)
					{
						CloseDb();
						throw new DataManagerException("RoleNotFound", new object[] { roleName });
					}
					if (role.PasswordFailuresAllowed != 0 && passwordFailures >= role.PasswordFailuresAllowed)
					{
						command = GetNewParameterizedCommand("update BRIDEVEL_USER set ACCOUNT_DISABLED = 1 where USER_ID = ?", loginUser);
						command.ExecuteNonQuery();
						CloseCommand(command);
						CloseDb();
						throw new DataManagerException("UserAccountBeingDisabled", new object[] { loginUser });
					}
					if (encryptedPassword != Encrypt(loginPassword))
					{
						command = GetNewParameterizedCommand("update BRIDEVEL_USER set PASSWORD_FAILED = PASSWORD_FAILED + 1 where USER_ID = ?", loginUser);
						command.ExecuteNonQuery();
						CloseCommand(command);
						CloseDb();
						throw new DataManagerException("UserNotFound", new object[] { loginUser, GetBaseInstanceName(this.instanceName) });
					}
				}
				else if (encryptedPassword != Encrypt(loginPassword))
				{
					CloseDb();
					throw new DataManagerException("UserNotFound", new object[] { loginUser, GetBaseInstanceName(this.instanceName) });
				}
				command = GetNewParameterizedCommand("update BRIDEVEL_USER set PASSWORD_FAILED = 0 where USER_ID = ?", loginUser);
				command.ExecuteNonQuery();
				CloseCommand(command);
				// The local user and role change only after every check has passed.
				localUserID = loginUser;
				localUserRole = roleName;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Opens a database connection to the BRIDEVEL database.  All future
		/// activities operate as the user declared in a ComPlus context.  If there
		/// is no context, the database is opened using the db user and able
		/// to service remote calls if such authentication is required.  This method
		/// should be used when a BRIDEVELComponents component is to service multiple
		/// client setups by opening and closing connections during the activation
		/// of a pooled object.</summary>
		///////////////////////////////////////////////////////////////////////////////
		public void OpenDbAsRemote()
		{
			lock (this)
			{
				// Connects as the owner from the config. No BRIDEVEL_USER check is made.
				SetDbInfo();
				SetConnectionString();
				string cnString = connectString + ";User ID=" + user + ";Password=" + password;
				if (provider == "ORACLE")
				{
					cnString = GetOracleConnectionString(cnString);
                    connection = new OracleConnection(cnString);
				}
				else if (provider == "SQLSERVER")
				{
                    connection = new SqlConnection(cnString);
				}
				else
				{
					connection = new System.Data.OleDb.OleDbConnection(cnString);
				}
				connection.Open();
				// Inside a COM+ context with role security on, the original caller's account name
				// becomes the local user. Otherwise the owner does, which makes IsOwner true.
				if (Instance.IsContextPresent && System.EnterpriseServices.ContextUtil.IsSecurityEnabled)
				{
					localUserID = System.EnterpriseServices.SecurityCallContext.CurrentCall.OriginalCaller.AccountName;
				}
				else
				{
					// Without COM+ security the owner is the local user.
					localUserID = user;
				}
				localUserRole = string.Empty;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Close the currently opened database connection if it
		/// has not already been closed.</summary>
		///////////////////////////////////////////////////////////////////////////////
		public void CloseDb()
		{
			lock (this)
			{
				// Calling this again after the connection was cleared does nothing. Caches, the
				// transaction field and localUserID are left untouched.
				if (this.connection != null)
				{
					// check to see if the connection is open
					if (this.connection.State == System.Data.ConnectionState.Open)
					{
						this.connection.Close();
					}
					// dispose of the connection object
					this.connection.Dispose();
					this.connection = null;
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ChangeOwnerPassword(string qualifiedInstanceName, string newPassword)
		{
			lock (this)
			{
				// Only the stored and in-memory password change. This method sends no statement to
				// the database to change the account itself.
				this.Password = newPassword;
				// Writes the new password, encrypted, under the given qualified name, which may
				// differ from this instance's own name.
				this.RegisterDbInfo(qualifiedInstanceName);
				// The owner connection is rebuilt with the new password only if one existed. A
				// closed instance stays closed.
				if (this.connection != null)
				{
					// check to see if the connection is open
					if (this.connection.State == System.Data.ConnectionState.Open)
					{
						this.connection.Close();
					}
					// dispose of the connection object
					this.connection.Dispose();
					this.connection = null;
					SetConnectionString();
					string cnString = connectString + ";User ID=" + user + ";Password=" + password;
					if (provider == "ORACLE")
					{
						cnString = GetOracleConnectionString(cnString);
						connection = new OracleConnection(cnString);
					}
					else if (provider == "SQLSERVER")
					{
						connection = new SqlConnection(cnString);
					}
					else
					{
						connection = new System.Data.OleDb.OleDbConnection(cnString);
					}
					connection.Open();
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Builds a connection string for talking to Oracle that does not use
		/// a TNS name.</summary>
		///
		/// <returns>Returns the build connection string for an Oracle datasource.</returns>
		///
		/// <param name="connectionString">Connection string to build upon.</param>
		///////////////////////////////////////////////////////////////////////////////
		private string GetOracleConnectionString(string connectionString)
		{
			// The argument is returned unchanged, apart from the pool size suffix, unless a
			// matching tnsnames.ora entry yields protocol, host, port and service name.
			string conn = connectionString;
			string tnsPath = GetTNSPath();
			// The alias is read from the connectString field, not from the argument. For "Data
			// Source=ORCL", the last '=' leaves "=ORCL", which is trimmed to "ORCL".
			int lastIndexOfEqualSign = connectString.LastIndexOf('=');
			StringBuilder updatedOrConnectionString = new StringBuilder();
			string sqlSvrDbName = connectString.Substring(lastIndexOfEqualSign);

			// Skipped when no tnsnames.ora was found. The parsers then see "" and the descriptor
			// is not built.
			if (sqlSvrDbName.Length > 0 && tnsPath.Length > 0)
			{
				sqlSvrDbName = sqlSvrDbName.Remove(0, 1).Trim();

				using (StreamReader reader = new StreamReader(tnsPath))
				{
					string inputLine;
					// -1 means no parenthesis seen yet. UpdateParenthesesCount sets it to 0 once
					// the entry's outer parentheses close.
					int numberOfOpenParentheses = -1;
					bool insideTNSNamesEntry = false;
					while ((inputLine = reader.ReadLine()) != null)
					{
						inputLine = inputLine.Trim();
						if (inputLine.Length == 0)
							continue;

						// The entry starts at a line such as "ORCL =", compared ignoring case.
						// "ORCL = (DESCRIPTION=..." on one line fails the equality test and is not
						// captured. An alias that only starts with the name, such as "ORCL2 =", is
						// also rejected by that test.
						if (inputLine.StartsWith(sqlSvrDbName, System.StringComparison.OrdinalIgnoreCase) && inputLine.Contains("="))
						{
							// Removing '=' and trimming must leave exactly the alias.
							if (inputLine.Replace("=","").Trim().ToUpper() == sqlSvrDbName.ToUpper())
							{
								insideTNSNamesEntry = true;
								UpdateParenthesesCount(inputLine, ref numberOfOpenParentheses);
								BuildCleanConnectionString(updatedOrConnectionString, inputLine);
								continue;
							}
						}
						else if (insideTNSNamesEntry)
						{
							// Zero means the outer parentheses have closed, so the entry is
							// complete and the read stops.
							if (numberOfOpenParentheses == 0)
								break;

							inputLine = inputLine.Trim();
							UpdateParenthesesCount(inputLine, ref numberOfOpenParentheses);
							BuildCleanConnectionString(updatedOrConnectionString, inputLine);
							continue;
						}
					}
				}
			}

			// The collected entry with all whitespace removed, for example
			// "ORCL=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SERVICE_NAME=orcl)))".
			string newrawconnectstr = updatedOrConnectionString.ToString();

			string protocol = this.ParseTNSNamesProtocol(newrawconnectstr);
			string host = this.ParseTNSNamesHost(newrawconnectstr);
			string port = this.ParseTNSNamesPort(newrawconnectstr);
			string servicename = this.ParseTNSNamesServiceName(newrawconnectstr);
			// All four parts must be non-empty. An entry using SID instead of SERVICE_NAME, or
			// with no PORT, keeps the original alias connect string.
			if (protocol != "" && host != "" && port != "" && servicename != "" && protocol != null && host != null && port != null && servicename != null)
			{
				// The descriptor carries the user and password fields, the owner account, whatever
				// credentials were in the passed string.
				conn = "Data Source = (DESCRIPTION ="
						 + "(ADDRESS = (PROTOCOL = " + protocol + ")"
						 + "(HOST = " + host + ")"
						 + "(PORT = " + port + "))"
						 + "(CONNECT_DATA ="
						 + "(SERVICE_NAME = " + servicename + ")"
						 + "));User ID=" + user + ";Password=" + password + ";";
			}
			// Appended on every path, directly after whatever the string ends with.
			conn += "max pool size=500;";

			return conn;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string InstanceName
		{
			get
			{
				return this.instanceName;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public IDbConnection MainConnection
		{
			get
			{
				// Null before an open method has run and after CloseDb.
				return this.connection;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string LocalUserID
		{
			get
			{
				return this.localUserID;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string LocalUserRoleName
		{
			get
			{
				return this.localUserRole;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string ConnectString
		{
			get
			{
				// Has no credentials. SetConnectionString rebuilds it from the provider and data
				// source.
				return this.connectString;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string Provider
		{
			get
			{
				return this.provider;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string Driver
		{
			get
			{
				return this.driver;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string DataSource
		{
			get
			{
				return this.dataSource;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string DataSourceServerName
		{
			get
			{
				return this.dataSourceServerName;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string DataSourceDatabaseName
		{
			get
			{
				return this.dataSourceDatabaseName;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string UserID
		{
			get
			{
				return this.user;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				// Changing this does not reconnect. New connections from GetNewConnection and the
				// next open pick up the new value.
				this.password = value;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool SingleSignOnEnabled
		{
			get
			{
				return this.singleSignOnEnabled;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool PoolConnections
		{
			get
			{
				return this.poolConnections;
			}
			set
			{
				// Takes effect only at the next SetConnectionString, which runs inside the open
				// methods.
				this.poolConnections = value;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public DbmsType DbmsType
		{
			get
			{
				return this.dbmsType;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public int TransactionLevel
		{
			get
			{
				return this.transactionLevel;
			}
			set
			{
				lock (this)
				{
					// Sets the depth directly without creating or ending a transaction. Commit and
					// Rollback rely on this value to decide what to do.
					this.transactionLevel = value;
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string DatabaseConfigPath
		{
			get
			{
				return this.databaseConfigPath;
			}
			set
			{
				this.databaseConfigPath = value;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string ApplicationName
		{
			get
			{
				// Never returns null, so callers can test Length directly.
				if (this.applicationName == null)
				{
					return string.Empty;
				}
				return this.applicationName;
			}
			set
			{
				this.applicationName = value;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsOwner
		{
			get
			{
				// True after OpenDbAsAdmin, and after OpenDbAsRemote outside COM+ security. It is
				// also true when both values are empty.
				return (this.localUserID == this.user);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsLegacyConnection
		{
			get
			{
                // Based only on dbmsType, which SetConnectionString sets from the '/' form of the
                // data source.
                return (this.dbmsType == DbmsType.IbmAs400Legacy
                    || this.dbmsType == DbmsType.OracleLegacy
                    || this.dbmsType == DbmsType.SqlBaseLegacy
                    || this.dbmsType == DbmsType.SqlServerLegacy
                    );
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsOleDbConnection
		{
			get
			{
				// Depends on the runtime type of the main connection, so it is false while no
				// connection is open.
				return (this.connection is System.Data.OleDb.OleDbConnection);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsSqlServerConnection
		{
			get
			{
				return (this.connection is SqlConnection);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsSQLBaseConnection
		{
			get
			{
				// Always false. SQLBASE connections open through OLE DB and are seen as OLE DB
				// connections.
				return false;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsOracleConnection
		{
			get
			{
				return (this.connection is OracleConnection);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsCaseSensitive
		{
			get
			{
				// Computed once per instance and never reset. Two threads may both run the query,
				// and the last write wins.
				if (this.isCaseSensitive == null)
				{
					bool isCaseSensitive = false;
					// Oracle is treated as case-sensitive without asking the server. OLE DB
					// connections default to insensitive.
					if (this.IsOracleConnection || this.IsSQLBaseConnection)
					{
						isCaseSensitive = true;
					}
					if (IsSqlServerConnection)
					{
						IDbCommand command = null;
						IDataReader dataReader = null;
						try
						{
							// Server attribute 18 reports the collation sequence as
							// space-separated key=value tokens.
							command = this.GetNewCommand("EXEC sp_server_info 18");
							dataReader = command.ExecuteReader();
							if (dataReader.Read() && dataReader["attribute_name"].ToString().ToUpper() == "COLLATION_SEQ")
							{
								// For a value containing "sort_order=nocase_iso", the SORT_ORDER
								// token's value starts with NOCASE, so the result is false. Any
								// other value gives true.
								string[] keyValues = dataReader["attribute_value"].ToString().Split(' ');
								foreach (string keyValue in keyValues)
								{
									if (keyValue.ToUpper().StartsWith("SORT_ORDER"))
									{
										string[] parts = keyValue.Split('=');
										// A SORT_ORDER token without '=' ends the search and
										// leaves the default.
										if (parts.Length <= 1)
											break;
										isCaseSensitive = parts[1].ToUpper().StartsWith("NOCASE") ? false : true;
										break;
									}
								}
							}
						}
						finally
						{
							if (dataReader != null)
							{
								dataReader.Close();
							}
							if (command != null)
							{
								this.CloseCommand(command);
							}
						}
					}
					// Only the store is locked. The query above runs outside the lock.
					lock (this)
					{
						this.isCaseSensitive = isCaseSensitive;
					}
				}
				return Convert.ToBoolean(this.isCaseSensitive);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public decimal DbmsVersion
		{
			get
			{
				if (this.dbmsVersion == null)
				{
					// OLE DB connections stay at 0. Oracle and SQL Server start at 8, and that
					// value is kept if the version query returns no row or an empty string.
					decimal version = 0;

					// Query errors below are not caught, so they propagate and nothing is cached.
					if (this.IsOracleConnection || this.IsSqlServerConnection)
					{
                        // assume we are on the latest version if we cannot tell
						version = 8;
					}
					if (this.IsOracleConnection)
					{
						IDbCommand command = null;
						IDataReader dataReader = null;
						try
						{
							// Reads the Oracle release string from V$INSTANCE.
							command = this.GetNewCommand("select VERSION as DBMS_VER from V$INSTANCE");
							dataReader = command.ExecuteReader();
							if (dataReader.Read())
							{
								string ver = dataReader["DBMS_VER"].ToString();
								if (ver.Length > 0)
								{
									version = 0;
									string verConcat = string.Empty;
									// Keeps the first part before the point and joins all later
									// parts after it. "19.3.0.0.0" becomes "19.3000" and then
									// 19.3.
									string[] verParts = ver.Split(new char[] { '.' });
									for (int i = 0; i < verParts.Length; i++)
									{
										if (i == 0)
										{
											verConcat = verParts[i];
											if (verParts.Length > 1)
											{
												verConcat += ".";
											}
										}
										else
										{
											verConcat += verParts[i];
										}
									}
									if (verConcat.Length > 0)
									{
										try
										{
											// An unparsable string leaves the 0 set just above,
											// not the default 8.
											version = Convert.ToDecimal(verConcat, System.Globalization.CultureInfo.InvariantCulture);
										}
										catch
										{
										}
									}
								}
							}
						}
						finally
						{
							if (dataReader != null)
							{
								dataReader.Close();
							}
							if (command != null)
							{
								this.CloseCommand(command);
							}
						}
					}
					if (this.IsSqlServerConnection)
					{
						IDbCommand command = null;
						IDataReader dataReader = null;
						try
						{
							// "15.0.2000.5" becomes "15.020005", giving 15.020005 as a decimal.
							command = this.GetNewCommand("SELECT SERVERPROPERTY('ProductVersion') as DBMS_VER");
							dataReader = command.ExecuteReader();
							if (dataReader.Read())
							{
								string ver = dataReader["DBMS_VER"].ToString();
								if (ver.Length > 0)
								{
									version = 0;
									string verConcat = string.Empty;
									string[] verParts = ver.Split(new char[] { '.' });
									for (int i = 0; i < verParts.Length; i++)
									{
										if (i == 0)
										{
											verConcat = verParts[i];
											if (verParts.Length > 1)
											{
												verConcat += ".";
											}
										}
										else
										{
											verConcat += verParts[i];
										}
									}
									if (verConcat.Length > 0)
									{
										try
										{
											version = Convert.ToDecimal(verConcat, System.Globalization.CultureInfo.InvariantCulture);
										}
										catch
										{
										}
									}
								}
							}
						}
						finally
						{
							if (dataReader != null)
							{
								dataReader.Close();
							}
							if (command != null)
							{
								this.CloseCommand(command);
							}
						}
					}
					// Cached as a boxed decimal and returned on every later read.
					lock (this)
					{
						this.dbmsVersion = version;
					}
				}
				return Convert.ToDecimal(this.dbmsVersion);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public bool IsAuditingDeletions
		{
			get
			{
				if (this.isAuditingDeletions == null)
				{
					// True when a stored procedure named SP_SET_USER_CONTEXT exists. Any error,
					// including a missing dictionary view, is swallowed and false is cached.
					bool auditingDeletions = false;
					IDbCommand command = null;
					IDataReader dataReader = null;
					try
					{
						// SQL Server checks sys.objects for procedure types. Every other
						// connection queries USER_OBJECTS.
						if (this.IsSqlServerConnection)
							command = this.GetNewCommand("SELECT object_id FROM sys.objects WHERE object_id = OBJECT_ID(N'SP_SET_USER_CONTEXT') AND type in (N'P', N'PC')");
						else
							command = this.GetNewCommand("select OBJECT_NAME from USER_OBJECTS where OBJECT_TYPE = N'PROCEDURE' and OBJECT_NAME = N'SP_SET_USER_CONTEXT'");
						dataReader = command.ExecuteReader();
						// The existence of any returned row is the answer.
						auditingDeletions = dataReader.Read();
                    }
                    catch
                    {
                        ;
                    }
					finally
					{
						if (dataReader != null)
						{
							dataReader.Close();
						}
						if (command != null)
						{
							this.CloseCommand(command);
						}
					}
					lock (this)
					{
						this.isAuditingDeletions = auditingDeletions;
					}
				}
				return Convert.ToBoolean(this.isAuditingDeletions);
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Create a command on the appropriate connection (shared or new).</summary>
		///
		/// <param name="sqlCommand">Currently setup to handle the wildcard (?) replacement for Oracle connections.</param>
		/// <returns>Returns proper database connection command.</returns>
		///////////////////////////////////////////////////////////////////////////////
		public IDbCommand GetNewCommand(string sqlCommand)
		{
			// Only the placeholders change. Tokens from Lex are joined with single spaces, so the
			// original spacing is not kept.
			IDbCommand command = GetNewCommand();
			if (command is OracleCommand)
			{
				StringBuilder newCommandText = new StringBuilder();
				Lex lex = new Lex(sqlCommand);
				int parameterCount = 0;
				string token = lex.Next();
				while (token.Length > 0)
				{
					if (newCommandText.Length > 0)
					{
						newCommandText.Append(" ");
					}
					// Placeholders are numbered in order from 0. "A = ? and B = ?" becomes "A =
					// :Param0 and B = :Param1" on Oracle and "@Param0", "@Param1" on SQL Server.
					if (token == "?")
					{
						token = ":Param" + parameterCount++;
					}
					newCommandText.Append(token);
					token = lex.Next();
				}
				command.CommandText = newCommandText.ToString();
			}
			else if (command is SqlCommand)
			{
				StringBuilder newCommandText = new StringBuilder();
				Lex lex = new Lex(sqlCommand);
				int parameterCount = 0;
				string token = lex.Next();
				while (token.Length > 0)
				{
					if (newCommandText.Length > 0)
					{
						newCommandText.Append(" ");
					}
					if (token == "?")
					{
						token = "@Param" + parameterCount++;
					}
					newCommandText.Append(token);
					token = lex.Next();
				}
				command.CommandText = newCommandText.ToString();
			}
			else
			{
				// OLE DB keeps the positional "?" as written.
				command.CommandText = sqlCommand;
			}
			return command;
		}
        /// <summary>
        /// Same rewriting as the single-argument overload. The flag matters only for SQL Server
        /// commands.
        /// </summary>
        public IDbCommand GetNewCommand(string sqlCommand, bool noCountOff)
        {
            IDbCommand command = GetNewCommand();
            if (command is OracleCommand)
            {
                StringBuilder newCommandText = new StringBuilder();
                Lex lex = new Lex(sqlCommand);
                int parameterCount = 0;
                string token = lex.Next();
                while (token.Length > 0)
                {
                    if (newCommandText.Length > 0)
                    {
                        newCommandText.Append(" ");
                    }
                    if (token == "?")
                    {
                        token = ":Param" + parameterCount++;
                    }
                    newCommandText.Append(token);
                    token = lex.Next();
                }
                command.CommandText = newCommandText.ToString();
            }
            else if (command is SqlCommand)
            {
                StringBuilder newCommandText = new StringBuilder();
                Lex lex = new Lex(sqlCommand);
                int parameterCount = 0;
                string token = lex.Next();
                while (token.Length > 0)
                {
                    if (newCommandText.Length > 0)
                    {
                        newCommandText.Append(" ");
                    }
                    if (token == "?")
                    {
                        token = "@Param" + parameterCount++;
                    }
                    newCommandText.Append(token);
                    token = lex.Next();
                }
                // Prefixes "SET NOCOUNT OFF;" so that the server reports affected row counts even
                // if NOCOUNT was on.
                if (noCountOff)
                {
                    command.CommandText = " SET NOCOUNT OFF; " + newCommandText.ToString();
                }
                else
                {
                    command.CommandText = newCommandText.ToString();
                }
            }
            else
            {
                command.CommandText = sqlCommand;
            }
            return command;
        }
		/// <summary>Whether the reader has a column of that name, in any case.</summary>
		private static bool HasColumn(IDataReader reader, string name)
		{
			// A linear scan comparing ignoring case. Unlike GetOrdinal, a missing name simply
			// gives false.
			for (int i = 0; i < reader.FieldCount; i++)
			{
				if (string.Compare(reader.GetName(i), name, true) == 0)
				{
					return true;
				}
			}
			return false;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Create a command whose (?) placeholders are bound, in order, to
		/// the given string values.</summary>
		///////////////////////////////////////////////////////////////////////////////
		private IDbCommand GetNewParameterizedCommand(string sqlCommand, params string[] values)
		{
			// Values bind in order to the placeholders renamed by GetNewCommand. The count is not
			// checked against the number of "?" in the text.
			IDbCommand command = GetNewCommand(sqlCommand);
			for (int i = 0; i < values.Length; i++)
			{
				IDbDataParameter parameter = command.CreateParameter();
				// SQL Server needs the "@" in the name. Oracle parameters are named without the
				// ":" that appears in the command text.
				parameter.ParameterName = (command is SqlCommand ? "@Param" : "Param") + i;
				parameter.DbType = DbType.String;
				// Every value binds as a string, and a null value becomes DBNull.
				parameter.Value = values[i] == null ? (object)DBNull.Value : values[i];
				command.Parameters.Add(parameter);
			}
			return command;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Create a command on the appropriate connection (shared or new).</summary>
		///
		/// <returns>Returns proper database connection command.</returns>
		///////////////////////////////////////////////////////////////////////////////
		public IDbCommand GetNewCommand()
		{
			// The command type follows the main connection's type. With no connection it is an
			// OleDbCommand.
			IDbCommand command;
			if (this.IsOracleConnection)
			{
				command = new OracleCommand();
			}
			else if (this.IsSqlServerConnection)
			{
				command = new SqlCommand();
			}
			else
			{
				command = new System.Data.OleDb.OleDbCommand();
			}
			// "SCHEMA" uses the working connection, a new one under COM+ and the main one
			// otherwise. It joins any open transaction.
			if (this.instanceName == "SCHEMA")
			{
				command.Connection = this.GetWorkingConnection();
				if (this.transaction != null)
				{
					command.Transaction = this.transaction;
				}
			}
			else if (this.instanceName == "ADMIN")
			{
				// "ADMIN" always uses the main connection and joins any transaction.
				command.Connection = this.connection;
				if (this.transaction != null)
				{
					command.Transaction = this.transaction;
				}
			}
			else if (this.transaction != null)
			{
				// Other instances inside a transaction use the working connection with the shared
				// transaction.
				command.Connection = this.GetWorkingConnection();
				command.Transaction = this.transaction;
			}
			else
			{
				// Outside a transaction every command gets its own freshly opened connection,
				// which CloseCommand closes and disposes.
				command.Connection = this.GetNewConnection();
			}
			// The command timeout is 1800 seconds for "SCHEMA" and 600 for every other instance.
			command.CommandTimeout = (this.instanceName == "SCHEMA") ? 1800 : 600;
			return command;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public IDbDataParameter GetNewParameter(string name, DbType dbType)
		{
			// Any dataspace with a major schema version below 8, such as "7.1", keeps varchar
			// types. Otherwise VarChar and Varchar2 are widened to their national-character
			// versions.
			bool isLegacyDataspaces = false;
            try
            {
                foreach (Dataspace dataspace in this.Dataspaces)
                {
                    Version schemaVersion = new Version(dataspace.SchemaVersion);
                    // A version string that System.Version cannot parse, or a failure loading
                    // Dataspaces, is caught and leaves the flag false.
                    if (schemaVersion.Major < 8)
                    {
                        isLegacyDataspaces = true;
                        break;
                    }
                }
            }
            catch
            {
                // After a failure the parameter is built as if the schema were not legacy.
                isLegacyDataspaces = false;
            }

			IDbDataParameter p;
			if (this.IsOracleConnection)
			{
				OracleDbType oracleDbType = Domain.ToOracleType(dbType);
				// Only Varchar2 is widened. Other mapped types pass through unchanged.
				if (!isLegacyDataspaces
                   && oracleDbType == OracleDbType.Varchar2
                   )
				{
                    oracleDbType = OracleDbType.NVarchar2;
				}
				p = new OracleParameter(name, oracleDbType);
			}
			else if (this.IsSqlServerConnection)
			{
				System.Data.SqlDbType sqlDbType = Domain.ToSqlDbType(dbType);
				if (!isLegacyDataspaces
                    && sqlDbType == System.Data.SqlDbType.VarChar
                    )
				{
					sqlDbType = System.Data.SqlDbType.NVarChar;
				}
				p = new SqlParameter(name, sqlDbType);
			}
			else
			{
				System.Data.OleDb.OleDbType oleDbType = Domain.ToOleDbType(dbType);
				p = new System.Data.OleDb.OleDbParameter(name, oleDbType);
			}
			return p;
		}
        ///////////////////////////////////////////////////////////////////////////////
        /// <summary></summary>
        ///////////////////////////////////////////////////////////////////////////////
        public IDbDataParameter GetNewParameter(string name, DbType dbType, DataColumn dataColumn)
        {
            // Same as the two-argument overload, except that a column named exactly
            // "RECORD_IDENTITY" keeps its varchar type. dataColumn must not be null.
            bool isLegacyDataspaces = false;
            try
            {
                foreach (Dataspace dataspace in this.Dataspaces)
                {
                    Version schemaVersion = new Version(dataspace.SchemaVersion);
                    if (schemaVersion.Major < 8)
                    {
                        isLegacyDataspaces = true;
                        break;
                    }
                }
            }
            catch
            {
                isLegacyDataspaces = false;
            }

            IDbDataParameter p;
            if (this.IsOracleConnection)
            {
                OracleDbType oracleDbType = Domain.ToOracleType(dbType);
                // The name comparison is exact and case-sensitive.
                if (!isLegacyDataspaces
                   && oracleDbType == OracleDbType.Varchar2
                   && !dataColumn.ColumnName.Equals("RECORD_IDENTITY")
                   )
                {
                    oracleDbType = OracleDbType.NVarchar2;
                }
                p = new OracleParameter(name, oracleDbType);
            }
            else if (this.IsSqlServerConnection)
            {
                System.Data.SqlDbType sqlDbType = Domain.ToSqlDbType(dbType);
                if (!isLegacyDataspaces
                    && sqlDbType == System.Data.SqlDbType.VarChar
                    && !dataColumn.ColumnName.Equals("RECORD_IDENTITY")
                    )
                {
                    sqlDbType = System.Data.SqlDbType.NVarChar;
                }
                p = new SqlParameter(name, sqlDbType);
            }
            else
            {
                System.Data.OleDb.OleDbType oleDbType = Domain.ToOleDbType(dbType);
                p = new System.Data.OleDb.OleDbParameter(name, oleDbType);
            }
            return p;
        }
        ///////////////////////////////////////////////////////////////////////////////
        /// <summary></summary>
        ///////////////////////////////////////////////////////////////////////////////
        public IDbDataParameter GetNewParameter(string name, DbType dbType, int size)
        {
            // Same type rules as the two-argument overload, with the size passed to the provider's
            // constructor.
            bool isLegacyDataspaces = false;
            try
            {
                foreach (Dataspace dataspace in this.Dataspaces)
                {
                    Version schemaVersion = new Version(dataspace.SchemaVersion);
                    if (schemaVersion.Major < 8)
                    {
                        isLegacyDataspaces = true;
                        break;
                    }
                }
            }
            catch
            {
                isLegacyDataspaces = false;
            }

            IDbDataParameter p;
            if (this.IsOracleConnection)
            {
                OracleDbType oracleDbType = Domain.ToOracleType(dbType);
                if (!isLegacyDataspaces
                   && oracleDbType == OracleDbType.Varchar2
                   )
                {
                    oracleDbType = OracleDbType.NVarchar2;
                }
                // The size is passed with the possibly widened type.
                p = new OracleParameter(name, oracleDbType, size);
            }
            else if (this.IsSqlServerConnection)
            {
                System.Data.SqlDbType sqlDbType = Domain.ToSqlDbType(dbType);
                if (!isLegacyDataspaces
                    && sqlDbType == System.Data.SqlDbType.VarChar
                    )
                {
                    sqlDbType = System.Data.SqlDbType.NVarChar;
                }
                p = new SqlParameter(name, sqlDbType, size);
            }
            else
            {
                System.Data.OleDb.OleDbType oleDbType = Domain.ToOleDbType(dbType);
                p = new System.Data.OleDb.OleDbParameter(name, oleDbType, size);
            }
            return p;
        }
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public IDbDataAdapter GetNewDataAdapter(IDbCommand selectCommand)
		{
			IDbDataAdapter adapter;
			// selectCommand must match the connection's provider, or the cast throws
			// InvalidCastException.
			if (this.IsOracleConnection)
			{
				adapter = new OracleDataAdapter((OracleCommand)selectCommand);
			}
			else if (this.IsSqlServerConnection)
			{
				adapter = new SqlDataAdapter((SqlCommand)selectCommand);
			}
			else
			{
				adapter = new System.Data.OleDb.OleDbDataAdapter((System.Data.OleDb.OleDbCommand)selectCommand);
			}
			return adapter;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public IDbDataAdapter GetNewDataAdapter()
		{
			IDbDataAdapter adapter;
			if (this.IsOracleConnection)
			{
				adapter = new OracleDataAdapter();
			}
			else if (this.IsSqlServerConnection)
			{
				adapter = new SqlDataAdapter();
			}
			else
			{
				adapter = new System.Data.OleDb.OleDbDataAdapter();
			}
			return adapter;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="command"></param>
		///////////////////////////////////////////////////////////////////////////////
		public void CloseCommand(IDbCommand command)
		{
			// Every exception here is swallowed, so a failed cleanup never reaches the caller.
			try
			{
				// Under COM+ with an open transaction level, a command that has no transaction
				// drops its connection here.
				if (Instance.IsContextPresent)
				{
					if (this.transactionLevel > 0)
					{
						if ((command.Transaction == null) && (command.Connection != null))
						{
							command.Connection.Dispose();
							command.Connection = null;
						}
					}
				}
				// Any connection other than the main one belongs to this command and is closed.
				// The main connection stays open for later commands.
				if (this.connection != command.Connection)
				{
					command.Connection.Close();
					command.Connection.Dispose();
				}
				command.Connection = null;
				command.Dispose();
			}
			catch
			{
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private IDbConnection GetWorkingConnection()
		{
			// Under COM+ each command opens its own connection. Otherwise the shared main
			// connection is reused.
			if (Instance.IsContextPresent)
			{
				return this.GetNewConnection();
			}
			return this.connection;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private IDbConnection GetNewConnection()
		{
			// Credentials are appended again because SqlConnection omits the password from
			// ConnectionString after Open unless Persist Security Info is set. The main connection
			// must not be null.
			string connectString = this.connection.ConnectionString + ";User ID=" + this.user + ";Password=" + this.password;
			IDbConnection connection;
			if (this.provider == "ORACLE")
			{
				connectString = GetOracleConnectionString(connectString);
				connection = new OracleConnection(connectString);
			}
			else if (this.provider == "SQLSERVER")
			{
				connection = new SqlConnection(connectString);
			}
			else
			{
				connection = new System.Data.OleDb.OleDbConnection(connectString);
			}
			// Returned already open. The command owning it must go through CloseCommand.
			connection.Open();
			return connection;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void BeginTransaction()
		{
			lock (this)
			{
				// Nested calls only raise the depth. Begin, Begin, Commit, Commit moves the level
				// 1, 2, 1, 0, and only the last Commit commits.
				this.transactionLevel++;
				if (this.transactionLevel == 1)
				{
					this.transaction = this.connection.BeginTransaction();
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void CommitTransaction()
		{
			lock (this)
			{
				// Commits only the outermost level.
				if (this.transactionLevel == 1)
				{
					this.transaction.Commit();
					this.transaction.Dispose();
					this.transaction = null;
				}
				// Extra commits at level 0 do nothing.
				if (this.transactionLevel > 0)
				{
					this.transactionLevel--;
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void RollbackTransaction()
		{
			lock (this)
			{
				try
				{
					// A rollback at any depth undoes the whole real transaction. A later outer
					// Commit then finds level 0 and does nothing.
					if (this.transactionLevel > 0)
					{
						this.transaction.Rollback();
						this.transaction.Dispose();
						this.transaction = null;
					}
				}
				finally
				{
					// The level resets even if Rollback throws.
					this.transactionLevel = 0;
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string TranslateTableName(string dataspaceName, string tableName)
		{
			string translatedName = string.Empty;
			// For dataspace "SYS" and table "USER": SqlServer and SqlBase give "SYS_USER", Oracle
			// gives "owner.SYS_USER" and IbmUdb gives "SYS.USER". Legacy types use "USER"
			// unchanged. Unknown gives "".
			switch (this.dbmsType)
			{
				case Bridevel.Data.DbmsType.SqlServer:
					translatedName = dataspaceName + "_" + tableName;
					break;
				case Bridevel.Data.DbmsType.Oracle:
					// Oracle names are qualified by the owner user so they resolve to the owner's
					// schema.
					translatedName = this.user + "." + dataspaceName + "_" + tableName;
					break;
				case Bridevel.Data.DbmsType.IbmUdb:
					translatedName = dataspaceName + "." + tableName;
					break;
				case Bridevel.Data.DbmsType.SqlBase:
					translatedName = dataspaceName + "_" + tableName;
					break;
				case Bridevel.Data.DbmsType.SqlBaseLegacy:
					translatedName = tableName;
					break;
				case Bridevel.Data.DbmsType.SqlServerLegacy:
					translatedName = tableName;
					break;
				case Bridevel.Data.DbmsType.OracleLegacy:
					translatedName = tableName;
					break;
				case Bridevel.Data.DbmsType.IbmAs400Legacy:
					translatedName = tableName;
					break;
			}
			return translatedName;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public string TranslateSysDateTime()
		{
			string sysDateTime = "";
			// Gives the SQL expression for the server's current time. Every type not listed,
			// Oracle included, gets SYSDATE.
			switch (this.dbmsType)
			{
				case Bridevel.Data.DbmsType.SqlServer:
				case Bridevel.Data.DbmsType.SqlServerLegacy:
					sysDateTime = "GETDATE()";
					break;
				case Bridevel.Data.DbmsType.SqlBase:
				case Bridevel.Data.DbmsType.SqlBaseLegacy:
					sysDateTime = "SYSDATETIME";
					break;
				default:
					sysDateTime = "SYSDATE";
					break;
			}
			return sysDateTime;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ResetDataspaces()
		{
			lock (this)
			{
				// The next Dataspaces read reloads from the database. The other Reset methods
				// below work the same way for their caches.
				this.dataspaces = null;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ResetDomains()
		{
			lock (this)
			{
				this.domains = null;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ResetEnumerations()
		{
			lock (this)
			{
				this.enumerations = null;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ResetRoles()
		{
			lock (this)
			{
				this.roles = null;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ResetUsers()
		{
			lock (this)
			{
				this.users = null;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public void ResetSettings()
		{
			lock (this)
			{
				this.settings = null;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Gets the version of Oracle that is registered on the local machine</summary>
		/// <returns>OracleVersion.Oracle10 if a KEY_ home exists, OracleVersion.Oracle9 if ALL_HOMES exists, otherwise OracleVersion.Oracle0</returns>
		///////////////////////////////////////////////////////////////////////////////
		private OracleVersion GetOracleVersion()
		{
			// SOFTWARE\ORACLE HKEY_LOCAL_MACHINE ORACLE KEY_OraClient10g_home1
			RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
			// The "KEY_" test runs first, so Oracle10 wins when both layouts are present.
			RegistryKey allOracleHomes = localMachine.OpenSubKey("SOFTWARE\\ORACLE\\ALL_HOMES");
			RegistryKey keyOraClient10g = localMachine.OpenSubKey("SOFTWARE\\ORACLE");
			// Any subkey name starting with "KEY_" returns Oracle10 immediately.
			foreach (string strSubKey in keyOraClient10g.GetSubKeyNames())
			{
				if (strSubKey.StartsWith("KEY_"))
				{
					return OracleVersion.Oracle10;
				}
			}

			// SOFTWARE\ORACLE\ALL_HOMES HKEY_LOCAL_MACHINE ORACLE ALL_HOMES
			if (allOracleHomes != null)
			{
				// Reads LAST_HOME and opens the matching HOME<n> key before returning Oracle9.
				string strLastHome = "";
				// get LAST_HOME value
				strLastHome = allOracleHomes.GetValue("LAST_HOME").ToString();
				// Construct ORACLE HOME
				RegistryKey keyOracleHome = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ORACLE\\HOME" + strLastHome);
				string strOracleHome = keyOracleHome.GetValue("ORACLE_HOME").ToString();
				return OracleVersion.Oracle9;
			}
			return OracleVersion.Oracle0;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Gets the path information from registry for Orcale (LAST_HOME from ALL_HOMES for 09 or obtains ORACLE_HOME value for 10g)</summary>
		/// <returns>Path of the ORACLE_HOME</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string GetOracleHome()
		{
			// SOFTWARE\ORACLE\ALL_HOMES HKEY_LOCAL_MACHINE ORACLE ALL_HOMES
			RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
			// Chooses how to find ORACLE_HOME based on which registry layout GetOracleVersion
			// found.
			RegistryKey allOracleHomes = localMachine.OpenSubKey("SOFTWARE\\ORACLE\\ALL_HOMES");
			OracleVersion oracleVersion = GetOracleVersion();
			if (oracleVersion != OracleVersion.Oracle0)
			{
				switch (oracleVersion)
				{
					case OracleVersion.Oracle9:
						{
							string strLastHome = "";
							// get LAST_HOME value
							strLastHome = allOracleHomes.GetValue("LAST_HOME").ToString();

							// Construct ORACLE HOME
							RegistryKey keyOracleHome = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ORACLE\\HOME" + strLastHome);
							// With a LAST_HOME value of "0", this reads ORACLE_HOME from
							// SOFTWARE\ORACLE\HOME0.
							return keyOracleHome.GetValue("ORACLE_HOME").ToString();
						}
					case OracleVersion.Oracle10:
						{
							RegistryKey keyOraClient10g = localMachine.OpenSubKey("SOFTWARE\\ORACLE");
							foreach (string strSubKey in keyOraClient10g.GetSubKeyNames())
							{
								// The first "KEY_" subkey in enumeration order supplies
								// ORACLE_HOME. A missing value gives null through the "as" cast.
								if (strSubKey.StartsWith("KEY_"))
								{
									// SOFTWARE\ORACLE HKEY_LOCAL_MACHINE ORACLE KEY_OraClient10g_home1
									return localMachine.OpenSubKey("SOFTWARE\\ORACLE\\" + strSubKey).GetValue("ORACLE_HOME") as string;
								}
							}
							return "";
						}
				}
			}
			return "";
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Return's the TNSNames.ora file based on the oracle version and if the file exists.</summary>
		/// <returns>Path of the TNSNames.ora file</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string GetTNSNamesORAFilePath(string strOracleHome)
		{
			// An empty or null home from the environment falls back to the registry.
			if (strOracleHome == "" || strOracleHome == null)
			{
				strOracleHome = this.GetOracleHome();
			}
			if (strOracleHome != "" && strOracleHome != null)
			{
				// check if ora file exists
				string tnsnamesoraPath = strOracleHome + "\\NETWORK\\ADMIN\\TNSNAMES.ORA";
				// Tries NETWORK\ADMIN first.
				if (File.Exists(tnsnamesoraPath))
				{
					return tnsnamesoraPath;
				}
				// check if ora file exists for 8.1.*
				tnsnamesoraPath = strOracleHome + "\\NET80\\ADMIN\\TNSNAMES.ORA";
				// Then tries NET80\ADMIN. If neither file exists the result is "".
				if (File.Exists(tnsnamesoraPath))
				{
					return tnsnamesoraPath;
				}
				return "";
			}
			return "";
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Parses TNS Names Host</summary>
		/// <returns>Host</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string ParseTNSNamesHost(string line)
		{
			if (line == "" && line == null)
			{
				return line;
			}
			// Takes the text after the first "(HOST=", matched ignoring case, up to the next ')'
			// or the end. It expects the whitespace-free text from BuildCleanConnectionString, so
			// "(HOST = db1)" in the file arrives as "(HOST=db1)". In an address list only the
			// first address is used, and a missing tag gives "".
			string stringToCheck = "(HOST=";
			int iStartIndex = -1;
			StringBuilder sbHost = new StringBuilder();
			// The same extraction, differing only in the tag, is used for PORT, SERVICE_NAME and
			// PROTOCOL below.
			if (line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				iStartIndex = line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase);
				iStartIndex = iStartIndex + stringToCheck.Length;
				string subStr = line.Substring(iStartIndex);
				for (int i = 0; i < subStr.Length; i++)
				{
					char symbol = subStr[i];
					if (symbol == ')')
						break;

					sbHost.Append(symbol);
				}
			}
			return sbHost.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Parses TNS Names Port</summary>
		/// <returns>Port</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string ParseTNSNamesPort(string line)
		{
			if (line == "" && line == null)
			{
				return line;
			}
			// From "(PORT=1521)" this returns "1521". A missing tag gives "".
			string stringToCheck = "(PORT=";
			int iStartIndex = -1;
			StringBuilder strPort = new StringBuilder();
			if (line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				iStartIndex = line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase);
				iStartIndex = iStartIndex + stringToCheck.Length;
				string subStr = line.Substring(iStartIndex);
				for (int i = 0; i < subStr.Length; i++)
				{
					char symbol = subStr[i];
					if (symbol == ')')
						break;

					strPort.Append(symbol);
				}
			}
			return strPort.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Parses TNS Names for Service Name</summary>
		/// <returns>Service Name</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string ParseTNSNamesServiceName(string line)
		{
			if (line == "" && line == null)
			{
				return line;
			}
			// An entry described by SID has no SERVICE_NAME, so this returns "" and the descriptor
			// is not built.
			string stringToCheck = "(SERVICE_NAME=";
			int iStartIndex = -1;
			StringBuilder sbServiceName = new StringBuilder();
			if (line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				iStartIndex = line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase);
				iStartIndex = iStartIndex + stringToCheck.Length;
				string subStr = line.Substring(iStartIndex);
				for (int i = 0; i < subStr.Length; i++)
				{
					char symbol = subStr[i];
					if (symbol == ')')
						break;

					sbServiceName.Append(symbol);
				}
			}
			return sbServiceName.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Parses TNS Names Protocol</summary>
		/// <returns>Protocol</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string ParseTNSNamesProtocol(string line)
		{
			if (line == "" && line == null)
			{
				return line;
			}
			// From "(PROTOCOL=TCP)" this returns "TCP".
			string stringToCheck = "(PROTOCOL=";
			int iStartIndex = -1;
			StringBuilder sbProtocol = new StringBuilder();
			if (line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase) >= 0)
			{
				iStartIndex = line.IndexOf(stringToCheck, StringComparison.OrdinalIgnoreCase);
				iStartIndex = iStartIndex + stringToCheck.Length;
				string subStr = line.Substring(iStartIndex);
				for (int i = 0; i < subStr.Length; i++)
				{
					char symbol = subStr[i];
					if (symbol == ')')
						break;

					sbProtocol.Append(symbol);
				}
			}
			return sbProtocol.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Updates the number of open parentheses based upon the input string</summary>
		///////////////////////////////////////////////////////////////////////////////
		private void UpdateParenthesesCount(string line, ref int numberOfOpenParentheses)
		{
			// Lines without parentheses leave the count alone, so a header line like "ORCL ="
			// keeps it at -1.
			if (line.Contains("(") || line.Contains(")"))
			{
				string tempLine = line;
				for (int i = 0; i < tempLine.Length; i++)
				{
					char symbol = tempLine[i];
					if (symbol == '(')
					{
						// The first '(' changes -1 to 1. After that, '(' increments only while the
						// count is positive.
						if (numberOfOpenParentheses == -1)
						{
							numberOfOpenParentheses = 1;
						}
						else
						{
							if (numberOfOpenParentheses > 0)
							{
								numberOfOpenParentheses++;
							}
						}
					}
					else if (symbol == ')')
					{
						// The count never goes below 0. Reaching 0 stops the scan of this line, so
						// text after the closing parenthesis is ignored. "(DESCRIPTION =" gives 1,
						// an address line ends back at 1, and the final ")" gives 0.
						numberOfOpenParentheses--;
						if (numberOfOpenParentheses <= 0)
						{
							numberOfOpenParentheses = 0;
							break;
						}
					}
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Gets the Tns Names ORA File Path</summary>
		/// <returns>returns path of TNSNAMES.ORA</returns>
		///////////////////////////////////////////////////////////////////////////////
		private string GetTNSPath()
		{
			string filePath = "";
			// TNS_ADMIN, if set and holding TNSNAMES.ORA, takes precedence over every Oracle home.
			string environmentVariable = Environment.GetEnvironmentVariable("TNS_ADMIN");
			if (environmentVariable != "" && environmentVariable != null)
			{
				// TNS_ADMIN might be the network home path
				filePath = environmentVariable + "\\TNSNAMES.ORA";
				if (File.Exists(filePath))
				{
					return filePath;
				}
			}

			// Next comes the ORACLE_HOME environment variable, and when that is empty
			// GetTNSNamesORAFilePath falls back to the registry.
			string oracleHome = Environment.GetEnvironmentVariable("ORACLE_HOME");
			filePath = GetTNSNamesORAFilePath(oracleHome);

			return filePath;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary> Cleans up input lines removing tabs, spaces, page, linefeeds, etc. </summary>
		///////////////////////////////////////////////////////////////////////////////
		private void BuildCleanConnectionString(StringBuilder connectionString, string inputLine)
		{
			// Drops spaces, tabs and the other listed control characters and appends everything
			// else, so "(HOST = db1)" is added as "(HOST=db1)".
			string tempLine = inputLine;
			for (int i = 0; i < tempLine.Length; i++)
			{
				char symbol = tempLine[i];

				switch (symbol)
				{
					case '\b':
					case '\f':
					case '\n':
					case '\r':
					case '\t':
					case '\v':
					case ' ':
						continue;
					default:
						connectionString.Append(symbol);
						break;
				}
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public static bool IsContextPresent
		{
			get
			{
				// The COM+ probe runs once per process, and the result is shared through statics
				// without locking.
				if (!comPlusContextKnown)
				{
					try
					{
						// Outside a COM+ context this call throws, which turns the flag false. If
						// it returns, the initial true is kept.
						System.EnterpriseServices.ContextUtil.IsCallerInRole("FAKEROLE");
					}
					catch
					{
						comPlusContextPresent = false;
					}
					comPlusContextKnown = true;
				}
				return comPlusContextPresent;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public static string StartupDirectory
		{
			get
			{
				return startupDirectory;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary>Returns the part of instanceName that comes after the instance
		/// group part.  If there is no instance group part, just return instanceName.</summary>
		///////////////////////////////////////////////////////////////////////////////
		private static string GetBaseInstanceName(string instanceName)
		{
			// "PLANT:SALES;opt" gives "SALES", and "SALES" gives "SALES". Unlike GetDatabaseInfo,
			// text after '|' is kept.
			string[] parts = instanceName.Split(';')[0].Split(':');
			return parts[parts.Length - 1];
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		internal static string GetSingleSignOnUserPassword(Instance instance, string userName, string userSID, string domainName, string domainSID)
		{
			string userPassword = string.Empty;

			// The user ID may match as given or upper-cased, and so may the domain name. The
			// Windows SID and domain SID must match exactly.
			string sql = "select USER_PASSWORD from BRIDEVEL_USER where SINGLE_SIGN_ON_ENABLED = 1 and USER_ID in ( ? , ? ) and WINDOWS_USER_SID = ? and WINDOWS_DOMAIN_NAME in ( ?, ? ) and WINDOWS_DOMAIN_SID = ?";
			// Six values for the six placeholders, in order. The result is the stored encrypted
			// password, or "" when no enabled user matches.
			IDbCommand command = instance.GetNewParameterizedCommand(sql
                      ,userName, userName.ToUpper(), userSID, domainName, domainName.ToUpper(), domainSID);
			IDataReader dataReader = command.ExecuteReader();
			if (dataReader.Read())
			{
				userPassword = (string)dataReader["USER_PASSWORD"];
			}
			dataReader.Close();
			instance.CloseCommand(command);
			return userPassword;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		internal static string ValidateVESSO(Instance instance, string userName, string userSID, string domainName, string domainSID)
		{
			string singleSignOnEnabled = string.Empty;
			string vqUserGroup = string.Empty;
			string winDomain = string.Empty;
			string winDomainSid = string.Empty;
			string winUserSid = string.Empty;
			string vqUserGroupSid = string.Empty;
			string userPascode = string.Empty;

			// The SSO switch is application-wide and must be exactly "Y". NULL or any other value
			// throws SSODisabled.
			string commandText = "select VISUAL_USER_GROUP, SSO_ENABLED from APPLICATION_GLOBAL";
			IDbCommand command = instance.GetNewCommand(commandText);
			IDataReader dataReader = command.ExecuteReader();
			if (dataReader.Read())
			{
				if (!dataReader.IsDBNull(1))
				{
					singleSignOnEnabled = (string)dataReader["SSO_ENABLED"];
				}
				if (!dataReader.IsDBNull(0))
				{
					vqUserGroup = (string)dataReader["VISUAL_USER_GROUP"];
				}
			}
			dataReader.Close();
			instance.CloseCommand(command);
			// Checked before any user lookup.
			if (singleSignOnEnabled != "Y")
			{
				throw new DataManagerException("SSODisabled");
			}
			// IsDBNull is tested by position, so the select list order must stay in step with the
			// ordinals 0 to 4 used below.
			commandText = "select WINDOWS_SID, WINDOWS_DOMAIN_NAME, WINDOWS_DOMAIN_SID, VISUAL_USER_GROUP_SID, USER_PWD from APPLICATION_USER where NAME = ?";
			command = instance.GetNewParameterizedCommand(commandText, userName);
			dataReader = command.ExecuteReader();
			if (dataReader.Read())
			{
				if (!dataReader.IsDBNull(0))
				{
					winUserSid = (string)dataReader["WINDOWS_SID"];
				}
				if (!dataReader.IsDBNull(4))
				{
					userPascode = (string)dataReader["USER_PWD"];
				}
				if (!dataReader.IsDBNull(3))
				{
					vqUserGroupSid = (string)dataReader["VISUAL_USER_GROUP_SID"];
				}
				if (!dataReader.IsDBNull(1))
				{
					winDomain = (string)dataReader["WINDOWS_DOMAIN_NAME"];
				}
				if (!dataReader.IsDBNull(2))
				{
					winDomainSid = (string)dataReader["WINDOWS_DOMAIN_SID"];
				}
			}
			dataReader.Close();
			instance.CloseCommand(command);
			// All three Windows identity values must match exactly, case included. A user with no
			// row leaves them empty and fails unless the arguments are empty too. On success the
			// instance switches to integrated-security legacy logins.
			if (winUserSid == userSID && winDomain == domainName && winDomainSid == domainSID)
			{
				instance.veSingleSignOnEnabled = true;
			}
			else
			{
				throw new DataManagerException("SSOUserNotAuthorized");
			}
			return userPascode;
		}

		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		internal static string Encrypt(string inputString)
		{
			// A null or empty input gives "". Output is 4*(length+1) uppercase hex characters.
			if (inputString == null || inputString.Length == 0)
			{
				return string.Empty;
			}

			int outIndex = 0;
			int i ;
			int len = inputString.Length; // number of characters (no terminator)
			int[] outbuf = new int[len + 1];
			ushort prevSeed;

			StringBuilder inputStringBuilder = new StringBuilder();

			byte byteNumber;

			// The seed is the sum of all character codes, wrapping at 65536 because prevSeed is a
			// ushort.
			for (i = 0, prevSeed = 0; i < len; i++)
			{
				prevSeed += inputString[i];
			}
			// The first output word is the seed, which Decrypt drops.
			outbuf[outIndex++] = prevSeed;
			for (i = 0; i < len; i++)
			{
				// Each character is XORed with the previous output word, so each word depends on
				// the one before. "AB" has seed 0x0083, 0x41^0x83=0x00C2 and 0x42^0xC2=0x0080,
				// giving "008300C20080".
				int xortemp = (int)(inputString[i] ^ prevSeed);
				outbuf[outIndex++] = xortemp;
				prevSeed = (ushort)xortemp;
			}
			// Each word is written as four hex digits, most significant first.
			for (i = 0; i < len + 1; i++)
			{
				byteNumber = (byte)((outbuf[i] & 0xF000) >> 12);
				inputStringBuilder.Append(ToHexDigit(byteNumber));
				byteNumber = (byte)((outbuf[i] & 0x0F00) >> 8);
				inputStringBuilder.Append(ToHexDigit(byteNumber));
				byteNumber = (byte)((outbuf[i] & 0x00F0) >> 4);
				inputStringBuilder.Append(ToHexDigit(byteNumber));
				byteNumber = (byte)((outbuf[i] & 0x000F));
				inputStringBuilder.Append(ToHexDigit(byteNumber));
			}

			return inputStringBuilder.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		internal static string Decrypt(string inputString)
		{
			// Reverses Encrypt. "008300C20080" gives the words 0x83, 0xC2 and 0x80, and XOR with
			// each previous word gives "AB".
			if (inputString == null || inputString.Length == 0)
			{
				return string.Empty;
			}

			int i, j, xortemp;
			// Characters beyond the last full group of four are ignored. Digits must be uppercase,
			// as ToHexDigit produces them.
			int len = inputString.Length / 4;
			int[] inbuf = new int[len];

			StringBuilder outputbuf = new StringBuilder();

			for (i = 0; i < len; i++)
			{
				string str = inputString.Substring(i * 4, 4);
				xortemp = 0;
				for (j = 0; j < 4; j++)
				{
					byte number = FromHexDigit(str[j]);
					xortemp = xortemp * 16 + number;
				}
				inbuf[i] = xortemp;
			}
			// The first word is only the starting XOR key and adds no character to the output.
			ushort prevSeed = (ushort)inbuf[0];
			for (i = 1; i < len; i++)
			{
				xortemp = inbuf[i] ^ prevSeed;
				outputbuf.Append((char)xortemp);
				prevSeed = (ushort)inbuf[i];
			}
			return outputbuf.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private static byte FromHexDigit(char input)
		{
			// '0'-'9' map to 0-9 and 'A'-'F' map to 10-15.
			return (byte)((input <= '9') ? (input - '0') : (input - 'A' + 10));
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private static char ToHexDigit(byte input)
		{
			// Expects a value from 0 to 15.
			return (char)((input <= 9) ? (input + '0') : (input - 10 + 'A'));
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private string VEDecrypt(string inputString)
		{
			if (inputString == null || inputString.Length == 0)
			{
				return string.Empty;
			}
			string temp = "";
			int i;
			int xortemp = 0, j = 0;
			int num_bytes = 0;
			int convertedstrignHex = 0, convertedStringASCII = 0;
			int[] inbuf = new int[inputString.Length];

			StringBuilder outputbuf = new StringBuilder();

			while (inputString.Length > 2)
			{
				convertedstrignHex = 0;
				convertedStringASCII = 0;

				temp = inputString.Substring(0, 1);
				inputString = inputString.Substring(1);
				convertedstrignHex = FromHexDigit(temp[0]) * 16; //convert to higher order Hex digit val

				temp = inputString.Substring(0, 1);
				inputString = inputString.Substring(1);
				convertedStringASCII = VEFromHexDigit(temp[0]);

				inbuf[j] = convertedstrignHex + convertedStringASCII;
				inputString = inputString.Substring(2); // assume 1100 is the delimeter
				j++;
			}
			num_bytes = inbuf.Length;
			int seed = inbuf[0] / 2;
			for (i = 1; i < num_bytes; i++)
			{   //XOR the bytes

				xortemp = VBitwiseXOR(seed, inbuf[i]);

				outputbuf.Append((char)xortemp);
				seed = inbuf[i];
			}
			return outputbuf.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private static byte VEFromHexDigit(char input)
		{
			return (byte)((input < 'A') ? (input - '0') : (input - 'A' + 10));
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private int VBitwiseXOR(int a, int b)
		{
			return ((((a & (~b))) | ((~a) & b)));
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="programName"></param>
		/// <param name="licenseNumber"></param>
		///////////////////////////////////////////////////////////////////////////////
		public void License(string programName, string licenseNumber)
		{
			try
			{
				// Rejects any number whose length or checksum digits fail ValidateLicenseStructure
				// before the database is touched.
				if (!ValidateLicenseStructure(licenseNumber))
				{
					throw new DataManagerException("LicenseNumberInvalid", new object[] { licenseNumber });
				}
				string commandText;
				IDataReader dataReader;
				IDbCommand command;

				// Identifies this client as the encrypted "ClientName.UserName" string, cached per
				// process.
				string machineID = MachineIdentity;
				int loginRowCount = 0;
				// Looks for an existing login row for this machine, program and license.
				commandText = "select COUNT(*) from BRIDEVEL_LOGINS where MACHINE_ID = ? and PROGRAM_ID = ? and LICENSE_NUMBER = ?";
				command = GetNewParameterizedCommand(commandText, machineID, programName, licenseNumber);
				dataReader = command.ExecuteReader();
				if (dataReader.Read())
				{
					loginRowCount = Convert.ToInt32(dataReader[0]);
				}
				dataReader.Close();
				CloseCommand(command);
				// Exactly one existing row means already licensed, so nothing is written. Zero or
				// duplicate rows go on to the checks and the re-insert.
				if (loginRowCount == 1)
				{
					return;
				}
				// The date code is non-zero only for 34-character numbers. 0 means no expiry.
				int dateCode = ExtractDateCode(licenseNumber);
				if (dateCode != 0)
				{
					// The code holds the years since 2000 in thousands and the day of the year in
					// the rest. 12100 gives year 2012 and day 100, so the expiry is January 1 plus
					// 99 days.
					int year = (dateCode / 1000) + 2000;    //- get the year 2000,2001,2002 etc. from dateCode1000,1001,1002 etc
					int days = dateCode % 1000;             //- get the days
					DateTime explorationEndDateCode = new DateTime(year, 1, 1).AddDays(days - 1);
					// The license still works on the expiry day itself and fails from the
					// following day.
					if (DateTime.Today > explorationEndDateCode)
					{
						throw new DataManagerException("LicenseNumberExpired", new object[] { licenseNumber });
					}
				}
				// Two hex digits give up to 255 users. A 39-character number allows up to 4095.
				int maxUsers = ExtractMaxUsers(licenseNumber);
				int countUsers = 0;
				// Everything after this point runs in one transaction. Any exception, including
				// MaxUsersExceeded, rolls it back in the catch.
				BeginTransaction();

				// This machine's own rows are removed first, so it is not counted against the
				// limit.
				commandText = "delete from BRIDEVEL_LOGINS where MACHINE_ID = ? and PROGRAM_ID = ? and LICENSE_NUMBER = ?";
				command = GetNewParameterizedCommand(commandText, machineID, programName, licenseNumber);
				command.ExecuteNonQuery();
				CloseCommand(command);

				// Counts distinct machines across every program using this license. With a limit
				// of 5 and 5 other machines, MaxUsersExceeded is thrown.
				commandText = "select COUNT(DISTINCT machine_id) from BRIDEVEL_LOGINS where LICENSE_NUMBER = ?";
				command = GetNewParameterizedCommand(commandText, licenseNumber);
				dataReader = command.ExecuteReader();
				if (dataReader.Read())
				{
					countUsers = Convert.ToInt32(dataReader[0]);
				}
				dataReader.Close();
				CloseCommand(command);
				if (countUsers >= maxUsers)
				{
					throw new DataManagerException("MaxUsersExceeded", new object[] { maxUsers });
				}

				// The login time comes from the database server's clock.
				commandText = "insert into BRIDEVEL_LOGINS (MACHINE_ID, PROGRAM_ID, LICENSE_NUMBER, LOGIN_TIME) values (?, ?, ?, " + TranslateSysDateTime() + ")";
				command = GetNewParameterizedCommand(commandText, machineID, programName, licenseNumber);
				command.ExecuteNonQuery();
				CloseCommand(command);
				CommitTransaction();
			}
			catch (Exception)
			{
				// RollbackTransaction also resets the nesting level to 0, ending any transaction
				// the caller had open on this instance.
				RollbackTransaction();
				throw;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="programName"></param>
		/// <param name="licenseNumber"></param>
		///////////////////////////////////////////////////////////////////////////////
		public void UnLicense(string programName, string licenseNumber)
		{
			try
			{
				// Deletes this machine's login row for the program and license, freeing its seat.
				BeginTransaction();
				string machineID = MachineIdentity;
				string commandText = "delete from BRIDEVEL_LOGINS where MACHINE_ID = ? and PROGRAM_ID = ? and LICENSE_NUMBER = ?";
				IDbCommand command = GetNewParameterizedCommand(commandText, machineID, programName, licenseNumber);
				command.ExecuteNonQuery();
				CloseCommand(command);
				CommitTransaction();
			}
			catch (Exception)
			{
				RollbackTransaction();
				throw;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="machineID"></param>
		/// <param name="programName"></param>
		/// <param name="licenseNumber"></param>
		///////////////////////////////////////////////////////////////////////////////
		public void UnLicense(string machineID, string programName, string licenseNumber)
		{
			// Lets an administrator free a seat for another machine, using a MACHINE_ID such as
			// one read through LoadLogins.
			try
			{
				BeginTransaction();
				string commandText = "delete from BRIDEVEL_LOGINS where MACHINE_ID = ? and PROGRAM_ID = ? and LICENSE_NUMBER = ?";
				IDbCommand command = GetNewParameterizedCommand(commandText, machineID, programName, licenseNumber);
				command.ExecuteNonQuery();
				CloseCommand(command);
				CommitTransaction();
			}
			catch (Exception)
			{
				RollbackTransaction();
				throw;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="instanceName"></param>
		/// <param name="licenseTemplate"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		public static string GenerateLicense(string instanceName, string licenseTemplate)
		{
			// A template is accepted only with 29, 34 or 39 characters, the same three layouts the
			// Extract methods and the checksum accept.
			if (licenseTemplate.Length != 29 && licenseTemplate.Length != 34 && licenseTemplate.Length != 39)
			{
				throw new DataManagerException("LicenseTemplateInvalid");
			}
			// Reads the fields from the template. The checksum digits in the template are ignored
			// and recomputed below.
			int appID = ExtractApplicationID(licenseTemplate);
			int userNo = ExtractMaxUsers(licenseTemplate);
			uint flags = ExtractFlags(licenseTemplate);
			uint serialNo = ExtractSerialNumber(licenseTemplate);
			int dateCode = ExtractDateCode(licenseTemplate);
			// A 34-character template with a zero date code takes its expiry from a value stored
			// in the database. Repeated generation therefore reuses one expiry instead of
			// restarting the 30 days.
			if (licenseTemplate.Length == 34 && dateCode == 0)
			{
				// The stored value is read through the instance that Dbms.GetInstanceInfo returns
				// for this name. A null result throws AdminConnectionRequired.
				Instance adminInstance = Dbms.GetInstanceInfo(instanceName);
				if (adminInstance == null)
				{
					throw new DataManagerException("AdminConnectionRequired");
				}
				// The stored code is kept as the DEFAULT_VALUE of a SYSTEM.CONTROL.NUMBER row in
				// BRIDEVEL_COLUMN.
				string commandText = "select DEFAULT_VALUE from BRIDEVEL_COLUMN where DATASPACE_NAME = 'SYSTEM' and TABLE_NAME = 'CONTROL' and COLUMN_NAME = 'NUMBER'";
				IDbCommand command = adminInstance.GetNewCommand(commandText);
				IDataReader dataReader = command.ExecuteReader();
				if (dataReader.Read())
				{
					dateCode = DataRow.ConvertToInt32(dataReader[0]);
				}
				dataReader.Close();
				adminInstance.CloseCommand(command);
				if (dateCode == 0)
				{
					// With no stored code, the expiry is set 30 days from today and saved, so
					// later calls find it.
					DateTime expiration = DateTime.Today.AddDays(30);
					// An expiry on day 45 of year 2000+k gives the code k*1000+45, which License
					// decodes the same way.
					dateCode = (expiration.Year - 2000) * 1000 + expiration.DayOfYear;
					string dateCodeText = dateCode.ToString();
					commandText = "insert into BRIDEVEL_COLUMN (DATASPACE_NAME, TABLE_NAME, COLUMN_NAME, COLUMN_NO, PRIMARY_KEY, DATA_TYPE, MAX_LENGTH, NUMERIC_PREC, NUMERIC_SCALE, DEFAULT_VALUE, NOT_NULL) values ('SYSTEM', 'CONTROL', 'NUMBER', 1, 0, 'INTEGER', 64, 0, 0, " + dateCodeText + ", 0)";
					adminInstance.BeginTransaction();
					IDbCommand insertCommand = adminInstance.GetNewCommand(commandText);
					insertCommand.ExecuteNonQuery();
					adminInstance.CloseCommand(insertCommand);
					adminInstance.CommitTransaction();
				}
			}
			StringBuilder inputString = new StringBuilder();
			// Positions 0-1 hold the application ID as two hex digits, so only its low 8 bits are
			// kept.
			inputString.Append(ToHexDigit((byte)((appID >> 4) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((appID & 0x0F))));
			// The 39-character form puts "00" here and stores the user count in three digits at
			// the end.
			if (licenseTemplate.Length == 39)
			{
				inputString.Append("00");
			}
			else
			{
				inputString.Append(ToHexDigit((byte)((userNo >> 4) & 0x0F)));
				inputString.Append(ToHexDigit((byte)((userNo & 0x0F))));
			}
			// Positions 5-8 and 10-13 hold the high and low 16 bits of the flags, and 15-18 hold
			// the low 16 bits of the serial number.
			inputString.Append('-');
			uint digit = flags >> 16;
			inputString.Append(ToHexDigit((byte)((digit >> 12) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((digit >> 8) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((digit >> 4) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((digit) & 0x0F)));
			inputString.Append('-');
			digit = flags & 0xFFFF;
			inputString.Append(ToHexDigit((byte)((digit >> 12) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((digit >> 8) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((digit >> 4) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((digit) & 0x0F)));
			inputString.Append('-');
			inputString.Append(ToHexDigit((byte)((serialNo >> 12) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((serialNo >> 8) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((serialNo >> 4) & 0x0F)));
			inputString.Append(ToHexDigit((byte)((serialNo) & 0x0F)));
			inputString.Append('-');
			// Only the 34-character form carries the date code, at positions 20-23, which shifts
			// the checksum right by five.
			if (licenseTemplate.Length == 34)
			{
				inputString.Append(ToHexDigit((byte)((dateCode >> 12) & 0x0F)));
				inputString.Append(ToHexDigit((byte)((dateCode >> 8) & 0x0F)));
				inputString.Append(ToHexDigit((byte)((dateCode >> 4) & 0x0F)));
				inputString.Append(ToHexDigit((byte)((dateCode) & 0x0F)));
				inputString.Append('-');
			}
			// Placeholder zeros for the checksum, overwritten after it is computed.
			inputString.Append("0000-0000");
			// Positions 36-38 hold the user count as three hex digits, matching ExtractMaxUsers.
			if (licenseTemplate.Length == 39)
			{
				inputString.Append("-0000-0");
				inputString.Append(ToHexDigit((byte)((userNo >> 8) & 0x0F)));
				inputString.Append(ToHexDigit((byte)((userNo >> 4) & 0x0F)));
				inputString.Append(ToHexDigit((byte)((userNo) & 0x0F)));
			}
			// ChecksumLicense skips the checksum positions, so computing it over the zero
			// placeholders gives the same value ValidateLicenseStructure later recomputes.
			int checksum = ChecksumLicense(inputString.ToString());
			// The 29- and 39-character forms keep the checksum at 20-23 and 25-28. The
			// 34-character form keeps it at 25-28 and 30-33.
			if (licenseTemplate.Length == 29 || licenseTemplate.Length == 39)
			{
				digit = (uint)(checksum >> 16);
				inputString[20] = ToHexDigit((byte)((digit >> 12) & 0x0F));
				inputString[21] = ToHexDigit((byte)((digit >> 8) & 0x0F));
				inputString[22] = ToHexDigit((byte)((digit >> 4) & 0x0F));
				inputString[23] = ToHexDigit((byte)((digit) & 0x0F));
				digit = (uint)(checksum & 0xFFFF);
				inputString[25] = ToHexDigit((byte)((digit >> 12) & 0x0F));
				inputString[26] = ToHexDigit((byte)((digit >> 8) & 0x0F));
				inputString[27] = ToHexDigit((byte)((digit >> 4) & 0x0F));
				inputString[28] = ToHexDigit((byte)((digit) & 0x0F));
			}
			else
			{
				digit = (uint)(checksum >> 16);
				inputString[25] = ToHexDigit((byte)((digit >> 12) & 0x0F));
				inputString[26] = ToHexDigit((byte)((digit >> 8) & 0x0F));
				inputString[27] = ToHexDigit((byte)((digit >> 4) & 0x0F));
				inputString[28] = ToHexDigit((byte)((digit) & 0x0F));
				digit = (uint)(checksum & 0xFFFF);
				inputString[30] = ToHexDigit((byte)((digit >> 12) & 0x0F));
				inputString[31] = ToHexDigit((byte)((digit >> 8) & 0x0F));
				inputString[32] = ToHexDigit((byte)((digit >> 4) & 0x0F));
				inputString[33] = ToHexDigit((byte)((digit) & 0x0F));
			}
			return inputString.ToString();
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		public IDataReader LoadLogins()
		{
			// Returns an open reader on a connection made for this command. The caller owns the
			// reader and must close it, and the command itself is not returned.
			try
			{
				string commandText = " select MACHINE_ID, PROGRAM_ID, LICENSE_NUMBER, LOGIN_TIME from BRIDEVEL_LOGINS ";
				// Runs outside any transaction unless one is open, so it normally uses a fresh
				// connection.
				IDataReader dataReader = GetNewCommand(commandText).ExecuteReader();
				return dataReader;
			}
			catch (Exception)
			{
				throw;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///////////////////////////////////////////////////////////////////////////////
		private static string MachineIdentity
		{
			get
			{
				// Computed on first use and kept for the life of the process. The encrypted form
				// is what BRIDEVEL_LOGINS stores as MACHINE_ID.
				if (cachedMachineIdentity.Length == 0)
				{
					// The same text is produced by Encrypt each time, so lookups and deletes match
					// the stored rows.
					cachedMachineIdentity = Encrypt(SessionInfo.ClientName + "." + SessionInfo.UserName);
				}
				return cachedMachineIdentity;
			}
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		private static int ChecksumLicense(string licenseNumber)
		{
			int i = 0;

			// Lengths 29, 34 and 39 give 20, 25 and 30 here, which are the only values handled.
			// Any other length gives 0.
			int c = licenseNumber.Length - 9;
			switch (c)
			{
				case 20:
				case 25:
				case 30:
					{
						// The 39-character form is scanned to its full length with positions 20-28
						// skipped. The shorter forms stop before their checksum.
						if (licenseNumber.Length > 34)
							c = licenseNumber.Length;

						int accumulator = 0;
						// The starting weight is a fixed constant. Integer overflow wraps in the
						// default unchecked context.
						int iWeight = 19633;
						for (i = 0; i < c; i++)
						{
							// First pass: each included character's code and its position are
							// added to the weight.
							if (c <= 34 || i <= 19 || i >= 29)
							{
								iWeight = iWeight + licenseNumber[i] + i;
							}
						}
						// Second pass: for each included character the accumulator becomes
						// (accumulator + weight) * 10, and then the character's code is added to
						// the weight.
						for (i = 0; i < c; i++)
						{
							if (c <= 34 || i <= 19 || i >= 29)
							{
								accumulator = accumulator + iWeight;
								accumulator = accumulator * 10;
								iWeight = iWeight + licenseNumber[i];
							}
						}
						// The full 32-bit result is stored as two groups of four hex digits.
						return accumulator;
					}
			}
			return 0;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		internal static bool ValidateLicenseStructure(string licenseNumber)
		{
			// Recomputes the checksum from the non-checksum positions and compares it with the
			// eight hex digits stored in the checksum positions.
			int checksum = ChecksumLicense(licenseNumber);
			int digit = 0;
			byte o;
			int i;

			// The eight digits are combined high group first, forming the whole 32-bit value.
			if (licenseNumber.Length == 29 || licenseNumber.Length == 39)
			{
				for (i = 20; i < 24; i++)
				{
					o = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
					digit = digit * 16 + o;
				}
				for (i = 25; i < 29; i++)
				{
					o = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
					digit = digit * 16 + o;
				}
			}
			else if (licenseNumber.Length == 34)
			{
				for (i = 25; i < 29; i++)
				{
					o = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
					digit = digit * 16 + o;
				}
				for (i = 30; i < 34; i++)
				{
					o = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
					digit = digit * 16 + o;
				}
			}
			else
				return false;

			// Any other length returns false before this comparison.
			return checksum == digit;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		internal static int ExtractApplicationID(string licenseNumber)
		{
			int returned = 0;
			if (licenseNumber.Length != 29 && licenseNumber.Length != 34 && licenseNumber.Length != 39)
			{
				return 0;
			}
			// Two hex digits, so the application ID is 0 to 255. A wrong length gives 0.
			for (int i = 0; i < 2; i++)
			{
				byte digit = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
				returned *= 16;
				returned += digit;
			}
			return returned;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		internal static int ExtractMaxUsers(string licenseNumber)
		{
			int returned = 0;
			if (licenseNumber.Length != 29 && licenseNumber.Length != 34 && licenseNumber.Length != 39)
			{
				return 0;
			}
			// Positions 2-3 for the 29- and 34-character forms. The 39-character form reads three
			// digits at 36-38.
			int i, start = 2, end = 4;
			if (licenseNumber.Length == 39)
			{
				start = 36;
				end = 39;
			}
			for (i = start; i < end; i++)
			{
				byte digit = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
				returned *= 16;
				returned += digit;
			}
			return returned;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		internal static uint ExtractFlags(string licenseNumber)
		{
			uint returned = 0;
			if (licenseNumber.Length != 29 && licenseNumber.Length != 34 && licenseNumber.Length != 39)
			{
				return 0;
			}
			// Reads 5-8, skips the '-' at 9, then reads 10-13, giving a 32-bit value with the
			// first group as the high half.
			int start = 5, end = 9;
			for (int i = start; i < end; i++)
			{
				byte digit = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
				returned *= 16;
				returned += digit;
			}
			// Both bounds move by five to skip the separator.
			start += 5;
			end += 5;
			for (int i = start; i < end; i++)
			{
				byte digit = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
				returned *= 16;
				returned += digit;
			}
			return returned;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		internal static uint ExtractSerialNumber(string licenseNumber)
		{
			uint returned = 0;
			if (licenseNumber.Length != 29 && licenseNumber.Length != 34 && licenseNumber.Length != 39)
			{
				return 0;
			}
			// Four hex digits at 15-18, so serial numbers range from 0 to 65535.
			int start = 15, end = 19;
			for (int i = start; i < end; i++)
			{
				byte digit = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
				returned *= 16;
				returned += digit;
			}
			return returned;
		}
		///////////////////////////////////////////////////////////////////////////////
		/// <summary></summary>
		///
		/// <param name="licenseNumber"></param>
		/// <returns></returns>
		///////////////////////////////////////////////////////////////////////////////
		internal static int ExtractDateCode(string licenseNumber)
		{
			int returned = 0;
			// Only the 34-character form has a date code. Every other length gives 0, which
			// License treats as no expiry.
			if (licenseNumber.Length != 34)
			{
				return 0;
			}
			int start = 20, end = 24;
			for (int i = start; i < end; i++)
			{
				byte digit = (byte)((licenseNumber[i] <= '9') ? (licenseNumber[i] - '0') : (licenseNumber[i] - 'A' + 10));
				returned *= 16;
				returned += digit;
			}
			return returned;
		}
    }
}
