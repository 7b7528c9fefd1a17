/*
 * Keeps a shared table of open database connections, each an Instance keyed by a group-qualified
 * name, and exposes static operations on them. Callers first open a name with OpenAdmin,
 * OpenLocal, OpenLocalSSO, OpenDirect or OpenVtaInstanceFromVmfg. Every other call then resolves
 * that name through GetInstanceInfo and QualifiedInstanceName and works on the matching Instance:
 * settings, number sequences, sync and outbox/inbox rows, workflows, users and roles, schema
 * generation and licensing. Opening, closing and lookup take a lock on typeof(Dbms). The group
 * must be set before any instance opens, because changing it while instances are open throws. The
 * data writers begin and end their own transaction only when Instance.IsContextPresent is false.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Data;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using IronPython.Compiler;
using IronPython.Hosting;
using System.Collections;
using Bridevel.BusinessLogic;
using System.Collections.Generic;

namespace Bridevel.Data
{
    /// <summary>
    /// Used only through static members. Its state is three static fields: the instances table, the
    /// current group name and the lazily loaded class redirection table.
    /// </summary>
    public sealed class Dbms
	{
		#region Internal

        /// <summary>
        /// Finds an open instance by name. An empty name returns whichever instance was opened
        /// first, as long as any are open. If the name is not open and an ambient context is
        /// present, a remote instance is added and opened on demand. Otherwise it throws
        /// InstanceNotOpen. It never returns null.
        /// </summary>
        public static Instance GetInstanceInfo(string instanceName)
        {
            // Lookup and the lazy remote add both run under the class-wide lock. An Open or Close
            // on another thread therefore cannot add or remove the same entry halfway through.
            lock (typeof(Bridevel.Data.Dbms))
            {
                // With no instances open, an empty name falls through and is qualified to "ADMIN".
                // It then resolves like any other name.
                if (instanceName == "" && instances.Count > 0)
                {
                    // The empty name is not qualified here. It skips QualifiedInstanceName
                    // entirely and takes position 0 of the table, whatever group that entry
                    // belongs to.
                    return instances[0];
                }
                else
                {
                    // Qualifying first makes the key match what the Open methods stored. With
                    // group "G1", a call with "SALES" looks up "G1:SALES", and a call with
                    // "G1:SALES" looks up the same key unchanged.
                    string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
                    // The indexer gives null for a key that is not in the table, and the branch
                    // below relies on that.
                    Instance instance = instances[qualifiedName];

                    if (instance == null)
                    {
                        // Only the remote path creates an instance lazily. Local and direct
                        // instances must already have been opened by one of the Open methods.
                        if (Instance.IsContextPresent)
                        {
                            // The new entry is stored under the qualified name before it is
                            // opened, so later lookups of the same name find this object instead
                            // of adding another.
                            instance = instances.Add(qualifiedName);
                            instance.OpenDbAsRemote();
                        }
                        else
                        {
                            // The exception carries the qualified name rather than the caller's
                            // text. With group "G1", a failed lookup of "SALES" reports
                            // "G1:SALES".
                            throw new DataManagerException("InstanceNotOpen", new object[] { qualifiedName });
                        }
                    }
                    return instance;
                }
            }
        }

		/// <summary>
		/// Hidden from editor completion. Unlike GetInstanceInfo, it does not qualify the name,
		/// never adds a remote instance and never throws for an unknown name. It only scans the
		/// instances already open.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string GetInstanceRoleName(string instanceName)
		{
			// The lock keeps the enumeration from running while an Open or Close changes the table
			// on another thread.
			lock (typeof(Bridevel.Data.Dbms))
			{
				foreach (Instance instance in instances)
				{
					// Prefix match: the first open instance whose name starts with the given text
					// wins. An empty string matches the first instance.
					if (instance.InstanceName.StartsWith(instanceName))
					{
						return instance.LocalUserRoleName;
					}
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Matches exactly on the instance segment of each open name, where the other overload
		/// matches on a prefix. An empty string here matches only a name whose instance segment is
		/// empty.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string GetInstanceRoleName(string instanceName, bool fullyQualified)
		{
			lock (typeof(Bridevel.Data.Dbms))
			{
				foreach (Instance instance in instances)
				{
					// Compares only the instance part of each open name. For "G1:SALES;EXCHANGE"
					// that part is "SALES", and for "SALES" it is the whole first segment.
					string[] fullyQualifiedParts = instance.InstanceName.Split(';');
					if (fullyQualifiedParts.Length > 0)
					{
						string[] groupParts = fullyQualifiedParts[0].Split(':');
						if (groupParts.Length > 0)
						{
							string instanceNamePart = "";
							if (groupParts.Length > 1)
							{
								instanceNamePart = groupParts[1];
							}
							else
							{
								instanceNamePart = fullyQualifiedParts[0];
							}
							// A case-sensitive ordinal comparison, so "sales" does not match an
							// open "SALES".
							if (instanceNamePart == instanceName)
							{
								return instance.LocalUserRoleName;
							}
						}
					}
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Returns null until SetInstanceGroupName first stores a value, because the field starts
		/// out null.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string GetInstanceGroupName()
		{
			return Dbms.instanceGroupName;
		}

		/// <summary>
		/// Passes straight through to Instance.GetGroupInfo. Nothing here filters the result or
		/// checks it against the current group.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string[] GetInstanceGroupNames()
		{
			return Bridevel.Data.Instance.GetGroupInfo();
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static bool IsDefaultGroupBridevelDefined()
		{
			return Bridevel.Data.Instance.IsDefaultBridevelDefined();
		}

		/// <summary>
		/// Always returns true. The two-argument overload either succeeds or throws, and it is
		/// given vtaService false, so the rule against changing the group while instances are open
		/// applies.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static bool SetInstanceGroupName( string instanceGroupName )
        {
            Dbms.SetInstanceGroupName(instanceGroupName, false);
            return true;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void SetInstanceGroupName(string instanceGroupName, bool vtaService)
        {
            // The equality check runs before the open-instance check, so re-setting the current
            // group is allowed even while instances are open.
            if (DataRow.Compare(instanceGroupName, Dbms.instanceGroupName) == 0)
            {
                return;    // group already set
            }

            // The group can change only while nothing is open, because open instances are keyed by
            // their qualified names. The vtaService path skips this rule.
            if (vtaService == false && instances.Count > 0)
            {
                // A caller that needs another group must Close or CloseAll its instances first.
                // Otherwise keys already stored with the old prefix would no longer match what
                // QualifiedInstanceName produces.
                throw new DataManagerException("InstanceGroupCannotChange");
            }

            // Written under the same lock that every lookup holds, so a lookup sees either the old
            // group or the new one and never a mix.
            lock (typeof(Bridevel.Data.Dbms))
            {
                // From here on, QualifiedInstanceName puts this value in front of every
                // unqualified name except "ADMIN" and the empty name.
                Dbms.instanceGroupName = instanceGroupName;
            }
        }

        /// <summary>
        /// ADMIN is keyed by the literal "ADMIN" with no group prefix. That matches what
        /// QualifiedInstanceName returns for both "ADMIN" and the empty name, so
        /// RegisterDefaultOwner and the other admin lookups find it whatever the current group is.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static bool OpenAdmin(string provider, string driver, string dataSource, string user, string password)
        {
			lock (typeof(Bridevel.Data.Dbms))
			{
				// Any previous ADMIN connection is closed first, so there is at most one at a
				// time.
				Dbms.Close("ADMIN");

				// The entry is added before the connection opens. A table entry for "ADMIN"
				// therefore exists from this point even if opening then throws.
				Instance instance = instances.Add("ADMIN");
				instance.OpenDbAsAdmin(provider, driver, dataSource, user, password);
			}
			// Returns true whenever control gets here. Any failure reaches the caller only as an
			// exception from the open call.
			return true;
        }

		/// <summary>
		/// Passes a null config path, which the four-argument overload treats like an empty one:
		/// DatabaseConfigPath is left at the new instance's own value.
		/// </summary>
		public static bool OpenLocal( string instanceName, string loginUser, string loginPassword )
		{
			return OpenLocal(instanceName, loginUser, loginPassword, null);
		}

		public static bool OpenLocal( string instanceName, string loginUser, string loginPassword, string databaseConfigPath )
        {
            // The whole sequence runs under one lock: check, possibly close and remove, add and
            // open. Two threads opening the same name cannot both find it missing and add two
            // entries.
            lock (typeof(Bridevel.Data.Dbms))
            {
				// "ADMIN" and "SCHEMA" are reserved names, and null or empty names are refused
				// here.
				if (instanceName == null || instanceName == "ADMIN" || instanceName == String.Empty || instanceName == "SCHEMA")
				{
					throw new DataManagerException("InstanceNameInvalid");
				}

                string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
                Instance instance = instances[qualifiedName];

				// Reopening with the same user reuses the open connection and does not check the
				// password. A different user closes the connection and reopens it under the new
				// login.
				if (instance != null)
				{
					// An ordinal, case-sensitive comparison. "sa" and "SA" count as different
					// users and force a close and reopen. When the user matches, the password
					// passed in is not checked again.
					if (loginUser == instance.LocalUserID)
					{
						return true;
					}
					
					// Passing the already-qualified name to Close is stable. A name with ':' after
					// its first character is returned unchanged, and with no group set an
					// unqualified name gets no prefix.
					Dbms.Close(qualifiedName);	// allows different user to connect
					instances.Remove(qualifiedName);
				}

				// A new Instance object is always created for the new login, so nothing from the
				// previous user's connection object is carried over.
				instance = instances.Add(qualifiedName);
				// Null, empty and whitespace-only paths are all ignored, and the instance keeps
				// its default config path.
				if (!String.IsNullOrWhiteSpace(databaseConfigPath))
				{
					instance.DatabaseConfigPath = databaseConfigPath;
				}

				// The path is assigned before this call so it is already in place when
				// OpenDbAsLocal runs.
				instance.OpenDbAsLocal(loginUser, loginPassword);
				return true;
			}
        }

		/// <summary>
		/// Tests another user's credentials against an open legacy connection. It returns false if
		/// the instance is not open or is not legacy.
		/// </summary>
		public static bool CheckUserCanConnect(string instanceName, string testUser, string testPassword)
        {
            lock (typeof(Bridevel.Data.Dbms))
            {
				// Only null is refused here. An empty name qualifies to "ADMIN", so the
				// credentials are then tested against the admin connection if that connection is
				// open and legacy.
				if (instanceName == null)
				{
					throw new DataManagerException("InstanceNameInvalid");
				}

                string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
                Instance instance = instances[qualifiedName];

				if ( instance != null && instance.IsLegacyConnection )
				{
					return instance.CheckAltUserLogin(testUser, testPassword);
				}

				return false;
			}
        }

		/// <summary>
		/// Follows the four-argument overload step for step. It also sets an application name, and
		/// only when that name is not null or blank.
		/// </summary>
		public static bool OpenLocal(string instanceName, string loginUser, string loginPassword, string databaseConfigPath, string applicationName)
		{
			lock (typeof(Bridevel.Data.Dbms))
			{
				if (instanceName == null || instanceName == "ADMIN" || instanceName == String.Empty || instanceName == "SCHEMA")
				{
					throw new DataManagerException("InstanceNameInvalid");
				}

				string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
				Instance instance = instances[qualifiedName];

				if (instance != null)
				{
					if (loginUser == instance.LocalUserID)
					{
						return true;
					}

					Dbms.Close(qualifiedName);	// allows different user to connect
					instances.Remove(qualifiedName);
				}

				instance = instances.Add(qualifiedName);
				if (!String.IsNullOrWhiteSpace(databaseConfigPath))
				{
					instance.DatabaseConfigPath = databaseConfigPath;
				}
				// Blank application names are skipped the same way as blank config paths, so the
				// instance keeps its default.
				if (!String.IsNullOrWhiteSpace(applicationName))
				{
					instance.ApplicationName = applicationName;
				}

				instance.OpenDbAsLocal(loginUser, loginPassword);
				return true;
			}
		}

		public static bool OpenLocalSSO(string instanceName, 
			string loginUser, 
			string loginUserSID, 
			string loginDomain, 
			string loginDomainSID)
		{
			// Single sign-on runs in two phases. First the database is opened as its owner so the
			// Windows identity can be validated and the encrypted owner password obtained. That
			// connection is then closed and the instance is reopened as the login user with that
			// password.
			string provider, driver, dataSource, ownerUser, ownerPassword;
			string encryptedOwnerPassword = String.Empty;

			// Reads the registered connection details for the name. Only the owner user and
			// password are used by this method, and the provider, driver and data source are
			// discarded.
			Instance.GetDatabaseInfo(instanceName, out provider, out driver, out dataSource, out ownerUser, out ownerPassword);

			// OpenLocal reuses an existing connection only when it is already logged in as the
			// owner. An instance of this name opened under another user is closed here and
			// reopened under the owner.
			if (Dbms.OpenLocal(instanceName, ownerUser, ownerPassword))
			{
				Instance anyInstance = Dbms.GetInstanceInfo(instanceName);

				// The instance just opened for the owner is looked up by its own name.
				try
				{
					// If ValidateVESSO throws, the finally block still closes the owner connection
					// and the exception propagates, so no login-user connection is made.
					encryptedOwnerPassword = Instance.ValidateVESSO(anyInstance, loginUser, loginUserSID, loginDomain, loginDomainSID);
				}
				finally
				{
					// Close opened instance
					Dbms.Close(instanceName);
				}

			// Carry on as if login worked out originally
				lock (typeof(Bridevel.Data.Dbms))
				{
					// OpenLocal above has already refused these names for the owner phase. The
					// same rule is kept here for the login phase.
					if (instanceName == null || instanceName == "ADMIN" || instanceName == String.Empty || instanceName == "SCHEMA")
					{
						throw new DataManagerException("InstanceNameInvalid");
					}

					string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
					anyInstance = instances[qualifiedName];

					if (anyInstance != null)
					{
						if (loginUser == anyInstance.LocalUserID)
						{
							return true;
						}

						Dbms.Close(qualifiedName);	// allows different user to connect
						instances.Remove(qualifiedName);
					}

					anyInstance = instances.Add(qualifiedName);
					// The login user is connected with the decrypted owner password obtained
					// above, not with a password supplied by the caller.
					anyInstance.OpenDbAsLocalSSO(loginUser, DecryptString(encryptedOwnerPassword));
					return true;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Runs the same two phases as the overload above. It differs only in setting
		/// ApplicationName on the new instance, and it sets it even when the value is null or
		/// blank, unlike OpenLocal.
		/// </summary>
		public static bool OpenLocalSSO(string instanceName,
			string loginUser,
			string loginUserSID,
			string loginDomain,
			string loginDomainSID,
			string loginApplicationName)
		{
			string provider, driver, dataSource, ownerUser, ownerPassword;
			string encryptedOwnerPassword = String.Empty;

			Instance.GetDatabaseInfo(instanceName, out provider, out driver, out dataSource, out ownerUser, out ownerPassword);

			if (Dbms.OpenLocal(instanceName, ownerUser, ownerPassword))
			{
				Instance anyInstance = Dbms.GetInstanceInfo(instanceName);

				try
				{
					encryptedOwnerPassword = Instance.ValidateVESSO(anyInstance, loginUser, loginUserSID, loginDomain, loginDomainSID);
				}
				finally
				{
					// Close opened instance
					Dbms.Close(instanceName);
				}

				// Carry on as if login worked out originally
				lock (typeof(Bridevel.Data.Dbms))
				{
					if (instanceName == null || instanceName == "ADMIN" || instanceName == String.Empty || instanceName == "SCHEMA")
					{
						throw new DataManagerException("InstanceNameInvalid");
					}

					string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
					anyInstance = instances[qualifiedName];

					if (anyInstance != null)
					{
						if (loginUser == anyInstance.LocalUserID)
						{
							return true;
						}

						Dbms.Close(qualifiedName);	// allows different user to connect
						instances.Remove(qualifiedName);
					}

					anyInstance = instances.Add(qualifiedName);
					// Assigned before OpenDbAsLocalSSO so the connection opens with this
					// application name in place.
					anyInstance.ApplicationName = loginApplicationName;
					anyInstance.OpenDbAsLocalSSO(loginUser, DecryptString(encryptedOwnerPassword));
					return true;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Uses the owner credentials as the login credentials too, so the connection is made as
		/// the owner. Always returns true, because the eight-argument overload returns nothing and
		/// reports failures only by exception.
		/// </summary>
		public static bool OpenDirect( string instanceName, string provider, string driver, string dataSource, string ownerUser, string ownerPassword)
		{
			Dbms.OpenDirect(instanceName, provider, driver, dataSource, ownerUser, ownerPassword, ownerUser, ownerPassword);
			return true;
		}

		/// <summary>
		/// Provider, driver and data source all come from the caller here rather than from
		/// GetDatabaseInfo. The reserved-name and reuse rules are the same as in OpenLocal.
		/// </summary>
		public static void OpenDirect( string instanceName, string provider, string driver, string dataSource, string ownerUser, string ownerPassword, string loginUser, string loginPassword)
        {
            lock (typeof(Bridevel.Data.Dbms))
            {
				if (instanceName == null || instanceName == "ADMIN" || instanceName == String.Empty || instanceName == "SCHEMA")
				{
					throw new DataManagerException("InstanceNameInvalid");
				}

                string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
                Instance instance = instances[qualifiedName];

				if (instance != null)
				{
					if (loginUser == instance.LocalUserID)
					{
						// An open connection for the same login user is kept even if the provider,
						// driver or data source given now differ from the ones it was opened with.
						return;
					}
					
					Dbms.Close(qualifiedName);	// allows different user to connect
					instances.Remove(qualifiedName);
				}
				
				instance = instances.Add(qualifiedName);
				instance.OpenDbAsDirect(provider, driver, dataSource, ownerUser, ownerPassword, loginUser, loginPassword);
            }
        }

		/// <summary>
		/// Opens the group's BRIDEVEL instance, looks up the VTA publisher that the given instance
		/// subscribes to, opens that publisher under its registered login and returns its qualified
		/// name.
		/// </summary>
		public static string OpenVtaInstanceFromVmfg(string vmfgFullInstanceName)
		{
			// Holds the class lock for the whole sequence. The nested OpenLocal calls take the
			// same lock again on this thread, which a C# lock allows.
			lock (typeof(Bridevel.Data.Dbms))
			{
				string bridevelInstanceName = String.Empty;
				// The name has the form "GROUP:NAME|VERSION", and the group and version are
				// optional. For example, "G1:PLANT|7" gives group "G1", instance "PLANT" and
				// version "7". "PLANT" alone gives no group and no version.
				string[] qualifiedNameParts = vmfgFullInstanceName.Split(':');
				String vtaInstance = qualifiedNameParts.Length > 1 ? qualifiedNameParts[1] : qualifiedNameParts[0];
				String vtaGroup = qualifiedNameParts.Length > 1 ? qualifiedNameParts[0] : String.Empty;

                String instanceOnly = vtaInstance;
                String instanceVersion = "";
                // Only the first two '|' parts are kept, so "PLANT|7|X" gives instance "PLANT" and
                // version "7".
                if (instanceOnly.IndexOf('|') != -1)
                {
                    string[] instanceNameSuffix = instanceOnly.Split('|');
                    instanceOnly = instanceNameSuffix[0];
                    instanceVersion = instanceNameSuffix[1];
                }

			// This must occur before pick up sibling instance name
				string provider, driver, dataSource, loginName, loginPassword;
				// The BRIDEVEL instance of the same group is opened first, because its EXCHANGE
				// tables record which instance is the partner.
				String bridevelQualifiedName = vtaGroup.Length > 0 ? vtaGroup + ":BRIDEVEL" : "BRIDEVEL";
				// The details are read with the explicitly qualified "G1:BRIDEVEL" name, so this
				// lookup does not depend on the group set just below.
				Instance.GetDatabaseInfo(bridevelQualifiedName, out provider, out driver, out dataSource, out loginName, out loginPassword);
				// The one-argument setter applies the open-instance rule. If other instances are
				// already open under a different group, this throws InstanceGroupCannotChange
				// before anything is opened.
				if (vtaGroup.Length > 0)
				{
					// The group is set before opening so the BRIDEVEL instance and the partner
					// instance are qualified with it.
					SetInstanceGroupName(vtaGroup);
				}
				// The return value is ignored because OpenLocal returns true or throws. A failure
				// to open BRIDEVEL therefore ends the method with an exception.
				OpenLocal(bridevelQualifiedName, loginName, loginPassword);

				// The using block disposes the query even when the partner's open below throws or
				// the method returns from inside it.
				using (Query vtaQuery = new Query(BusinessObject.GetInstanceInfo(bridevelQualifiedName)))
				{
					// Finds the publisher instance whose application is VTA and to which the given
					// instance subscribes. Only the first row is used.
					vtaQuery.Prepare("SELECT DISTINCT S.PUB_INSTANCE_NAME AS INSTANCE_NAME FROM EXCHANGE.SUBSCRIPTION S " + 
							" WHERE S.SUB_INSTANCE_NAME = ? " + 
							" AND S.PUB_INSTANCE_NAME IN " + 
							" (SELECT I.INSTANCE_NAME FROM EXCHANGE.DATABASE_INSTANCE I " + 
							" WHERE I.APPLICATION_ID = N'VTA')");
					// The subscriber is matched by the bare instance name, with group and version
					// removed, so "G1:PLANT|7" is searched as "PLANT".
					vtaQuery.Parameters[0] = instanceOnly;
					vtaQuery.Execute();
					if (vtaQuery.Read())	// We've retrieved the VTA instance for our partner
					{
						// With group "G1" and a partner row of "PUB", the name becomes "G1:PUB".
						// Without a group it is just "PUB", and a version of "7" then turns either
						// into "...PUB|7".
						bridevelInstanceName = vtaGroup.Length > 0 ? vtaGroup + ":" + vtaQuery.ToString("INSTANCE_NAME") : vtaQuery.ToString("INSTANCE_NAME");
                        if (instanceVersion != "")
                        {
                            // The version suffix from the input is added back onto the partner
                            // name before it is looked up and opened.
                            bridevelInstanceName += "|" + instanceVersion;
                        }
						Instance.GetDatabaseInfo(bridevelInstanceName, out provider, out driver, out dataSource, out loginName, out loginPassword);
						// Returning from inside the using and lock blocks disposes the query and
						// releases the lock.
						if (OpenLocal(bridevelInstanceName, loginName, loginPassword))
						{
							return bridevelInstanceName;
						}
					}
				}
			}
			// Returns an empty string when no partner exists or it could not be opened. The
			// BRIDEVEL instance stays open in either case.
			return "";
		}

		/// <summary>
		/// Closing a name that is not open does nothing and still returns true, so callers cannot
		/// tell the two cases apart from the result.
		/// </summary>
		public static bool Close(string instanceName)
        {
            lock (typeof(Bridevel.Data.Dbms))
            {
                string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
                Instance instance = instances[qualifiedName];
                if (instance != null)
                {
                    instance.CloseDb();
				    instances.Remove(qualifiedName);
                }
            }
            return true;
        }

		/// <summary>
		/// Closes every open connection, ADMIN included. DropDatabase relies on this before it
		/// drops a database.
		/// </summary>
		public static void CloseAll()
		{
			lock (typeof(Bridevel.Data.Dbms))
			{
                // Iterates backwards because each pass removes the current entry from the
                // collection.
                for (int index = instances.Count - 1; index >= 0; index--)
				{
					Instance instance = instances[index];
					instance.CloseDb();
					// Removes by the stored name, which is already the table key, so no further
					// qualification is needed.
					instances.Remove(instance.InstanceName);
				}
			}
		}

        /// <summary>
        /// A new IronPython engine is created on every call. Dbms does not cache or share engines,
        /// and nothing here holds the class lock.
        /// </summary>
        public static ScriptEngine InitializeScriptEngine()
        {
            ScriptEngine engine = Python.CreateEngine();

            ICollection<string> searchPaths = engine.GetSearchPaths();
            // Adds the entry assembly's folder so that scripts can import modules shipped beside
            // the executable.
            string startPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            // The Contains check keeps the folder from being listed twice when the engine's
            // default paths already include it.
            if (!searchPaths.Contains(startPath))
            {
                searchPaths.Add(startPath);
            }
            // The edited collection is written back to the engine, so the added folder becomes
            // part of its search paths.
            engine.SetSearchPaths(searchPaths);
            return engine;
        }

		/// <summary>
		/// Unlike GetInstanceInfo, this never opens a remote instance and never throws for an
		/// unknown name. An empty name checks for the ADMIN connection.
		/// </summary>
		public static bool InstanceIsOpen(string instanceName)
        {
            lock (typeof(Bridevel.Data.Dbms))
            {
                string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
                Instance instance = instances[qualifiedName];
                return instance != null;
            }
        }

		/// <summary>
		/// Looks at every open instance rather than one named instance, and returns true as soon as
		/// any one matches.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static bool InstanceIsExchange()
		{
			bool isExchange = false;

			// An instance counts as EXCHANGE when the segment after the first ';' equals EXCHANGE,
			// ignoring case. This loop does not take the lock.
			foreach (Instance instance in instances)
			{
				string[] instanceName = instance.InstanceName.Split(';');
				if (instanceName.Length > 1 && instanceName[1].ToUpper() == "EXCHANGE")
				{
					isExchange = true;
					break;
				}
			}
			return isExchange;
		}
		#endregion

		#region Settings

		/// <summary>
		/// Needs an ADMIN connection from OpenAdmin. The name is qualified with the current group
		/// before registration.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void RegisterDefaultOwner(string instanceName)
		{
			lock (typeof(Bridevel.Data.Dbms))
			{
				// Registration goes through the ADMIN connection, so OpenAdmin must have been
				// called first.
				Instance adminInstance = instances["ADMIN"];
				if (adminInstance == null)
				{
					throw new DataManagerException("AdminConnectionRequired");
				}

				// A non-legacy admin connection may only register the owner whose user id equals
				// the instance name.
				if (!adminInstance.IsLegacyConnection && adminInstance.UserID != instanceName)
				{
					throw new DataManagerException("OwnerInstanceNotSame");
				}

				// With group "G1", the owner "SALES" is registered under "G1:SALES", the same key
				// the Open methods later look up.
				string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
				// The registration runs through the ADMIN instance's own connection.
				adminInstance.RegisterDbInfo(qualifiedName);
			}
		}

		/// <summary>
		/// Applies the same ADMIN and owner checks as RegisterDefaultOwner. The removal itself is a
		/// static Instance call that is not given the admin instance.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static void UnregisterDefaultOwner(string instanceName)
		{
			lock (typeof(Bridevel.Data.Dbms))
			{
				Instance adminInstance = instances["ADMIN"];
				if (adminInstance == null)
				{
					throw new DataManagerException("AdminConnectionRequired");
				}

				if (!adminInstance.IsLegacyConnection && adminInstance.UserID != instanceName)
				{
					throw new DataManagerException("OwnerInstanceNotSame");
				}

				string qualifiedName = Dbms.QualifiedInstanceName(instanceName);
				Instance.UnregisterDbInfo(qualifiedName);
			}
		}

		/// <summary>
		/// Returns LocalUserID, the user the connection was opened as. OwnerUserID below returns
		/// the instance's UserID instead.
		/// </summary>
		public static string UserID(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).LocalUserID;
		}

		/// <summary>
		/// The LinkDemand means only callers signed with the strong name given in the attribute can
		/// link to this member. The other members carrying the same attribute share that rule.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string OwnerUserID(string instanceName)
		{
			return  Dbms.GetInstanceInfo(instanceName).UserID;
		}

		/// <summary>
		/// Like OwnerUserID, it goes through GetInstanceInfo, so an unopened name throws
		/// InstanceNotOpen unless an ambient context opens it remotely.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string OwnerPassword(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Password;
		}

		/// <summary>
		/// ServerName and DatabaseName only read properties of the resolved instance. Neither
		/// queries the database.
		/// </summary>
		public static string ServerName(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).DataSourceServerName;
		}

		public static string DatabaseName(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).DataSourceDatabaseName;
		}

		/// <summary>
		/// Qualifies the name and throws for an unopened one, unlike the GetInstanceRoleName
		/// overloads, which scan raw names and return an empty string.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string RoleName(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).LocalUserRoleName;
		}
        #endregion

		#region Metadata

		/// <summary>
		/// The metadata accessors all hand back the instance's own collections. They therefore need
		/// the instance open, or an ambient context so that GetInstanceInfo can open it remotely.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Dataspaces Dataspaces(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Dataspaces;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Domains Domains(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Domains;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Enumerations Enumerations(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Enumerations;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Roles Roles(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Roles;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Users Users(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Users;
		}

		/// <summary>
		/// GetSetting reads through this same collection, and SetSetting resets it after each write
		/// so later reads see the new value.
		/// </summary>
		public static Settings Settings(string instanceName)
		{
			return Dbms.GetInstanceInfo(instanceName).Settings;
		}
        #endregion

        #region Licensing

		/// <summary>
		/// The instance name is passed through to Instance without qualification, and the instance
		/// does not need to be open.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string GenerateLicense( string instanceName, string licenseTemplate )
        {
			// Licence calls take the same class-wide lock as open and close, so they also wait
			// behind a running ValidateLicense.
			lock (typeof(Bridevel.Data.Dbms))
			{
				return Instance.GenerateLicense(instanceName, licenseTemplate);
			}
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static bool ValidateLicense(string instanceName, string licenseNumber )
        {
			lock (typeof(Bridevel.Data.Dbms))
			{
				// Every validation holds the class-wide lock for two seconds, which blocks all
				// other lock-taking Dbms calls for that time.
				System.Threading.Thread.Sleep(2000);
				return Instance.ValidateLicenseStructure(licenseNumber);
			}
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static int GetLicenseUserCount(string instanceName, string licenseNumber )
        {
			lock (typeof(Bridevel.Data.Dbms))
			{
				// An invalid licence structure returns 0 instead of throwing. The same applies to
				// the date code and the feature flags.
				if ( Instance.ValidateLicenseStructure( licenseNumber ) )
				{
					// The user count is read only from a licence that passes the structure check.
					// This reader, the date code and the flags readers all share that guard.
					return Instance.ExtractMaxUsers( licenseNumber );
				}
				else
				{
					return 0;
				}
			}
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static int GetLicenseDateCode(string instanceName, string licenseNumber )
        {
			lock (typeof(Bridevel.Data.Dbms))
			{
				if ( Instance.ValidateLicenseStructure( licenseNumber ) )
				{
					return Instance.ExtractDateCode( licenseNumber );
				}
				else
				{
					return 0;
				}
			}
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static uint GetLicenseFeatureFlags( string instanceName, string licenseNumber )
        {
			lock (typeof(Bridevel.Data.Dbms))
			{
				if ( Instance.ValidateLicenseStructure( licenseNumber ) )
				{
					return Instance.ExtractFlags( licenseNumber );
				}
				else
				{
					return 0;
				}
			}
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string GetLicenseInstanceType(string instanceName, string licenseNumber )
        {
			// These codes must match GetAppIDFromInstanceType in both directions. An unknown code
			// gives an empty string there and 0 here.
			switch (Instance.ExtractApplicationID( licenseNumber ) )
			{
				case 1 : return "VFIN";
				case 2 : return "VRM";
				case 4 : return "VSCP";
				case 5 : return "VCRM";
				case 8 : return "VTA";
				case 9 : return "VM";
				default: return String.Empty;
			}
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static int GetAppIDFromInstanceType( string instanceType )
        {
			// The comparison is case-sensitive, so "vta" or "Vta" falls to the default and gives
			// 0.
			switch (instanceType)
			{
				case "VFIN" : return 1;
				case "VRM"  : return 2;
				case "VSCP" : return 4;
				case "VCRM" : return 5;
				case "VTA"  : return 8;
				case "VM"   : return 9;
				default		: return 0;
			}
        }

		/// <summary>
		/// Legacy connections cannot hold licences. That check comes before any licence call, so a
		/// legacy instance throws without touching its licence state.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void UseLicense( string instanceName, string programName, string licenseNumber )
        {
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("LicensingNotSupported");
			}

			// ReleaseLicense passes the same program and licence pair to UnLicense, so a caller
			// pairs UseLicense and ReleaseLicense with identical arguments.
			instance.License(programName, licenseNumber);
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void ReleaseLicense( string instanceName, string programName, string licenseNumber )
        {
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
				throw new DataManagerException("LicensingNotSupported");
			}

			instance.UnLicense(programName, licenseNumber);
        }

		#endregion

		#region Numbering

		// This function should be called by the owner Instance - to update a NEXT_NUMBER_GEN context for all CLEs
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void UpdateNumberingContext( string instanceName, string dataspaceName, string tableName, string columnName, string oldContext, string newContext )
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance == null)
			{
				throw new DataManagerException("InstanceNotOpen", new object[] { instanceName });
			}

			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("SettingsNotSupported");
			}

			// All five names must be non-empty. A null argument throws from .Length before
			// reaching the query.
			if (dataspaceName.Length == 0)
			{
				throw new DataManagerException("DataspaceNameInvalid");
			}
			if (tableName.Length == 0)
			{
				throw new DataManagerException("TableNameInvalid");
			}
			if (columnName.Length == 0)
			{
				throw new DataManagerException("ColumnNameInvalid");
			}
			if (oldContext.Length == 0)
			{
				throw new DataManagerException("ContextValueInvalid");
			}
			if (newContext.Length == 0)
			{
				throw new DataManagerException("ContextValueInvalid");
			}

			// The command is assigned only in the non-legacy branch. Legacy instances were refused
			// above, so it is always set by the time it executes.
			System.Data.IDbCommand command = null;

			if (!instance.IsLegacyConnection)
			{
				// The SQL uses '?' markers, so parameters bind by position. The adds below must
				// follow the marker order: the new context first, then dataspace, table, column
				// and old context.
				string paramNamePrefix = Dbms.ParamNamePrefix(instance);
				int paramIndex = 0;
				// Every numbering row that carries oldContext for this column is moved to
				// newContext. GetNextNumber matches that column on later reads.
				command = instance.GetNewCommand("update BRIDEVEL_NUMBERING set CONTEXT = ? where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, newContext);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, oldContext);
			}

			command.ExecuteNonQuery();
			instance.CloseCommand(command);
		}
		#endregion

		#region Settings

		/// <summary>
		/// Stores or removes one named setting. Non-legacy connections use BRIDEVEL_SETTINGS, and
		/// legacy connections use SETTINGS.
		/// </summary>
		public static void SetSetting(string instanceName, string settingName, string settingValue)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			string table = "BRIDEVEL_SETTINGS";
			if (instance.IsLegacyConnection)
			{
				table = "SETTINGS";
			}

			// The name is validated only after the instance lookup. A null name or value throws
			// NullReferenceException from .Length rather than a DataManagerException.
			if (settingName.Length == 0)
			{
				throw new DataManagerException("SettingNameInvalid");
			}

			// With an ambient context, the caller's transaction covers this write and nothing is
			// committed or rolled back here.
			if (!Instance.IsContextPresent)
			{
				instance.BeginTransaction();
			}
			try
			{
				System.Data.IDbCommand command = null;

				int paramIndex = 0;
                string paramNamePrefix;
				// SQL Server names its parameters with '@' and other providers do not.
				// ParamNamePrefix makes the same choice for the methods that use it.
				if (instance.IsSqlServerConnection)
                {
					paramNamePrefix = "@Param";
				}
                else
                {
					paramNamePrefix = "Param";
				}

				// An empty value deletes the setting rather than storing an empty string.
				if (settingValue.Length == 0)
				{
					command = instance.GetNewCommand("delete from " + table + " where NAME = ?");
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, settingName);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}
				else
				{
					command = instance.GetNewCommand("update " + table + " set SETTING_VALUE = ? where NAME = ?", true);

					// The declared size is the value's own length, whereas AddStringParameter
					// would declare at least 255.
					System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, settingValue.Length);
					parameter.Value = settingValue;
					parameter.Size = settingValue.Length;
					command.Parameters.Add(parameter);
					// Parameters follow the SQL: the value first for SET, then the name for WHERE.
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, settingName.Length);
					parameter.Value = settingName;
					command.Parameters.Add(parameter);

					int rowCount = 0;

					try
					{
						rowCount = command.ExecuteNonQuery();
					}
					catch (Exception ex)
					{
						// On Oracle, an ORA-01403 raised while updating a value longer than 4000
						// characters is swallowed. rowCount then stays 0, so the insert branch
						// below runs. Every other failure, and every failure on other databases,
						// is rethrown.
						if (instance.DbmsType == DbmsType.Oracle || instance.DbmsType == DbmsType.OracleLegacy)
						{
							// Example on Oracle: a 5000-character value whose update fails with
							// ORA-01403 is treated as "no row updated" and goes on to the insert.
							// The same error on a 300-character value is rethrown.
							if (!ex.Message.StartsWith("ORA-01403") || settingValue.Length <= 4000)
							{
								throw;
							}
						}
						else
						{
							throw;
						}
					}

					// Upsert: when the update matched no row, the setting is inserted instead.
					// Parameter numbering restarts at 0 for the new command.
					if (rowCount == 0)
					{
						// Parameter numbering restarts, so the insert's parameters are named
						// Param0 and Param1 again (or @Param0 and @Param1).
						paramIndex = 0;
						instance.CloseCommand(command);
						command = instance.GetNewCommand("insert into " + table + " (NAME, SETTING_VALUE) values (?, ?)");

						// The insert binds the name before the value, which is the reverse of the
						// update's order, to match its own column list.
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, settingName.Length);
						parameter.Value = settingName;
						command.Parameters.Add(parameter);
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, settingValue.Length);
						parameter.Value = settingValue;
						command.Parameters.Add(parameter);

						command.ExecuteNonQuery();
						instance.CloseCommand(command);
					}
				}

				// Clears the cached settings so the next read through instance.Settings sees the
				// new value.
				instance.ResetSettings();

				if (!Instance.IsContextPresent)
				{
					instance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				// A rollback happens only for a transaction this method began. Under an ambient
				// context the exception just propagates to the context owner.
				if (!Instance.IsContextPresent)
				{
					instance.RollbackTransaction();
				}
				throw ex;
			}
		}

		/// <summary>Not to be called by DataEngines</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string GetSetting(string instanceName, string settingName)
		{
			// The name is checked before the instance lookup, so an empty name throws
			// SettingNameInvalid even when the instance is not open.
			if (settingName.Length == 0)
			{
				throw new DataManagerException("SettingNameInvalid");
			}

			Instance instance = Dbms.GetInstanceInfo(instanceName);

			// The value is served from the instance's Settings collection, which SetSetting resets
			// after each write.
			Bridevel.Data.Setting setting = instance.Settings[settingName];
			if (setting == null)
			{
				// A setting that was never stored and one deleted by SetSetting with an empty
				// value both read back as an empty string.
				return String.Empty;
			}
			else
			{
				return setting.Value;
			}
		}

        #endregion

		#region Next number

		/// <summary>
		/// Upserts one numbering row. The number, flag and places are written into the SQL as
		/// integer text, and the string values are bound as parameters.
		/// </summary>
		public static void SetNextNumber(string instanceName, string dataspaceName, string tableName, string columnName, string context, string alphaPrefix, string alphaSuffix, int nextNumber, bool leadingZeros, short decimalPlaces)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);

			// The dataspace is required only for non-legacy connections, because the legacy
			// NEXT_NUMBER_GEN statements here have no dataspace column.
			if (!instance.IsLegacyConnection && dataspaceName.Length == 0)
			{
				throw new DataManagerException("DataspaceNameInvalid");
			}
			if (tableName.Length == 0)
			{
				throw new DataManagerException("TableNameInvalid");
			}
			if (columnName.Length == 0)
			{
				throw new DataManagerException("ColumnNameInvalid");
			}
			// Decimal places must be between 4 and 9 inclusive, and this is checked before
			// anything is written.
			if (decimalPlaces < 4 || decimalPlaces > 9)
			{
				throw new DataManagerException("DecimalPlacesInvalid");
			}

			// An empty context is stored under "GENERAL". GetNextNumber uses the same default, so
			// both resolve to the same row.
			if (context.Length == 0)
			{
				context = "GENERAL";
			}

			string paramNamePrefix = Dbms.ParamNamePrefix(instance);
			int paramIndex = 0;

			if (instance.IsLegacyConnection)
			{
				// The legacy table stores the leading-zeros flag as 'Y'/'N'. The non-legacy table
				// stores it as 1/0, and GetNextNumber reads each form accordingly.
				string leadingZerosString = leadingZeros ? "'Y'" : "'N'";
				// The legacy WHERE clause uses only the table and column, so context does not
				// separate legacy sequences.
				System.Data.IDbCommand command = instance.GetNewCommand("update NEXT_NUMBER_GEN set ALPHA_PREFIX = ?, ALPHA_SUFFIX = ?, NEXT_NUMBER = " + nextNumber.ToString() + ", LEADING_ZEROS = " + leadingZerosString + ", DECIMAL_PLACES = " + decimalPlaces.ToString() + " where TABLE_NAME = ? and COLUMN_NAME = ?", true);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaPrefix);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaSuffix);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				// Upsert: when the update matched no row, an insert is run with the parameters
				// re-added in column order.
				if (command.ExecuteNonQuery() == 0)
				{
					paramIndex = 0;
					// The insert lists table and column before prefix and suffix, so its
					// parameters are bound in a different order from the update's.
					command = instance.GetNewCommand("insert into NEXT_NUMBER_GEN ( TABLE_NAME, COLUMN_NAME, ALPHA_PREFIX, ALPHA_SUFFIX, NEXT_NUMBER, LEADING_ZEROS, DECIMAL_PLACES) values (?,?,?,?," + nextNumber.ToString() + "," + leadingZerosString + "," + decimalPlaces.ToString() + ")");
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaPrefix);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaSuffix);
					command.ExecuteNonQuery();
				}
				instance.CloseCommand(command);
			}
			else
			{
				// Non-legacy rows are keyed by dataspace, table, column and context, so one column
				// can keep a separate sequence for each context.
				System.Data.IDbCommand command = instance.GetNewCommand("update BRIDEVEL_NUMBERING set ALPHA_PREFIX = ?, ALPHA_SUFFIX = ?, NEXT_NUMBER = " + nextNumber.ToString() + ", LEADING_ZEROS = " + Convert.ToInt32(leadingZeros).ToString() + ", DECIMAL_PLACES = " + decimalPlaces.ToString() + " where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?", true);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaPrefix);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaSuffix);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
				if (command.ExecuteNonQuery() == 0)
				{
					paramIndex = 0;
					// Parameter order follows the insert's column list: dataspace, table, column,
					// context, prefix and then suffix.
					command = instance.GetNewCommand("insert into BRIDEVEL_NUMBERING ( DATASPACE_NAME,  TABLE_NAME, COLUMN_NAME, CONTEXT, ALPHA_PREFIX, ALPHA_SUFFIX, NEXT_NUMBER, LEADING_ZEROS, DECIMAL_PLACES) values (?,?,?,?,?,?," + nextNumber.ToString() + "," + Convert.ToInt32(leadingZeros).ToString() + "," + decimalPlaces.ToString() + ")");
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaPrefix);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, alphaSuffix);
					command.ExecuteNonQuery();
				}
				instance.CloseCommand(command);
			}
		}

		/// <summary>
		/// Reads and formats the current number through GetNextNumber, then writes back that number
		/// plus one in a separate statement.
		/// </summary>
		public static string GetNextNumberAndAdvance(string instanceName, string dataspaceName, string tableName, string columnName, string context, out string alphaPrefix, out string alphaSuffix, out int nextNumber, out bool leadingZeros, out short decimalPlaces)
		{
			// Defaulted here as well, so the update below uses the same "GENERAL" key that the
			// read used.
			if (context.Length == 0)
			{
				context = "GENERAL";
			}

			string nextValue = Dbms.GetNextNumber(instanceName, dataspaceName, tableName, columnName, context, out alphaPrefix, out alphaSuffix, out nextNumber, out leadingZeros, out decimalPlaces);

			// The returned value is the number read before the advance. The stored number becomes
			// that plus one, so reading 42 returns "...00042" and leaves 43 in the table.
			int next = nextNumber + 1;

			Instance instance = Dbms.GetInstanceInfo(instanceName);
			System.Data.IDbCommand command = null;
			string paramNamePrefix = Dbms.ParamNamePrefix(instance);
			int paramIndex = 0;

			if (instance.IsLegacyConnection)
			{
				// The new number is concatenated into the statement text. For example, reading 42
				// produces "set NEXT_NUMBER = 43" in the SQL.
				command = instance.GetNewCommand("update NEXT_NUMBER_GEN set NEXT_NUMBER = " + next + " where TABLE_NAME = ? and COLUMN_NAME = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
			}
			else
			{
				command = instance.GetNewCommand("update BRIDEVEL_NUMBERING set NEXT_NUMBER = " + next + " where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
			}

			// The affected-row count tells whether a sequence row existed, which decides between
			// returning and throwing below.
			int result = command.ExecuteNonQuery();
			instance.CloseCommand(command);
			// If no row matched, the sequence is not defined. The method throws, even though the
			// default-formatted value was already computed.
			if (result == 0)
			{
				// The out parameters already hold the values that were read, or the defaults, when
				// this throws.
				throw new DataManagerException("NextNumberSequenceUndefined", new object[] { context });
			}

			return nextValue;
		}


		/// <summary>
		/// The site-aware variant. On legacy connections it reads and advances only the row whose
		/// SITE_ID matches.
		/// </summary>
		public static string GetNextNumberAndAdvance(string instanceName, string dataspaceName, string tableName, string columnName, string context, string siteID, out string alphaPrefix, out string alphaSuffix, out int nextNumber, out bool leadingZeros, out short decimalPlaces)
        {
            if (context.Length == 0)
            {
                context = "GENERAL";
            }

            // Only the legacy table is filtered by SITE_ID. The non-legacy branch below matches on
            // dataspace, table, column and context, and siteID is not used there.
            string nextValue = Dbms.GetNextNumber(instanceName, dataspaceName, tableName, columnName, context, siteID, out alphaPrefix, out alphaSuffix, out nextNumber, out leadingZeros, out decimalPlaces);

            int next = nextNumber + 1;

            Instance instance = Dbms.GetInstanceInfo(instanceName);
            System.Data.IDbCommand command = null;
            string paramNamePrefix = Dbms.ParamNamePrefix(instance);
            int paramIndex = 0;

            if (instance.IsLegacyConnection)
            {
				// SITE_ID narrows the legacy row, so each site advances its own counter for the
				// same table and column.
				command = instance.GetNewCommand("update NEXT_NUMBER_GEN set NEXT_NUMBER = " + next + " where TABLE_NAME = ? and COLUMN_NAME = ? and SITE_ID = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, siteID);
            }
            else
            {
				command = instance.GetNewCommand("update BRIDEVEL_NUMBERING set NEXT_NUMBER = " + next + " where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
            }

            int result = command.ExecuteNonQuery();
            instance.CloseCommand(command);
            if (result == 0)
            {
                throw new DataManagerException("NextNumberSequenceUndefined", new object[] { context });
            }

            return nextValue;
        }

		/// <summary>
		/// Read-only: it formats the stored number without changing it. GetNextNumberAndAdvance
		/// builds on it to hand out numbers.
		/// </summary>
		public static string GetNextNumber(string instanceName, string dataspaceName, string tableName, string columnName, string context, out string alphaPrefix, out string alphaSuffix, out int nextNumber, out bool leadingZeros, out short decimalPlaces)
		{

			// The instance lookup comes first, so an unopened name throws before the context
			// default or the query runs.
			Instance instance = Dbms.GetInstanceInfo(instanceName);

			if (context.Length == 0)
			{
				context = "GENERAL";
			}

			// These defaults are what gets formatted when no numbering row matches: number 1,
			// leading zeros, 5 places and no prefix or suffix. With no row, the result is "00001".
			alphaPrefix = string.Empty;
			alphaSuffix = string.Empty;
			nextNumber = 1;
			leadingZeros = true;
			decimalPlaces = 5;

			System.Data.IDbCommand command = null;
			string paramNamePrefix = Dbms.ParamNamePrefix(instance);
			int paramIndex = 0;

			if (instance.IsLegacyConnection)
			{
				// The legacy lookup ignores dataspace and context, and matches only table and
				// column.
				command = instance.GetNewCommand("select * from NEXT_NUMBER_GEN where TABLE_NAME = ? and COLUMN_NAME = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
			}
			else
			{
				command = instance.GetNewCommand("select * from BRIDEVEL_NUMBERING where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
			}

			// Only the first row is read. If no row matches, the defaults set above are what gets
			// formatted.
			System.Data.IDataReader reader = command.ExecuteReader();
			if (reader.Read())
			{
				alphaPrefix = reader["ALPHA_PREFIX"].ToString();
				alphaSuffix = reader["ALPHA_SUFFIX"].ToString();
				nextNumber = DataRow.ConvertToInt32(reader["NEXT_NUMBER"]);
				if (instance.IsLegacyConnection)
				{
                    // Only "Y" in either case counts as true. "N", any other text and NULL (which
                    // reads back as empty text) all give false.
                    leadingZeros = (reader["LEADING_ZEROS"].ToString().ToUpper() == "Y" ? true : false);
				}
				else
				{
					leadingZeros = DataRow.ConvertToBoolean(reader["LEADING_ZEROS"]);
				}
				// A stored DECIMAL_PLACES is used as read. The 4 to 9 range is enforced only when
				// SetNextNumber writes it.
				decimalPlaces = DataRow.ConvertToInt16(reader["DECIMAL_PLACES"]);
			}
			reader.Close();
			instance.CloseCommand(command);

			// Builds a composite format for prefix, number and suffix. With leading zeros and 5
			// places, prefix "INV", number 42 and suffix "-A", the result is "INV00042-A". The
			// places set a minimum width only, so 1234567 with 5 places prints all seven digits.
			StringBuilder format = new StringBuilder("{0}{1:");
			if (leadingZeros)
			{
				// With decimalPlaces 5, five zeros are appended, giving the format
				// "{0}{1:00000}{2}".
				for (int count = 0; count < decimalPlaces; count++)
				{
					format.Append('0');
				}
			}
			else
			{
				// Without leading zeros the custom format "#" is used. It prints 42 as "42", but
				// prints a number of 0 as an empty string.
				format.Append("#");
			}
			format.Append("}{2}");

			// The custom '0' and '#' placeholders print digits with no group separators, so
			// 1234567 becomes "1234567" and not "1,234,567".
			return string.Format(format.ToString(), alphaPrefix, nextNumber, alphaSuffix);
		}

        /// <summary>
        /// Reads and formats the same way as the overload above. siteID enters only the legacy
        /// query.
        /// </summary>
        public static string GetNextNumber(string instanceName, string dataspaceName, string tableName, string columnName, string context, string siteID, out string alphaPrefix, out string alphaSuffix, out int nextNumber, out bool leadingZeros, out short decimalPlaces)
        {

            Instance instance = Dbms.GetInstanceInfo(instanceName);

            if (context.Length == 0)
            {
                context = "GENERAL";
            }

            alphaPrefix = string.Empty;
            alphaSuffix = string.Empty;
            nextNumber = 1;
            leadingZeros = true;
            decimalPlaces = 5;

            System.Data.IDbCommand command = null;
            string paramNamePrefix = Dbms.ParamNamePrefix(instance);
            int paramIndex = 0;

            if (instance.IsLegacyConnection)
            {
				command = instance.GetNewCommand("select * from NEXT_NUMBER_GEN where TABLE_NAME = ? and COLUMN_NAME = ? and SITE_ID = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, siteID);
            }
            else
            {
                command = instance.GetNewCommand("select * from BRIDEVEL_NUMBERING where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?");
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
            }

            System.Data.IDataReader reader = command.ExecuteReader();
            if (reader.Read())
            {
                alphaPrefix = reader["ALPHA_PREFIX"].ToString();
                alphaSuffix = reader["ALPHA_SUFFIX"].ToString();
                nextNumber = DataRow.ConvertToInt32(reader["NEXT_NUMBER"]);
                if (instance.IsLegacyConnection)
                {
                    leadingZeros = (reader["LEADING_ZEROS"].ToString().ToUpper() == "Y" ? true : false);
                }
                else
                {
                    leadingZeros = DataRow.ConvertToBoolean(reader["LEADING_ZEROS"]);
                }
                decimalPlaces = DataRow.ConvertToInt16(reader["DECIMAL_PLACES"]);
            }
            reader.Close();
            instance.CloseCommand(command);

            StringBuilder format = new StringBuilder("{0}{1:");
            if (leadingZeros)
            {
                for (int count = 0; count < decimalPlaces; count++)
                {
                    format.Append('0');
                }
            }
            else
            {
                format.Append("#");
            }
            format.Append("}{2}");

            return string.Format(format.ToString(), alphaPrefix, nextNumber, alphaSuffix);
        }

		/// <summary>
		/// Deleting a sequence that has no matching row is not an error, because the affected-row
		/// count is not checked.
		/// </summary>
		public static void DeleteNextNumber(string instanceName, string dataspaceName, string tableName, string columnName, string context)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);

			if (context.Length == 0)
			{
				context = "GENERAL";
			}

			if (!Instance.IsContextPresent)
			{
				instance.BeginTransaction();
			}
			try
			{
				System.Data.IDbCommand command = null;
				string paramNamePrefix = Dbms.ParamNamePrefix(instance);
				int paramIndex = 0;
				if (instance.IsLegacyConnection)
				{
					// On legacy connections, every row for the table and column is removed,
					// whatever context was passed.
					command = instance.GetNewCommand("delete from NEXT_NUMBER_GEN where TABLE_NAME = ? and COLUMN_NAME = ?");
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
				}
				else
				{
					command = instance.GetNewCommand("delete from BRIDEVEL_NUMBERING where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ? and CONTEXT = ?");
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, dataspaceName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, tableName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, columnName);
					Dbms.AddStringParameter(instance, command, paramNamePrefix, ref paramIndex, context);
				}

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				if (!Instance.IsContextPresent)
				{
					instance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (!Instance.IsContextPresent)
				{
					instance.RollbackTransaction();
				}
				throw ex;
			}
		}
        #endregion

		#region Sync

		/// <summary>
		/// Appends one change record to BRIDEVEL_SYNC, stamped with the database server's current
		/// time rather than this machine's clock.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void WriteSync(string instanceName, string dataspaceName, string tableName, string dataIdentity, string syncCommand, string keyColumns, string keyData)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);

			if (dataspaceName.Length == 0)
			{
				throw new DataManagerException("DataspaceNameInvalid");
			}

			if (tableName.Length == 0)
			{
				throw new DataManagerException("TableNameInvalid");
			}

			if (!Instance.IsContextPresent)
			{
				instance.BeginTransaction();
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}

			try
			{
				System.Data.IDbCommand command = null;
				System.Data.IDbDataParameter parameter = null;
				string dateExpr;
				// GETDATE() is used for both SQL Server types and SYSDATE for every other type,
				// and the expression is placed directly in the insert text.
				if (instance.DbmsType == DbmsType.SqlServer || instance.DbmsType == DbmsType.SqlServerLegacy)
				{
					dateExpr = "GETDATE()";
				}
				else
				{
					dateExpr = "SYSDATE";
				}
				command = instance.GetNewCommand("insert into BRIDEVEL_SYNC (DATASPACE_NAME, TABLE_NAME, DATA_IDENTITY, SYNC_COMMAND, SYNC_DATE, KEY_COLUMNS, KEY_DATA) values (?, ?, ?, ?, " + dateExpr + ", ?, ?)");

				// Each string parameter here is declared at 255 characters, whatever its value's
				// length.
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = dataspaceName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = tableName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				// An empty identity or command is stored as NULL rather than as an empty string.
				parameter.Value = dataIdentity != null && dataIdentity.Length > 0 ? dataIdentity : Convert.DBNull;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = syncCommand != null && syncCommand.Length > 0 ? syncCommand : Convert.DBNull;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				// Key columns and key data are bound as given. Empty strings are stored as empty
				// rather than converted to NULL.
				parameter.Value = keyColumns;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = keyData;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery();
				instance.CloseCommand(command);
				
				if (!Instance.IsContextPresent)
				{
					instance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (!Instance.IsContextPresent)
				{
					instance.RollbackTransaction();
				}
				throw ex;
			}
		}
		#endregion

		#region ESB

		/// <summary>
		/// Writes one outbox entry and its headers under one transaction when no ambient context
		/// exists. The entry holds the UTF-8 XML body and the tenant. The headers are
		/// FromLogicalId, ToLogicalId, BODType, BODId and MessageId, plus ReferenceId when one is
		/// given.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void WriteEsbOutBox(string instanceName, string fromLogicalID, string toLogicalID,
				string senderReferenceID, string bodType, string bodId, string xml, string tenantID, string referenceID)
		{
			// In Dbms as can write from many instances (e.g. YCRM server for a VSCP company app,
			//    or a single VFIN that synchs multiple YCRMs to a single VFIN)
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance == null)
			{
				throw new DataManagerException("InstanceNotOpen", new object[] { instanceName });
			}

			// The body is checked before any transaction starts, so a missing body leaves nothing
			// open.
			if (xml == null || xml.Length == 0)
			{
				throw new DataManagerException("ESB_XmlInvalid");
			}

			// A local transaction is opened only when no ambient context exists. With a context
			// present, commit and rollback are left to the context owner.
			if (!Instance.IsContextPresent)
			{
				instance.BeginTransaction();
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}

			try
			{
				System.Data.IDbCommand command = null;
				System.Data.IDataReader reader = null;
				System.Data.IDbDataParameter parameter = null;
				string dateExpr;
				if (instance.DbmsType == DbmsType.SqlServer || instance.DbmsType == DbmsType.SqlServerLegacy)
				{
					dateExpr = "GETDATE()";
				}
				else
				{
					dateExpr = "SYSDATE";
				}

			// COR_OUTBOX_ENTRY
				if (fromLogicalID == null || fromLogicalID.Length == 0)
				{
					// The sender falls back to the FORTRESS_LOGICAL_ID setting. This runs after
					// BeginTransaction, so when ESB_FromLogicalIDInvalid is thrown the catch block
					// rolls that transaction back.
					Setting fromSetting = instance.Settings["FORTRESS_LOGICAL_ID"];
					if (fromSetting != null)
					{
						fromLogicalID = fromSetting.Value;
					}
				}
				if (fromLogicalID == null || fromLogicalID.Length == 0)
				{
					throw new DataManagerException("ESB_FromLogicalIDInvalid");
				}

				// An empty receiver id becomes "default".
				if (toLogicalID == null || toLogicalID.Length == 0)
				{
					toLogicalID = "default";
				}
				if (toLogicalID == null || toLogicalID.Length == 0)
				{
					throw new DataManagerException("ESB_ToLogicalIDInvalid");
				}

				// An empty tenant falls back to the TENANT_ID setting. If that is also empty,
				// ESB_TenantIDInvalid is thrown.
				if (tenantID == null || tenantID.Length == 0)
				{
					Setting companySetting = instance.Settings["TENANT_ID"];
					if (companySetting != null)
					{
						tenantID = companySetting.Value;
					}
				}
				if (tenantID == null || tenantID.Length == 0)
				{
					throw new DataManagerException("ESB_TenantIDInvalid");
				}

				// C_ID is not in the column list, so the database must assign it. The max query
				// below reads it back.
				command = instance.GetNewCommand("insert into COR_OUTBOX_ENTRY (C_XML, C_TENANT_ID, C_CREATED_DATE_TIME) values (?, ?, " + dateExpr + ")");

				// The body goes in as binary bytes rather than as a string parameter, so the
				// stored encoding is fixed at UTF-8.
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Binary);

				// We write out UTF8 encoded - so need to get UTF8 bytes for database to store out, and then in-bound reader expects that
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xml);
				parameter.Size = bytes.Length;
				parameter.Value = bytes;
				command.Parameters.Add(parameter);

				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				// The declared size starts at 255 and is then reset to the tenant's actual length.
				parameter.Size = tenantID.Length;
				parameter.Value = tenantID;	// company
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				// Defaults to 1 if the max query returns no row. Otherwise the header rows are
				// attached to the highest C_ID present just after the insert, which is taken to be
				// the entry just written.
				int outBoxID = 1;

				paramIndex = 0;
				command = instance.GetNewCommand("select max(C_ID) from COR_OUTBOX_ENTRY");
				reader = command.ExecuteReader();
				try
				{
					if (reader.Read())
					{
						outBoxID = Convert.ToInt32(reader[0]);
					}
				}
				finally
				{
					reader.Close();
				}
				instance.CloseCommand(command);

			// COR_OUTBOX_HEADERS
				paramIndex = 0;
				command = instance.GetNewCommand("insert into COR_OUTBOX_HEADERS (C_OUTBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

				// Each header is a separate insert built on a fresh command. All of them carry the
				// same outBoxID, which ties them to the entry.
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.UInt32);
				parameter.Value = outBoxID;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String);	// key in Bod - not Fortress
				parameter.Value = "FromLogicalId";
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = fromLogicalID.StartsWith("lid://") ? fromLogicalID : "lid://" + fromLogicalID;	// The "self" for this BOD - not Fortress
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				paramIndex = 0;
				command = instance.GetNewCommand("insert into COR_OUTBOX_HEADERS (C_OUTBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.UInt32);
				parameter.Value = outBoxID;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String);	// key in Bod - not Fortress
				parameter.Value = "ToLogicalId";
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = toLogicalID.StartsWith("lid://") ? toLogicalID : "lid://" + toLogicalID;
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				paramIndex = 0;
				command = instance.GetNewCommand("insert into COR_OUTBOX_HEADERS (C_OUTBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.UInt32);
				parameter.Value = outBoxID;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String);
				parameter.Value = "BODType";
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = bodType;
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				paramIndex = 0;
				command = instance.GetNewCommand("insert into COR_OUTBOX_HEADERS (C_OUTBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.UInt32);
				parameter.Value = outBoxID;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String);
				parameter.Value = "BODId";
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = bodId;
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				paramIndex = 0;
				command = instance.GetNewCommand("insert into COR_OUTBOX_HEADERS (C_OUTBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.UInt32);
				parameter.Value = outBoxID;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String);
				parameter.Value = "MessageId";
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				if (fromLogicalID.StartsWith("lid://")) {fromLogicalID = fromLogicalID.Replace("lid://","");}
				// The middle part is the local machine time, formatted with the pattern given in
				// the call.
				parameter.Value = String.Format("{0}:{1}:{2}", fromLogicalID, DateTime.Now.ToString("yyyyMMddHHHHmmssffffff"), outBoxID);
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				// The ReferenceId header is written only when a value is given. The other five
				// headers are written on every call.
				if (referenceID != null && referenceID.Length > 0)
				{
					paramIndex = 0;
					command = instance.GetNewCommand("insert into COR_OUTBOX_HEADERS (C_OUTBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.UInt32);
					parameter.Value = outBoxID;
					command.Parameters.Add(parameter);
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String);
					parameter.Value = "ReferenceId";
					command.Parameters.Add(parameter);
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
					parameter.Value = referenceID;
					command.Parameters.Add(parameter);

					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}

				if (!Instance.IsContextPresent)
				{
					instance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (!Instance.IsContextPresent)
				{
					instance.RollbackTransaction();
				}
				throw ex;
			}
		}

		/// <summary>
		/// Copies a batch of publisher outbox rows into the subscriber's COR_INBOX_ENTRY and
		/// COR_INBOX_HEADERS. All statements and the transaction run on the subscriber's
		/// connection.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void WriteEsbInBox(Instance pubInstance, Instance subInstance, DataTable dataTable)
		{
			// An empty table returns before the null checks, so nothing is opened or written.
			if (dataTable.Rows.Count == 0)
			{
				return;
			}

			if (subInstance == null)
			{
				throw new DataManagerException("Sub InstanceNotOpen", new object[] { subInstance.InstanceName });
			}
			if (pubInstance == null)
			{
				throw new DataManagerException("Pub InstanceNotOpen", new object[] { pubInstance.InstanceName });
			}

			if (!Instance.IsContextPresent)
			{
				subInstance.BeginTransaction();
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (subInstance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}

			try
			{
				System.Data.IDbCommand inboxCommand;
				System.Data.IDbCommand headersCommand;
				System.Data.IDbCommand idCommand;
				System.Data.IDataReader reader;
				System.Data.IDbDataParameter parameter;
				string dateExpr;
				string pubCompanyId = "";
				ArrayList xmlKeys = new ArrayList();
				ArrayList xmlValues = new ArrayList();
				byte[] xml = null;
				string companyId = "";
				int priority = 0;
				int pubOutBoxId = 0;
				int subInBoxId = 1;

				if (subInstance.DbmsType == DbmsType.SqlServer || subInstance.DbmsType == DbmsType.SqlServerLegacy)
				{
					dateExpr = "GETDATE()";
				}
				else
				{
					dateExpr = "SYSDATE";
				}
				// The three commands are prepared once and reused for every entry. Their
				// parameters are cleared and added again on each pass.
				inboxCommand = subInstance.GetNewCommand("insert into COR_INBOX_ENTRY (C_XML, C_TENANT_ID, C_MESSAGE_PRIORITY, C_CREATED_DATE_TIME) values (?, ?, ?, " + dateExpr + ")");
				headersCommand = subInstance.GetNewCommand("insert into COR_INBOX_HEADERS (C_INBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?,?)");
				idCommand = subInstance.GetNewCommand("select max(C_ID) from COR_INBOX_ENTRY");
				// The table holds outbox entries joined to their headers, one row per header,
				// sorted so rows with the same C_ID are adjacent. The first row of each C_ID group
				// supplies the entry columns. The inner loop below consumes the rest of that group
				// by advancing r, so the outer loop resumes at the next C_ID.
				for (int r = 0; r < dataTable.Rows.Count; r++)
				{
					// Counts the entries written so far, starting at 1. It only decides whether
					// the new inbox id is read from the table or incremented.
					pubOutBoxId ++;

					inboxCommand.Parameters.Clear();
					paramIndex = 0;

				// COR_INBOX_ENTRY
					xml = (byte[]) dataTable.Rows[r]["C_XML"];
					companyId = (string) dataTable.Rows[r]["C_TENANT_ID"].ToString();
					priority = Convert.ToInt32(dataTable.Rows[r]["C_MESSAGE_PRIORITY"]);
					// Holds the publisher's C_ID as text. It is the key the header scan below
					// compares against to find the end of the group.
					pubCompanyId = (string) dataTable.Rows[r]["C_ID"].ToString();

					parameter = subInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Binary);
					parameter.Value = xml;
					parameter.Size = xml.Length;
					inboxCommand.Parameters.Add(parameter);

					parameter = subInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
					parameter.Value = companyId;
					inboxCommand.Parameters.Add(parameter);

					parameter = subInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
					parameter.Value = priority;
					inboxCommand.Parameters.Add(parameter);

					inboxCommand.ExecuteNonQuery();
					// The new inbox id is read back only for the first entry. Later entries assume
					// each insert took the next consecutive C_ID, so the id is incremented locally
					// instead of being queried again.
					if (pubOutBoxId == 1)
					{
						reader = idCommand.ExecuteReader();
						try
						{
							if (reader.Read())
							{
								subInBoxId = Convert.ToInt32(reader[0]);
							}
						}
						finally
						{
							reader.Close();
						}
					}
					else
					{
						// Example: if the first insert got C_ID 120, the next entries take 121,
						// 122 and so on without reading the table again.
						subInBoxId ++;
					}

				// Although the Outbox headers are pivoted out as collated inbox records - don't change them.
					xmlKeys.Clear();
					xmlValues.Clear();
					// Collects header key/value pairs from the rows that follow and share the
					// current C_ID. It stops at the first row with a different C_ID, which relies
					// on the input being grouped by C_ID.
					for (int r1 = r+1; r1 < dataTable.Rows.Count; r1++)
					{
						if ((string) dataTable.Rows[r1]["C_ID"].ToString() != pubCompanyId)
						{
							break;
						}
						r ++;
						// For C_ID values 7, 7, 7, 9, entry 7 takes its columns from the first row
						// and its header pairs from the second and third rows. The scan stops at
						// 9.
						xmlKeys.Add((string)dataTable.Rows[r1]["C_HEADER_KEY"].ToString());
						xmlValues.Add((string)dataTable.Rows[r1]["C_HEADER_VALUE"].ToString());
					}

				// COR_INBOX_HEADERS
					for (int r1 = 0; r1 < xmlKeys.Count; r1++)
					{
						headersCommand.Parameters.Clear();
						paramIndex = 0;

						// Each header row points at subInBoxId, the subscriber's new inbox id, not
						// at the publisher's C_ID.
						parameter = subInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
						parameter.Value = subInBoxId;
						headersCommand.Parameters.Add(parameter);

						parameter = subInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = (string) xmlKeys[r1].ToString();
						headersCommand.Parameters.Add(parameter);

						parameter = subInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = (string) xmlValues[r1].ToString();
						headersCommand.Parameters.Add(parameter);

						headersCommand.ExecuteNonQuery();
					}

				}

			// Tidy up commands
				subInstance.CloseCommand(inboxCommand);
				subInstance.CloseCommand(headersCommand);
				subInstance.CloseCommand(idCommand);
				
				if (!Instance.IsContextPresent)
				{
					subInstance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (!Instance.IsContextPresent)
				{
					subInstance.RollbackTransaction();
				}
				throw ex;
			}
		}


		/// <summary>
		/// Optimisation that was doing per row on outbox entries the system at site calls the Gateway to. Now called for all at end of gateway in-bound processing.
		/// </summary>
		/// <param name="pubInstance"></param>
		/// <param name="dataTable"></param>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void FlagOutboxAsProcessed(Instance pubInstance, DataTable dataTable)
		{
			// An empty table returns before the null check and before any transaction, so nothing
			// is changed.
			if (dataTable.Rows.Count == 0)
			{
				return;
			}

			if (pubInstance == null)
			{
				throw new DataManagerException("Pub InstanceNotOpen", new object[] { pubInstance.InstanceName });
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (pubInstance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}

			try
			{
				if (!Instance.IsContextPresent)
				{
					pubInstance.BeginTransaction();
				}

				// Only rows in the -1 state are changed. Running this again over the same range
				// has no further effect.
				System.Data.IDbCommand command = pubInstance.GetNewCommand("update COR_OUTBOX_ENTRY set C_WAS_PROCESSED = 1 where C_WAS_PROCESSED = -1 AND C_ID between ? and ?");
				System.Data.IDbDataParameter parameter = null;
				// The update range runs from the first row's C_ID to the last row's C_ID. This
				// relies on the table being ordered ascending by C_ID. Any outbox row inside that
				// range still marked -1 is flipped to 1, including rows that are not in the table.
				int startID = Convert.ToInt32(dataTable.Rows[0]["C_ID"]);
				// Example: rows with C_ID 10, 12 and 15 update every row still at -1 whose C_ID is
				// 10 through 15, so 11, 13 and 14 are included.
				int endID = Convert.ToInt32(dataTable.Rows[dataTable.Rows.Count - 1]["C_ID"]);

				command.Parameters.Clear();
				paramIndex = 0;
				parameter = pubInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
				parameter.Value = startID;
				command.Parameters.Add(parameter);
				parameter = pubInstance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
				parameter.Value = endID;
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery();

				pubInstance.CloseCommand(command);

				if (!Instance.IsContextPresent)
				{
					pubInstance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (!Instance.IsContextPresent)
				{
					pubInstance.RollbackTransaction();
				}
				throw ex;
			}

		}

		#endregion

		#region Data

		/// <summary>
		/// Removes one record written by WriteSync. The record must match on every column.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void DeleteSync(string instanceName, string dataspaceName, string tableName, string dataIdentity, string syncCommand, DateTime syncDate)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);

			if (dataspaceName.Length == 0)
			{
				throw new DataManagerException("DataspaceNameInvalid");
			}

			if (tableName.Length == 0)
			{
				throw new DataManagerException("TableNameInvalid");
			}

			if (!Instance.IsContextPresent)
			{
				instance.BeginTransaction();
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}

			try
			{
				// Deletion needs an exact match on every column, including SYNC_DATE down to the
				// stored precision.
				System.Data.IDbCommand command = instance.GetNewCommand("delete from BRIDEVEL_SYNC where DATASPACE_NAME = ? and TABLE_NAME = ? and DATA_IDENTITY = ? and SYNC_COMMAND = ? and  SYNC_DATE = ?");
				System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = dataspaceName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = tableName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				// SQL equality is never true against NULL, so a record that WriteSync stored with
				// a NULL identity or command does not match this statement.
				parameter.Value = dataIdentity;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = syncCommand;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.DateTime);
				parameter.Value = syncDate;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery();
				instance.CloseCommand(command);

				if (!Instance.IsContextPresent)
				{
					instance.CommitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (!Instance.IsContextPresent)
				{
					instance.RollbackTransaction();
				}
				throw ex;
			}
		}
		#endregion

		#region Workflow

		/// <summary>
		/// Returns the stored workflow data for a document and identity, or null when no row
		/// matches or the connection is legacy.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string GetWorkflow(string instanceName, string documentName, string workflowName, string dataIdentity)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			// Legacy connections have no workflow table, so this returns null and the setter does
			// nothing.
			if (instance.IsLegacyConnection)
			{
				return null;
			}

			string result = null;

			// Disposed in the finally block, so the query is released even when Prepare, Execute
			// or Read throws.
			Query query = new Query(instance);
			try
			{
				// TEMPLATE lookups also match the workflow name. For any other identity,
				// workflowName is ignored and the first row for the document and identity is
				// returned.
				if (dataIdentity == "TEMPLATE")
				{
					query.Prepare("select WORKFLOW_DATA from BRIDEVEL.WORKFLOW where DOCUMENT_NAME = ? and WORKFLOW_NAME = ? and DATA_IDENTITY = ?");
					query.Parameters[0] = documentName;
					query.Parameters[1] = workflowName;
					query.Parameters[2] = dataIdentity;
				}
				else
				{
					query.Prepare("select WORKFLOW_DATA from BRIDEVEL.WORKFLOW where DOCUMENT_NAME = ? and DATA_IDENTITY = ?");
					query.Parameters[0] = documentName;
					query.Parameters[1] = dataIdentity;
				}

				query.Execute();
				if (query.Read())
				{
					// Only the first matching row is read. For a non-template identity, the
					// workflow name passed in does not affect which row that is.
					result = query.ToString("WORKFLOW_DATA");
				}
			}
			finally
			{
				query.Dispose();
			}
			return result;
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void SetWorkflow(string instanceName, string documentName, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			// Legacy connections return at once without writing anything, which matches
			// GetWorkflow returning null for them.
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
				return;
			}
			
			System.Data.IDbCommand command;
			System.Data.IDbDataParameter parameter;
			string paramPrefix = instance.IsSqlServerConnection ? "@Param" : "Param";
			
			int paramIndex = 0;

			// Null or empty workflow data means delete. TEMPLATE rows are matched by workflow name
			// as well, while other identities delete every workflow for that document and
			// identity.
			if (workflowData == null || workflowData.Length == 0)
			{
				// Delete
				if (dataIdentity == "TEMPLATE")
				{
					command = instance.GetNewCommand("delete from BRIDEVEL_WORKFLOW where DOCUMENT_NAME = ? and WORKFLOW_NAME = ? and DATA_IDENTITY = ?");
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, documentName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, workflowName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, dataIdentity);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}
				else
				{
					command = instance.GetNewCommand("delete from BRIDEVEL_WORKFLOW where DOCUMENT_NAME = ? and DATA_IDENTITY = ?");
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, documentName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, dataIdentity);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}
			}
			else
			{
				// Delete
				if (dataIdentity != "TEMPLATE")
				{
					paramIndex = 0;
					// For a non-template identity, the other workflows for the same document and
					// identity are deleted first, so only the named one remains after the upsert.
					command = instance.GetNewCommand("delete from BRIDEVEL_WORKFLOW where DOCUMENT_NAME = ? and WORKFLOW_NAME <> ? and DATA_IDENTITY = ?");
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, documentName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, workflowName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, dataIdentity);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}
				
				// Clear any existing actives for Template workflows
				if (active)
				{
					paramIndex = 0;
					// Turns off ACTIVE_FLAG on the other workflows for this document and identity
					// before this one is written as active.
					command = instance.GetNewCommand("update BRIDEVEL_WORKFLOW set ACTIVE_FLAG = 0 where DOCUMENT_NAME = ? and WORKFLOW_NAME <> ? and DATA_IDENTITY = ?");
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, documentName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, workflowName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, dataIdentity);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}

				paramIndex = 0;
				// Parameters bind in SQL order: data, then flag, then document, workflow name and
				// identity.
				command = instance.GetNewCommand("update BRIDEVEL_WORKFLOW set WORKFLOW_DATA = ?, ACTIVE_FLAG = ? where DOCUMENT_NAME = ? and WORKFLOW_NAME = ? and DATA_IDENTITY = ?", true);

				parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.String, workflowData.Length);
				parameter.Value = workflowData;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.Int32);
				// ACTIVE_FLAG is 0 only for an inactive TEMPLATE. Non-template workflows are
				// always stored as active.
				parameter.Value = ((!active && dataIdentity == "TEMPLATE") ? 0 : 1);
				command.Parameters.Add(parameter);
				Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, documentName);
				Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, workflowName);
				Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, dataIdentity);

				int rowCount = command.ExecuteNonQuery();
				instance.CloseCommand(command);

				// Upsert: when the update matched no row, the workflow row is inserted.
				if (rowCount == 0)
				{
					paramIndex = 0;
					// The insert's column order differs from the update's, so here the three keys
					// come first, then the flag, then the data.
					command = instance.GetNewCommand("insert into BRIDEVEL_WORKFLOW (DOCUMENT_NAME, WORKFLOW_NAME, DATA_IDENTITY, ACTIVE_FLAG, WORKFLOW_DATA) values (?, ?, ?, ?, ?)");
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, documentName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, workflowName);
					Dbms.AddStringParameter(instance, command, paramPrefix, ref paramIndex, dataIdentity);
					parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.Int32);
					parameter.Value = (!active && dataIdentity == "TEMPLATE") ? 0 : 1;
					command.Parameters.Add(parameter);
					parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.String, workflowData.Length);
					parameter.Value = workflowData;
					command.Parameters.Add(parameter);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);
				}
			}
		}

		/// <summary>
		/// Inserts one log row and begins no transaction of its own.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void WriteMessageLog(string instanceName, DateTime date, string category, string message)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);

			System.Data.IDbCommand command;
			System.Data.IDbDataParameter parameter;
			string paramPrefix = instance.IsSqlServerConnection ? "@Param" : "Param";

			int paramIndex = 0;
			command = instance.GetNewCommand("insert into BRIDEVEL_MESSAGE_LOG (MESSAGE_USER, MESSAGE_DATE, MESSAGE_CATEGORY, MESSAGE_TEXT) values (?, ?, ?, ?)");

			// MESSAGE_USER is always the instance's logged-in user. The caller cannot choose it.
			parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.String, instance.LocalUserID.Length);
			parameter.Value = instance.LocalUserID;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.DateTime);
			// DateTime.MinValue stands for "not given" and is replaced with the local current
			// time.
			parameter.Value = ((date == DateTime.MinValue) ? DateTime.Now : date);
			command.Parameters.Add(parameter);
			// A null category declares size 0, and the value below is then sent as DBNull.
			parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.String, category == null ? 0 : category.Length);
			// An empty category is stored as NULL.
			parameter.Value = (category == null || category.Length == 0) ? DBNull.Value : (object) category;
			command.Parameters.Add(parameter);
			// The message must not be null, because its .Length is read here before any insert
			// runs.
			parameter = instance.GetNewParameter(paramPrefix + (paramIndex++), System.Data.DbType.String, message.Length);
			parameter.Value = message;
			command.Parameters.Add(parameter);
			command.ExecuteNonQuery();
			instance.CloseCommand(command);
		}

        #endregion

        #region Data

		/// <summary>
		/// Each call creates a new Query on the resolved instance. GetWorkflow shows the usual
		/// handling, where the caller disposes the query when done.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static Bridevel.Data.Query Query(string instanceName)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			return new Bridevel.Data.Query(instance);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static Bridevel.Data.Updater Updater( string instanceName, string dataspaceName, string tableName )
        {
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			
            // The ADMIN connection skips the dataspace and table check, so it can update tables
            // that are not in the metadata.
            if (instanceName != "ADMIN")
            {
                // Dbms.Dataspaces resolves the same name again through GetInstanceInfo before the
                // dataspace and table are looked up.
                Bridevel.Data.Dataspace dataspace = Dbms.Dataspaces(instanceName)[dataspaceName];
                if (dataspace == null)
				{
					throw new DataManagerException("DataspaceNotFound", new object[] {dataspaceName});
				}
                if (dataspace.Tables[tableName] == null)
				{
					throw new DataManagerException("TableNotFound", new object[] {dataspaceName, tableName});
				}
            }

            return new Bridevel.Data.Updater(instance, dataspaceName, tableName);
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
        public static Bridevel.Data.Updater Updater(string instanceName)
        {
			// Unlike the three-argument overload, this one does no dataspace or table check.
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			
			return new Bridevel.Data.Updater(instance);
        }

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void BeginTransaction(string instanceName)
		{
			// The data writers decide about their own transaction only from
			// Instance.IsContextPresent, not from whether this method has begun one.
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			instance.BeginTransaction();
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void CommitTransaction(string instanceName)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			instance.CommitTransaction();
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void RollbackTransaction(string instanceName)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			instance.RollbackTransaction();
		}
        #endregion

        #region DDL

		/// <summary>
		/// Private. Within this class it is called only from EditUser, when the edited user is the
		/// owner and the password has changed.
		/// </summary>
		private static void ChangeOwnerPassword(string instanceName, string oldPassword, string newPassword)
        {
            Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("PasswordModificationNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			// A plain comparison with the instance's stored password, so callers pass the old
			// password in decrypted form, as EditUser does.
			if (instance.Password != oldPassword)
			{
				throw new DataManagerException("AccessDenied");
			}

			// Only the current SQL Server and Oracle connection types support a password change.
			// Any other type is refused with AccessDenied.
			switch (instance.DbmsType)
            {
				case DbmsType.SqlServer:
					// The database-level change is handed to the schema generator built for this
					// instance's connection type.
					SchemaGeneratorForSqlServer sqlServerGenerator = new SchemaGeneratorForSqlServer(instance);
					sqlServerGenerator.ChangeOwnerPassword(oldPassword, newPassword);
					break;
				case DbmsType.Oracle:
					SchemaGeneratorForOracle oracleGenerator = new SchemaGeneratorForOracle(instance);
					oracleGenerator.ChangeOwnerPassword(oldPassword, newPassword);
					break;
				default:
					throw new DataManagerException("AccessDenied");
			}

			// change password of owner instance - as the master Instance object is specific to a specific user
			string qualifiedInstanceName = Dbms.QualifiedInstanceName(instanceName);
			// The instance's stored owner password is updated under the qualified name only after
			// the database change returns without throwing.
			instance.ChangeOwnerPassword(qualifiedInstanceName, newPassword);
		}

		/// <summary>
		/// Provider strings are matched case-sensitively. "SQLOLEDB" and "SQLSERVER" pick the SQL
		/// Server generator, and "ORAOLEDB" and "ORACLE" pick the Oracle one.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void CreateDatabase( string schemaName, string provider, string driver, string dataSource, string ownerUser, string ownerPwd, string adminUser, string adminPwd, SchemaGeneratorEventHandler eventHandler)
		{
			SchemaGenerator generator = null;

			// SQLBASE and unrecognised providers leave the generator null, and
			// CreateDatabaseNotSupported is thrown below.
			switch (provider)
			{
				case "SQLOLEDB" :
				case "SQLSERVER":
					generator = new SchemaGeneratorForSqlServer(schemaName, provider, driver, dataSource, ownerUser, ownerPwd, adminUser, adminPwd);
					break;
				case "ORAOLEDB":
				case "ORACLE":
					generator = new SchemaGeneratorForOracle(schemaName, provider, driver, dataSource, ownerUser, ownerPwd, adminUser, adminPwd);
					break;
				case "SQLBASE":
					generator = null;
					break;
			}

            if (generator != null)
            {
                if (eventHandler != null)
                {
                    // The handler is attached before CreateSchema, so it receives progress from
                    // the start of the run.
                    generator.AddOnProgress(eventHandler);
                }
                generator.CreateSchema();
            }
            else
            {
                throw new DataManagerException("CreateDatabaseNotSupported");
            }
		}

		/// <summary>
		/// Uses the same provider dispatch as CreateDatabase but runs UpdateSchema, and throws
		/// UpdateDatabaseNotSupported for any other provider.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void UpdateDatabase(string schemaName, string provider, string driver, string dataSource, string ownerUser, string ownerPwd, string adminUser, string adminPwd, SchemaGeneratorEventHandler eventHandler)
		{
			SchemaGenerator generator = null;

			switch (provider)
			{
				case "SQLOLEDB" :
				case "SQLSERVER":
					generator = new SchemaGeneratorForSqlServer(schemaName, provider, driver, dataSource, ownerUser, ownerPwd, adminUser, adminPwd);
					break;
				case "ORAOLEDB":
				case "ORACLE":
					generator = new SchemaGeneratorForOracle(schemaName, provider, driver, dataSource, ownerUser, ownerPwd, adminUser, adminPwd);
					break;
				case "SQLBASE":
					generator = null;
					break;
			}

            if (generator != null)
            {
                if (eventHandler != null)
                {
                    generator.AddOnProgress(eventHandler);
                }
                generator.UpdateSchema();
            }
            else
            {
                throw new DataManagerException("UpdateDatabaseNotSupported");
            }
		}

		/// <summary>
		/// Obsolete with error set to true, so any call fails to compile. A call made through
		/// reflection still throws at run time.
		/// </summary>
		[Obsolete("Dbms.RenameDatabase is deprecated", true)]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void RenameDatabase(string oldOwnerUser, string newOwnerUser, string newOwnerPassword, string adminUser, string adminPassword)
		{
			throw new DataManagerException("UnsupportedOperation");
		}

		/// <summary>
		/// Drops the database registered for the owner and then removes its registration. The
		/// connection details come from the open instance if there is one, and otherwise from the
		/// registered info.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void DropDatabase(string ownerUser, string ownerPassword, string adminUser, string adminPassword)
		{
			// The owner user is treated as an instance name and qualified with the current group.
			// With "G1" set, "SALES" becomes "G1:SALES".
			string instanceName = QualifiedInstanceName(ownerUser);

			Instance instance = instances[ instanceName ];
			
			SchemaGenerator generator = null;

			string provider, driver, dataSource, user, password;
			// An open instance supplies its own connection details. Otherwise they come from the
			// registered database info, and an empty provider means the name was never registered.
			if (Dbms.InstanceIsOpen(instanceName))
			{
				provider = instance.Provider;
                driver = instance.Driver;
                dataSource = instance.DataSource;
                user = instance.UserID;
                password = instance.Password;
			}
			else
			{
				Instance.GetDatabaseInfo( instanceName, out provider, out driver, out dataSource, out user, out password );
			}

            if (provider.Length == 0)
            {
                throw new DataManagerException("InstanceNotDefined", new object[] { instanceName });
            }
			
			switch (provider)
			{
				case "SQLOLEDB" :
				case "SQLSERVER":
					generator = new SchemaGeneratorForSqlServer("", provider, driver, dataSource, user, password, adminUser, adminPassword);
					break;
				case "ORAOLEDB":
				case "ORACLE":
					generator = new SchemaGeneratorForOracle("", provider, driver, dataSource, user, password, adminUser, adminPassword);
					break;
				default :
					throw new DataManagerException("UnsupportedOperation");
			}

			// close all instances since DB is going away!
			Dbms.CloseAll();
			
			// The drop runs only after every connection in the table has been closed, including
			// the one being dropped.
			generator.DropDatabase();

			// Unregistered last, so if DropDatabase throws, the registration stays in place.
			Instance.UnregisterDbInfo( instanceName );
		}
		#endregion

		#region User Columns

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void CreateUserColumn(string instanceName, string dataspaceName, string tableName, string columnName, string dataTypeName, int maxLength, int numericPrecision, int numericScale, string rangeLow, string rangeHigh, string rangeList, string defaultValue, string documentation)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			// The owner, or the BRIDEVEL login, may change user columns. Only the current SQL
			// Server and Oracle connections are supported.
			if (!instance.IsOwner && instance.LocalUserID != "BRIDEVEL")
			{
				throw new DataManagerException("AccessDenied");
			}

			SchemaGenerator generator = null;

			if (instance.DbmsType == DbmsType.SqlServer)
			{
				generator = new SchemaGeneratorForSqlServer(instance);
			}
			else if (instance.DbmsType == DbmsType.Oracle)
			{
				generator = new SchemaGeneratorForOracle(instance);
			}
			else
			{
				throw new DataManagerException("ColumnManagementNotSupported");
			}

			// Domain.ToDataType turns the type name text into a data type before the generator
			// receives it.
			generator.CreateUserColumn(dataspaceName, tableName, columnName, Domain.ToDataType(dataTypeName), maxLength, numericPrecision, numericScale, rangeLow, rangeHigh, rangeList, defaultValue, documentation);
		}

		/// <summary>
		/// Uses the same access rule and connection-type dispatch as CreateUserColumn.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void DeleteUserColumn(string instanceName, string dataspaceName, string tableName, string columnName)
		{
            Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (!instance.IsOwner && instance.LocalUserID != "BRIDEVEL")
			{
				throw new DataManagerException("AccessDenied");
			}

			SchemaGenerator generator = null;

			if (instance.DbmsType == DbmsType.SqlServer)
			{
				generator = new SchemaGeneratorForSqlServer(instance);
			}
			else if (instance.DbmsType == DbmsType.Oracle)
			{
				generator = new SchemaGeneratorForOracle(instance);
			}
			else
			{
				throw new DataManagerException("ColumnManagementNotSupported");
			}

			generator.DeleteUserColumn(dataspaceName, tableName, columnName);
		}

		/// <summary>
		/// Only range, default and documentation can change here. The type, length and precision
		/// are not parameters.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static void EditUserColumn(string instanceName, string dataspaceName, string tableName, string columnName, string rangeLow, string rangeHigh, string rangeList, string defaultValue, string documentation)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (!instance.IsOwner && instance.LocalUserID != "BRIDEVEL")
			{
				throw new DataManagerException("AccessDenied");
			}

			SchemaGenerator generator = null;

			if (instance.DbmsType == DbmsType.SqlServer)
			{
				generator = new SchemaGeneratorForSqlServer(instance);
			}
			else if (instance.DbmsType == DbmsType.Oracle)
			{
				generator = new SchemaGeneratorForOracle(instance);
			}
			else
			{
				throw new DataManagerException("ColumnManagementNotSupported");
			}

			generator.EditUserColumn(dataspaceName, tableName, columnName, rangeLow, rangeHigh, rangeList, defaultValue, documentation);
		}

		#endregion

		#region Users

		/// <summary>
		/// Uses the defaults of the full overload: an empty email, single sign-on off, blank
		/// Windows identifiers and an enabled account.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void CreateUser(string instanceName, string userID, string userName, string userPassword, string roleName)
		{
			CreateUser(instanceName, userID, userName, userPassword, roleName, "", false, "","","",false);
		}

		/// <summary>
		/// The same defaults as above, except that the email address is supplied.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void CreateUser(string instanceName, string userID, string userName, string userPassword, string roleName, string emailAddress)
		{
			CreateUser(instanceName, userID, userName, userPassword, roleName, emailAddress, false, "", "", "", false);
		}

		/// <summary>
		/// Only the owner of a non-legacy connection may create users. The role must exist and the
		/// user id must not.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
			PublicKey = "0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
			"579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
			"749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
			"8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void CreateUser(string instanceName, string userID, string userName, string userPassword, string roleName, string emailAddress, bool singleSignOnEnabled, string windowsUserSID, string windowsDomainName, string windowsDomainSID, bool disabled)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("UserManagementNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			// The role is checked before the user, so a bad role reports RoleNotFound even when
			// the user id is already taken.
			Role role = instance.Roles[roleName];
			if (role == null)
			{
				throw new DataManagerException("RoleNotFound", new object[] {roleName});
			}
			
			User user = instance.Users[userID];			
			if (user != null)
			{
				throw new DataManagerException("UserExists", new object[] {userID});
			}

			// The password is checked against the role's rules before any row is written. A
			// failing password leaves nothing behind.
			string encryptedPassword = Bridevel.Data.Instance.Encrypt(userPassword);
			// The User object is built before any insert so the role can check the password
			// against it. Password age starts at 0.
			user = new User(instance, userID, userName, encryptedPassword, roleName, emailAddress, 0, singleSignOnEnabled, windowsUserSID, windowsDomainName, windowsDomainSID, disabled);
			role.VerifyPasswordConformance(user, userPassword, true);
			
			int paramIndex = 0;
			string paramNamePrefix;
            
            if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}
            
            System.Data.IDbCommand command = null;
            System.Data.IDbDataParameter parameter = null;
            
            // The column list and the '?' list are assembled together. When the instance name is
            // "BRIDEVEL", each gains the four single sign-on entries.
            string s = "insert into BRIDEVEL_USER (USER_ID, USER_NAME, USER_PASSWORD, ROLE_NAME, EMAIL_ADDRESS, PASSWORD_CHANGED, PASSWORD_FAILED, ACCOUNT_DISABLED";
            // The single sign-on columns are written only when the instance name is exactly
            // "BRIDEVEL". EditUser also accepts group-qualified ":BRIDEVEL" names.
            if (instance.InstanceName == "BRIDEVEL")
            {
                s += ", SINGLE_SIGN_ON_ENABLED, WINDOWS_USER_SID, WINDOWS_DOMAIN_NAME, WINDOWS_DOMAIN_SID";
            }
            // PASSWORD_CHANGED takes the database's current time through TranslateSysDateTime, and
            // PASSWORD_FAILED starts at 0. The last '?' is ACCOUNT_DISABLED.
            s += ") values (?, ?, ?, ?, ?, " + instance.TranslateSysDateTime() + ", 0, ?";
            if (instance.InstanceName == "BRIDEVEL")
            {
                s += ", ?, ?, ?, ?";
            }
            s += ")";
            
            command = instance.GetNewCommand(s);
            parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
            parameter.Value = userID;
            command.Parameters.Add(parameter);
            parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
            parameter.Value = userName;
            command.Parameters.Add(parameter);
            parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
            parameter.Value = encryptedPassword;
            command.Parameters.Add(parameter);
            parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
            parameter.Value = roleName;
            command.Parameters.Add(parameter);
            parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
            // A null email is stored as NULL, while an empty string is stored as given.
            parameter.Value = emailAddress != null ? (object) emailAddress : DBNull.Value;
            command.Parameters.Add(parameter);
            parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
            parameter.Value = (disabled ? 1 : 0);
            command.Parameters.Add(parameter);
			if (instance.InstanceName == "BRIDEVEL")
			{
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
				parameter.Value = (singleSignOnEnabled ? 1 : 0);
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = windowsUserSID;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = windowsDomainName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = windowsDomainSID;
				command.Parameters.Add(parameter);
			}
			command.ExecuteNonQuery();
			instance.CloseCommand(command);

			paramIndex = 0;
			// Each password set is also recorded in the password log, which role reuse checks can
			// read.
			command = instance.GetNewCommand("insert into BRIDEVEL_PASSWORD_LOG (USER_ID, CHANGE_DATE, USER_PASSWORD) values (?, " + instance.TranslateSysDateTime() + ", ?)");
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
			parameter.Value = userID;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
			parameter.Value = encryptedPassword;
			command.Parameters.Add(parameter);
			command.ExecuteNonQuery();
			instance.CloseCommand(command);

			// The cache is updated last, so it only reflects a user whose rows were written.
			instance.Users.Add(userID, userName, encryptedPassword, roleName, emailAddress, 0, singleSignOnEnabled, windowsUserSID, windowsDomainName, windowsDomainSID, disabled);
		}

		/// <summary>
		/// Passes single sign-on off, blank Windows identifiers and an enabled account. On a
		/// BRIDEVEL instance, editing through this overload therefore clears those columns and
		/// re-enables the account.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void EditUser(string instanceName, string userID, string userName, string userPassword, string roleName, string emailAddress)
		{
			EditUser(instanceName, userID, userName, userPassword, roleName, emailAddress, false, "", "", "", false);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void EditUser(string instanceName, string userID, string userName, string userPassword, string roleName, string emailAddress, bool singleSignOnEnabled, string windowsUserSID, string windowsDomainName, string windowsDomainSID, bool disabled)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("UserManagementNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			Role role = instance.Roles[roleName];
			if (role == null)
			{
				throw new DataManagerException("RoleNotFound", new object[] {roleName});
			}
            User user = instance.Users[userID];
			
			// Editing a user who does not exist creates that user.
			if (user == null)
			{
				// Everything below is skipped for a new user. CreateUser then runs its own checks
				// and writes both the user and password-log rows.
				CreateUser(instanceName, userID, userName, userPassword, roleName, emailAddress, singleSignOnEnabled, windowsUserSID, windowsDomainName, windowsDomainSID, disabled);
			}
			else
			{			
				// Whether the password changed is decided by comparing the new encrypted text with
				// the stored encrypted text.
				string encryptedPassword = Bridevel.Data.Instance.Encrypt(userPassword);
				if (encryptedPassword != user.EncryptedPassword)
				{
					role.VerifyPasswordConformance(user, userPassword, true);
				
					// When the user is the database owner, which is the part of the instance name
					// before ';', the password is also changed at the database level. That happens
					// here, before the row update transaction below.
					string[] fullyQualifiedParts = instanceName.Split(';');
					// The caller's name is split as it was passed, so "SALES;EXCHANGE" gives the
					// owner "SALES".
					if (userID == fullyQualifiedParts[0])
					{
						// The old password passed on is the decrypted stored one, which
						// ChangeOwnerPassword compares with the instance's own password.
						Dbms.ChangeOwnerPassword(instanceName, Bridevel.Data.Instance.Decrypt(user.EncryptedPassword), userPassword);
					}
				}

				string paramNamePrefix;
				int paramIndex = 0;
				if (instance.IsSqlServerConnection)
				{
					paramNamePrefix = "@Param";
				}
				else
				{
					paramNamePrefix = "Param";
				}
				try
				{
					// Kept as it is unless the password changes or the account is re-enabled.
					// Either of those resets the cached age to 0.
					int passwordAge = user.PasswordAge;

					// A group-qualified BRIDEVEL instance also counts for the single sign-on
					// columns.
					bool singleSignOn = instance.InstanceName == "BRIDEVEL" || instance.InstanceName.Contains(":BRIDEVEL");

					// This transaction is begun whatever the ambient context, unlike the data
					// writers, which check IsContextPresent first.
					instance.BeginTransaction();
					System.Data.IDbDataParameter parameter = null;
					System.Data.IDbCommand command;

					string sql = "update BRIDEVEL_USER set USER_NAME = ?, ROLE_NAME = ?, EMAIL_ADDRESS = ?, ACCOUNT_DISABLED = ?";
					if (singleSignOn)
					{
						sql += ", SINGLE_SIGN_ON_ENABLED = ?, WINDOWS_USER_SID = ?, WINDOWS_DOMAIN_NAME = ?, WINDOWS_DOMAIN_SID = ?";
					}
					sql += " where USER_ID = ?";

					command = instance.GetNewCommand(sql);
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
					parameter.Value = userName;
					command.Parameters.Add(parameter);
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
					parameter.Value = roleName;
					command.Parameters.Add(parameter);
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
					parameter.Value = emailAddress;
					command.Parameters.Add(parameter);
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
					parameter.Value = (disabled ? 1 : 0);
					command.Parameters.Add(parameter);
					if (singleSignOn)
					{
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
						parameter.Value = (singleSignOnEnabled ? 1 : 0);
						command.Parameters.Add(parameter);
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = windowsUserSID;
						command.Parameters.Add(parameter);
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = windowsDomainName;
						command.Parameters.Add(parameter);
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = windowsDomainSID;
						command.Parameters.Add(parameter);
					}
					parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
					parameter.Value = userID;
					command.Parameters.Add(parameter);
					command.ExecuteNonQuery();
					instance.CloseCommand(command);

					if (encryptedPassword != user.EncryptedPassword)
					{
						paramIndex = 0;
						// A new password also clears the failure count and stamps PASSWORD_CHANGED
						// with the database's current time.
						command = instance.GetNewCommand("update BRIDEVEL_USER set USER_PASSWORD = ?, PASSWORD_FAILED = 0, PASSWORD_CHANGED = " + instance.TranslateSysDateTime() + " where USER_ID = ?");
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = encryptedPassword;
						command.Parameters.Add(parameter);
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = userID;
						command.Parameters.Add(parameter);
						command.ExecuteNonQuery();
						instance.CloseCommand(command);

						paramIndex = 0;
						command = instance.GetNewCommand("insert into BRIDEVEL_PASSWORD_LOG (USER_ID, CHANGE_DATE, USER_PASSWORD) values (?, " + instance.TranslateSysDateTime() + ", ?)");
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = userID;
						command.Parameters.Add(parameter);
						parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
						parameter.Value = encryptedPassword;
						command.Parameters.Add(parameter);
						command.ExecuteNonQuery();
						instance.CloseCommand(command);

						passwordAge = 0;
					}
					else
					{
						// Re-enabling a disabled account resets the failure count, so the account
						// is not locked again on its next failed login.
						if (user.AccountDisabled && !disabled)
						{
							// need to restore failed count to zero
							paramIndex = 0;
							command = instance.GetNewCommand("update BRIDEVEL_USER set PASSWORD_FAILED = 0 where USER_ID = ?");
							parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
							parameter.Value = userID;
							command.Parameters.Add(parameter);
							command.ExecuteNonQuery();
							instance.CloseCommand(command);

							passwordAge = 0;
						}
					}
					instance.CommitTransaction();

					// The cached user is replaced with the new values and the recalculated
					// password age.
					instance.Users.Remove(userID);
					instance.Users.Add(userID, userName, encryptedPassword, roleName, emailAddress, passwordAge, singleSignOnEnabled, windowsUserSID, windowsDomainName, windowsDomainSID, disabled);
				}
				catch
				{
					instance.RollbackTransaction();
					throw;
				}
			}
		}

		/// <summary>
		/// Only the owner of a non-legacy connection can delete users, and never the user it is
		/// logged in as.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void DeleteUser(string instanceName, string userID)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("UserManagementNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			
			// The user currently logged in cannot delete their own account.
			if (userID == instance.LocalUserID)
			{
				throw new DataManagerException("UserDeleteNotAllowed");
			}				
			
			Users users = instance.Users;
			// Existence is checked against the cached Users collection, not by querying the table.
			if (users[userID] == null)
			{
				throw new DataManagerException("UserNotFound",new object[] {userID,instance.InstanceName});
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}
			
			System.Data.IDbCommand command = instance.GetNewCommand("delete from BRIDEVEL_USER where USER_ID = ?");
			System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
			parameter.Value = userID;
			command.Parameters.Add(parameter);
			command.ExecuteNonQuery();
			instance.CloseCommand(command);

			// The cache entry is removed only after the delete statement returns without throwing.
			users.Remove(userID);
		}
		#endregion

		#region Roles

		/// <summary>
		/// Creates a role with every password policy value set to 0.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void CreateRole(string instanceName, string roleName, string dummyPassword)
		{
			CreateRole(instanceName, roleName, 0, 0, false, 0, 0, 0);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void CreateRole(string instanceName, string roleName, int passwordAlphasLength, int passwordNumbersLength, bool passwordSimilarityNotAllowed, int passwordChangeInterval, int passwordReuseInterval, int passwordFailuresAllowed)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("UserManagementNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			
			Roles roles = instance.Roles;
			if (roles[roleName] != null)
			{
				throw new DataManagerException("RoleExists",new object[] {roleName});
			}				

			// Password policy values are clamped rather than rejected. Lengths are held to 0..10,
			// intervals to 0..500 and failures to 0..20, so 15 becomes 10 and -3 becomes 0.
			passwordAlphasLength = System.Math.Max(0, System.Math.Min(passwordAlphasLength, 10));
			passwordNumbersLength = System.Math.Max(0, System.Math.Min(passwordNumbersLength, 10));
			passwordChangeInterval = System.Math.Max(0, System.Math.Min(passwordChangeInterval, 500));
			passwordReuseInterval = System.Math.Max(0, System.Math.Min(passwordReuseInterval, 500));
			passwordFailuresAllowed = System.Math.Max(0, System.Math.Min(passwordFailuresAllowed, 20));

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}
			
			// The role insert runs in its own transaction, begun whatever the ambient context.
			instance.BeginTransaction();
			try
			{
			System.Data.IDbCommand command = instance.GetNewCommand("insert into BRIDEVEL_ROLE (ROLE_NAME, PASSWORD_ALENGTH, PASSWORD_NLENGTH, PASSWORD_SIM, PASSWORD_INTERVAL, PASSWORD_REUSE, PASSWORD_FAILS) values (?, ?, ?, ?, ?, ?, ?)");
			System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
			parameter.Value = roleName;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordAlphasLength;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordNumbersLength;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = (passwordSimilarityNotAllowed ? 1 : 0);
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordChangeInterval;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordReuseInterval;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordFailuresAllowed;
			command.Parameters.Add(parameter);
			command.ExecuteNonQuery();
			instance.CloseCommand(command);
			instance.CommitTransaction();
			}
			catch
			{
				instance.RollbackTransaction();
				throw;
			}
			
			// The role is added to the cache with the clamped values, and only after the commit.
			roles.Add(roleName, passwordAlphasLength, passwordNumbersLength, passwordSimilarityNotAllowed, passwordChangeInterval, passwordReuseInterval, passwordFailuresAllowed);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void EditRole(string instanceName, string roleName, int passwordAlphasLength, int passwordNumbersLength, bool passwordSimilarityNotAllowed, int passwordChangeInterval, int passwordReuseInterval, int passwordFailuresAllowed)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("UserManagementNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			
			Roles roles = instance.Roles;
			if (roles[roleName] == null)
			{
				throw new DataManagerException("RoleNotFound",new object[] {roleName});
			}				

			// Uses the same clamping as CreateRole, so stored and cached policies always stay
			// within range.
			passwordAlphasLength = System.Math.Max(0, System.Math.Min(passwordAlphasLength, 10));
			passwordNumbersLength = System.Math.Max(0, System.Math.Min(passwordNumbersLength, 10));
			passwordChangeInterval = System.Math.Max(0, System.Math.Min(passwordChangeInterval, 500));
			passwordReuseInterval = System.Math.Max(0, System.Math.Min(passwordReuseInterval, 500));
			passwordFailuresAllowed = System.Math.Max(0, System.Math.Min(passwordFailuresAllowed, 20));

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}
			
			instance.BeginTransaction();
			try
			{
			// ROLE_NAME is bound last, to match its position in the WHERE clause after the six SET
			// values.
			System.Data.IDbCommand command = instance.GetNewCommand("update BRIDEVEL_ROLE set PASSWORD_ALENGTH = ?, PASSWORD_NLENGTH = ?, PASSWORD_SIM = ?, PASSWORD_INTERVAL = ?, PASSWORD_REUSE = ?, PASSWORD_FAILS = ? where ROLE_NAME = ?");
			System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordAlphasLength;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordNumbersLength;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = (passwordSimilarityNotAllowed ? 1 : 0);
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordChangeInterval;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordReuseInterval;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.Int32);
			parameter.Value = passwordFailuresAllowed;
			command.Parameters.Add(parameter);
			parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
			parameter.Value = roleName;
			command.Parameters.Add(parameter);
			command.ExecuteNonQuery();
			instance.CloseCommand(command);
			instance.CommitTransaction();
			}
			catch
			{
				instance.RollbackTransaction();
				throw;
			}
			
			// The cache entry is replaced only after the commit, so a failed update leaves the
			// cached role unchanged.
			roles.Remove(roleName);
			roles.Add(roleName, passwordAlphasLength, passwordNumbersLength, passwordSimilarityNotAllowed, passwordChangeInterval, passwordReuseInterval, passwordFailuresAllowed);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static void DeleteRole(string instanceName, string roleName)
		{
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			if (instance.IsLegacyConnection)
			{
					throw new DataManagerException("UserManagementNotSupported");
			}

			if (!instance.IsOwner)
			{
				throw new DataManagerException("AccessDenied");
			}
			
			Roles roles = instance.Roles;
			if (roles[roleName] == null)
			{
				throw new DataManagerException("RoleNotFound",new object[] {roleName});
			}

			int paramIndex = 0;
			string paramNamePrefix;
			if (instance.IsSqlServerConnection)
			{
				paramNamePrefix = "@Param";
			}
			else
			{
				paramNamePrefix = "Param";
			}
			
			string userCount = "0";
			paramIndex = 0;
			// The user count is taken before the delete's transaction begins, as a separate read.
			System.Data.IDbCommand command = instance.GetNewCommand("select count(*) from BRIDEVEL_USER where ROLE_NAME = ?");
			System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
			parameter.Value = roleName;
			command.Parameters.Add(parameter);
			System.Data.IDataReader reader = command.ExecuteReader();
			if (reader.Read())
			{
				// The count is read as text and then parsed, so whatever numeric type the provider
				// returns for count(*) converts the same way.
				userCount = reader[0].ToString();
			}
			reader.Close();
			// A role still assigned to any user cannot be deleted.
			if (userCount.Length > 0 && (Convert.ToInt32(userCount) > 0))
			{
				throw new DataManagerException("CannotDeleteRole",new object[] {roleName});
			}
			instance.CloseCommand(command);

			try
			{
				instance.BeginTransaction();
				paramIndex = 0;
				command = instance.GetNewCommand("delete from BRIDEVEL_ROLE where ROLE_NAME = ?");
				parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, 255);
				parameter.Value = roleName;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery();
				instance.CloseCommand(command);
				instance.CommitTransaction();
			}
			catch
			{
				instance.RollbackTransaction();
				throw;
			}

			roles.Remove(roleName);
		}
		#endregion

		#region Internal services

		/// <summary>Not to be called by DataEngines - internal Data function</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static string TranslateTableName(string instanceName, string dataspaceName, string tableName)
		{
			// Passes the dataspace and table pair to the instance's own translation and returns
			// its result unchanged.
			Instance instance = Dbms.GetInstanceInfo(instanceName);
			return instance.TranslateTableName(dataspaceName, tableName);
		}

		/// <summary>
		/// Both versions must be valid before they are compared. The result is SchemaParser's
		/// ordering of the two.
		/// </summary>
		public static int CompareDataspaceVersions(string version1, string version2)
		{
			if (!SchemaParser.IsValidVersion(version1))
			{
				throw new DataManagerException("VersionInvalid", new object[] {version1});
			}
			if (!SchemaParser.IsValidVersion(version2))
			{
				throw new DataManagerException("VersionInvalid", new object[] {version2});
			}
			return SchemaParser.CompareVersion(version1, version2);
		}

		#region Hashtable approach

		/// <summary>
		/// Loaded on the first CreateObject call and not reloaded after that. It maps a class name
		/// to text of the form "Class" or "Class,Library".
		/// </summary>
		static Hashtable classRedirection = null;

		/// <summary>Not to be called by DataEngines - internal Data function</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static object CreateObject(string className, object[] constructionArgs)
		{
			// Example: "Bridevel.Sales.Orders.Invoice" gives type "SALES" and library
			// "SalesOrders". "Bridevel.Shared.X" gives type "BRIDEVEL" and a fixed library name. A
			// name not starting with "Bridevel" leaves both empty. A bare "Bridevel" has no second
			// part and throws IndexOutOfRangeException.
			string libraryName = String.Empty;
			string instanceType = String.Empty;
			string[] nameParts = className.Split('.');
			if (nameParts[0] == "Bridevel")
			{
				if (nameParts[1] == "Shared")
				{
                    instanceType = "BRIDEVEL";
					libraryName = "AlviRio";
				}
				else
				{
					instanceType = nameParts[1].ToUpper();
					for (int count = 1; count < nameParts.Length-1; count ++)
					{
						libraryName += nameParts[count];	// assume use standard convention
					}
				}
			}

			return CreateObject(className, libraryName, instanceType, constructionArgs);
		}

		/// <summary>Not to be called by DataEngines - internal Data function</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static object CreateObject(string className, string libraryName, object[] constructionArgs)
		{
			// The caller supplies the library, and the instance type comes from the second name
			// part, as in the one-argument overload.
			string instanceType = String.Empty;
			string[] nameParts = className.Split('.');
			if (nameParts[0] == "Bridevel")
			{
				if (nameParts[1] == "Shared")
				{
					instanceType = "BRIDEVEL";
				}
				else
				{
					instanceType = nameParts[1].ToUpper();
				}
			}

			return CreateObject(className, libraryName, instanceType, constructionArgs);
		}

		/// <summary>Not to be called by DataEngines - internal Data function</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static object CreateObject(string className, string libraryName, string instanceType, object[] constructionArgs)
		{

			// Load redirection table if it exists
			if (classRedirection == null)
			{
				// The table is assigned before the file is read. Even when there is no file or it
				// fails to parse, the table stays non-null and loading is not tried again.
				classRedirection = new Hashtable();
				
				// Class.config is looked for in the startup directory first, and then in the fixed
				// common folder.
				string redirectionFile = System.IO.Path.Combine(Instance.StartupDirectory, "Class.config");

				if (!File.Exists(redirectionFile))
				{
					redirectionFile = System.IO.Path.Combine(@"c:\VISUAL Development\Common\Files", "Class.config");
				}

				if (File.Exists(redirectionFile))
				{
					try
					{
						// Any error while reading or parsing is swallowed by the empty catch, and
						// the table keeps whatever entries were added before the error.
						System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                        System.Xml.XmlTextReader textReader = new System.Xml.XmlTextReader(redirectionFile);
                        doc.Load(textReader);
                        textReader.Close();
						// Only Redirect children of a root element named Configuration are read,
						// each taking its From and To attributes.
						if (doc.DocumentElement.Name == "Configuration")
						{
							foreach (System.Xml.XmlElement element in doc.DocumentElement)
							{
								if (element.Name == "Redirect")
								{
									string from = element.GetAttribute("From");
									string to = element.GetAttribute("To");
									// Hashtable.Add throws on a repeated From value. The catch
									// below then leaves the table with only the entries added
									// before the duplicate.
									classRedirection.Add(from, to);
								}
							}
						}
					}
					catch (Exception)
					{
					}
				}
			}

			// Class redirection, if it exists
			string redirection = classRedirection[className] as string;
			// A missing class name and an empty To value both leave the class and library as they
			// were passed in.
			if (redirection != null && redirection.Length > 0)
			{
				// A "To" value has the form "Class,Library". Without a library part, the library
				// is built from the class name's middle segments, using the same rule as the
				// two-argument overload.
				string[] redirectionParts = redirection.Split(',');
				libraryName = string.Empty;
				// The class name is replaced before the library is derived, so the fallback
				// library below comes from the redirected name.
				className = redirectionParts[0];
				if (redirectionParts.Length == 2)
				{
					libraryName = redirectionParts[1];
				}
				else
				{
					redirectionParts = className.Split('.');
					for (int count = 1; count < redirectionParts.Length-1; count ++)
					{
						libraryName += redirectionParts[count];	// assume use standard convention
					}
				}
			}
				
			// Types already resolvable through normal binding are used directly. Searching the
			// candidate paths is only a fallback.
			Type theType = Type.GetType(className + "," + libraryName, false, true);

			// Type.GetType was called with throwOnError false and ignoreCase true, so a type that
			// cannot be bound gives null here rather than an exception.
			if (theType != null)
			{
				// The constructor is chosen from the runtime types of constructionArgs.
				return Activator.CreateInstance(theType, constructionArgs);
			}

			Assembly assembly = Bridevel.Data.Dbms.LoadAssembly(libraryName, instanceType);

			BindingFlags bindingFlags = BindingFlags.CreateInstance;
			// Assembly.CreateInstance ignores case here and returns null when the assembly has no
			// such type, which becomes CannotFindClass below.
			object theObject = assembly.CreateInstance(className, true, bindingFlags, null, constructionArgs, null, null);
			if (theObject == null)
			{
				throw new DataManagerException("CannotFindClass", new object[] {className,libraryName});
			}
			return theObject;
		}

		/// <summary>Not to be called by DataEngines - internal Data function</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Assembly LoadAssembly(string libraryName)
		{
			// get instance type
			int pos = 0;
			// libraryName must not be empty, because the loop reads its first character
			// unconditionally.
			string instanceType = string.Empty;
			// The instance type is the leading character plus the lowercase characters that follow
			// it, so "SalesOrders" gives "Sales".
			do
			{
				instanceType += libraryName[pos++].ToString();
			}
			while (pos < libraryName.Length && Char.IsLower(libraryName[pos]));
			
			return Bridevel.Data.Dbms.LoadAssembly(libraryName, instanceType);
		}

		/// <summary>Not to be called by DataEngines - internal Data function</summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public static Assembly LoadAssembly(string libraryName, string instanceType)
		{
			// The search goes in order: assemblies already loaded, matched by simple name; the
			// startup folder; the development Debug, Release and common folders; and finally a
			// LoadFrom on the startup path.
			Assembly assembly = null;
			string filename;
			
			// The BRIDEVEL library is loaded from an .exe, and every other library from a .dll.
			if (libraryName.ToUpper() == "BRIDEVEL")
			{
				filename = libraryName + ".exe";
			}
			else
			{
				filename = libraryName + ".dll";
			}

			// is it already loaded ?
			if (assembly == null)
			{
				// The name comparison ignores case, so "salesorders" finds an already loaded
				// "SalesOrders".
				foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies())
				{       
					if (String.Compare(item.GetName().Name, libraryName, true) == 0)
					{
						assembly = item;
						break;
					}
				} 
			}

			// is it in the startup directory ?
			if (assembly == null)
			{
				string name = System.IO.Path.Combine(Instance.StartupDirectory, filename);
				if (File.Exists(name))
				{
					assembly = Assembly.LoadFrom(name);
				}
			}

			// is it the development environment ?
			if (assembly == null)
			{
				// The development paths are built from the instance type and library name, and the
				// Debug build is tried before the Release build.
				string name = @"C:\VISUAL Development\" + instanceType + "\\" + libraryName + @"\bin\x86\Debug\" + filename;
				if (File.Exists(name))
				{
					assembly = Assembly.LoadFrom(name);
				}
			}

			if (assembly == null)
			{
				string name = @"C:\VISUAL Development\" + instanceType + "\\" + libraryName + @"\bin\x86\Release\" + filename;
				if (File.Exists(name))
				{
					assembly = Assembly.LoadFrom(name);
				}
			}

			// is it the common development environment ?
			if (assembly == null)
			{
				string name = @"C:\VISUAL Development\Common\Files\" + filename;
				if (File.Exists(name))
				{
					assembly = Assembly.LoadFrom(name);
				}
			}

			// is it in the startup directory ?
			if (assembly == null)
			{
				// Assembly.LoadFrom throws when the file is absent, so a library missing from
				// every location surfaces as that exception.
				assembly = Assembly.LoadFrom(System.IO.Path.Combine(Instance.StartupDirectory, filename));
			}
			
			if (assembly == null)
			{
				throw new DataManagerException("CannotFindLibrary", new object[] {filename});
			}

			return assembly;
		}
		#endregion

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string EncryptString(string inputString)
		{
			// These three are thin wrappers over Instance's encryption, gated by the same link
			// demand. OpenLocalSSO uses DecryptString to turn the owner password from
			// ValidateVESSO into a usable one.
			return Bridevel.Data.Instance.Encrypt(inputString);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string GetSingleSignOnUserPassword(Bridevel.Data.Instance instance, string userName, string userSID, string domainName, string domainSID)
		{
			// Passes all arguments through unchanged to Instance.GetSingleSignOnUserPassword.
			return Bridevel.Data.Instance.GetSingleSignOnUserPassword(instance, userName, userSID, domainName, domainSID);
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand,
            PublicKey="0024000004800000940000000602000000240000525341310004000001000100b1647d7cc1150edf" +
            "579f4807669b86942324296019b60a69f4dc73d62a3b44194a0c5f4953693e959272dbc4b9f8d68a06b0dd573af" +
            "749a825007f8db491737fc2e0dd4ece2b81643c4624076cb3584e2dd56a36d6bf2ced7c0c7b0fe1f03b027bb5a2" +
            "8e5cc5b1cf65e8f9b288803ef96478763acd80166453b16a4435ea5dcf")]
		public static string DecryptString(string encryptedString)
		{
			// The reverse of EncryptString. CreateUser and EditUser store only the encrypted form
			// that Instance.Encrypt produces.
			return Bridevel.Data.Instance.Decrypt(encryptedString);
		}
        #endregion

		#region Internal

		/// <summary>
		/// Null until it is set. QualifiedInstanceName reads it, and SetInstanceGroupName writes it
		/// under the class lock.
		/// </summary>
		static string instanceGroupName = null;

		/// <summary>
		/// Turns a caller's instance name into the key used in the instances table. An empty name
		/// and "ADMIN" both map to "ADMIN". A name with a ':' after the first character is taken as
		/// already qualified. Any other name gets the current group as a prefix, so with group "G1"
		/// the name "SALES" becomes "G1:SALES". With no group set, the name is used unchanged.
		/// </summary>
		private static string QualifiedInstanceName(string instanceName)
        {
            if (instanceName == "" || instanceName == "ADMIN")
            {
                return "ADMIN";
            }
            else if (instanceName.IndexOf(':') > 0)
            {
                // A ':' at index 0, as in ":SALES", does not count, so such a name still gets the
                // group prefix.
                return instanceName;
            }
            else
            {
                if (Dbms.instanceGroupName == null || Dbms.instanceGroupName.Length == 0)
                {
                    return instanceName;
                }
                else
                {
                    return Dbms.instanceGroupName + ":" + instanceName;
                }
            }
        }

		private static string ParamNamePrefix(Instance instance)
		{
			// Gives the same prefix as the inline checks in the other methods: "@Param" for SQL
			// Server connections and "Param" otherwise.
			return instance.IsSqlServerConnection ? "@Param" : "Param";
		}

		/// <summary>
		/// A null value is sent as an empty string. The declared size is at least 255, and longer
		/// values get their full length.
		/// </summary>
		private static void AddStringParameter(Instance instance, System.Data.IDbCommand command, string paramNamePrefix, ref int paramIndex, string value)
		{
			string parameterValue = value ?? String.Empty;
			// Names run Param0, Param1 and so on (@Param0 on SQL Server). The ref index lets
			// successive calls continue the sequence in '?' order.
			System.Data.IDbDataParameter parameter = instance.GetNewParameter(paramNamePrefix + (paramIndex++), System.Data.DbType.String, System.Math.Max(255, parameterValue.Length));
			parameter.Value = parameterValue;
			command.Parameters.Add(parameter);
		}

        /// <summary>
        /// Every open connection is keyed by its qualified name. Access is guarded by locking
        /// typeof(Dbms).
        /// </summary>
        static Instances instances = new Instances();
        #endregion
    }
}
