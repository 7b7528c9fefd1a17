using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using System.Text;

namespace Bridevel.Data
{
	#region Users

	/// <summary>
	/// A collection of User objects.
	/// </summary>
	/// <seealso cref="Bridevel.Data.User"/>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class Users : IEnumerable
	{
		/// <summary>
		/// An element enumerator.
		/// </summary>
		public class UserEnumerator: IEnumerator
		{
			private IEnumerator enumerator;

			public UserEnumerator (IEnumerator enumerator) { this.enumerator = enumerator; }

			/// <summary>
			/// Enumeration yields the User values, not the DictionaryEntry pairs of the underlying
			/// SortedList.
			/// </summary>
			public Object Current { get { return ((DictionaryEntry) enumerator.Current).Value; } }
			public Boolean MoveNext () { return enumerator.MoveNext (); }

			public void Reset () { enumerator.Reset (); }
		}

		private Instance instance;
		/// <summary>
		/// Users are kept sorted by userID, so the integer indexer and the enumerator both follow
		/// key order, not insertion order.
		/// </summary>
		private SortedList userCollection = new SortedList ();

		public Users(Instance instance) { this.instance = instance; }

		public void Remove (string userID)
		{
			// Removing an ID that is not present does nothing.
			userCollection.Remove(userID);
		}

		/// <summary>
		/// The number of Users in this collection.
		/// </summary>
		/// <value>
		/// The number of User elements in the collection.
		/// </value>
		public Int32 Count { get { return userCollection.Count; } }

		/// <summary>
		/// Returns a new element enumerator.
		/// </summary>
		/// <returns>
		/// A new UserEnumerator.
		/// </returns>
		/// <seealso cref="Bridevel.Data.Users.UserEnumerator"/>
		public IEnumerator GetEnumerator () { return new UserEnumerator (userCollection.GetEnumerator ()); }

		/// <summary>
		/// Adds a new User to the collection.
		/// </summary>
		/// <param name="userID">The identifier of the new User.</param>
		/// <param name="userName">The name of the new User.</param>
		/// <param name="encryptedPassword">The encrypted password of the new User.</param>
		/// <param name="roleName">The name of the role to which the new user role is assigned.</param>
		/// <param name="emailAddress">The email address of the new User.</param>
		/// <param name="passwordAge">The password age (days) of the new User.</param>
		/// <param name="singleSignOnEnabled">Type of login (true=Single Sign On, false= normal).</param>
		/// <param name="windowsUserSID">User Security identifier</param>
		/// <param name="windowsDomainName">Windows domain name</param>
		/// <param name="windowsDomainSID">Domain Security identifier</param>
		/// <param name="disabled">Type of login (true=Disabled, false= Normal).</param>
		/// <returns>
		/// The new User.
		/// </returns>
		/// <seealso cref="Bridevel.Data.User"/>
		public User Add (String userID
							, String userName
							, String encryptedPassword
							, String roleName
							, String emailAddress
							, Int32 passwordAge
							, Boolean singleSignOnEnabled
							, String windowsUserSID
							, String windowsDomainName
							, String windowsDomainSID
							, Boolean disabled)
		{
			User user = new User(instance
								, userID
								, userName
								, encryptedPassword
								, roleName
								, emailAddress
								, passwordAge
								, singleSignOnEnabled
								, windowsUserSID
								, windowsDomainName
								, windowsDomainSID
								, disabled);
			// SortedList.Add throws ArgumentException for a userID already present and
			// ArgumentNullException for a null one. In both cases the User built above is
			// discarded.
			userCollection.Add (userID, user);
			return user;
		}

		/// <summary>
		/// The indexed User Element (with key).
		/// </summary>
		/// <param name="userID">The identifier of the User.</param>
		/// <value>
		/// The indexed User element.
		/// </value>
		/// <seealso cref="Bridevel.Data.User"/>
		public User this[String userID] { get { return (User) userCollection[userID]; } }

		/// <summary>
		/// The indexed User element (with index).
		/// </summary>
		/// <param name="index">The index of the User.</param>
		/// <value>
		/// The indexed User element.
		/// </value>
		/// <seealso cref="Bridevel.Data.User"/>
		public User this[Int32 Index] { get { return (User) userCollection.GetByIndex (Index); } }

		public Instance	Instance { get { return instance; } }
	}

	/// <summary>
	/// Represents a user password and role name in the BRIDEVEL_USER table.
	/// This table is used to validate login users.
	/// </summary>
	/// <seealso cref="Bridevel.Data.Users"/>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class User
	{
		private Instance instance;
		private String	userID;
		private String	userName;
		private String	encryptedPassword;
		private String	roleName;
		private String	emailAddress;
		private Int32 passwordAge;
		private Boolean	disabled;
		private Boolean	singleSignOnEnabled;
		private String	windowsUserSID;
		private String	windowsDomainName;
		private String	windowsDomainSID;

		public User(Instance instance
					, String userID
					, String userName
					, String encryptedPassword
					, String roleName
					, String emailAddress
					, Int32 passwordAge
					, Boolean singleSignOnEnabled
					, String windowsUserSID
					, String windowsDomainName
					, String windowsDomainSID
					, Boolean disabled)
		{
			this.instance = instance;
			this.userID = userID;
			this.userName = userName;
			this.encryptedPassword = encryptedPassword;
			this.roleName = roleName;
			this.emailAddress = emailAddress;
			this.passwordAge = passwordAge;
			this.singleSignOnEnabled = singleSignOnEnabled;
			this.windowsUserSID = windowsUserSID;
			this.windowsDomainName = windowsDomainName;
			this.windowsDomainSID = windowsDomainSID;
			this.disabled = disabled;
		}
		/// <summary>
		/// The unique user identifier.
		/// </summary>
		/// <value>
		/// The unique identifier of the User object.
		/// </value>
		public String UserID { get { return userID; } }

		/// <summary>
		/// Descriptive user name.
		/// </summary>
		public String UserName { get { return userName; } }

		/// <summary>
		/// The user password.
		/// </summary>
		/// <value>
		/// The encrypted password of the User object.
		/// </value>
		public String	EncryptedPassword { get { return encryptedPassword; } }

		/// <summary>
		/// The name of the BRIDEVEL_ROLE assigned to this user.
		/// </summary>
		/// <value>
		/// Full text string.
		/// </value>
		public String RoleName { get { return roleName; } }

		/// <summary>
		/// The email address assigned to this user.
		/// </summary>
		/// <value>
		/// Full text string.
		/// </value>
		public String EmailAddress { get { return emailAddress; } }

		/// <summary>
		/// The Password Age (days) assigned to this user.
		/// </summary>
		/// <value>
		/// Numeric.
		/// </value>
		public Int32 PasswordAge { get { return passwordAge; } }

		/// <summary>
		/// Determine if this user account is disabled.
		/// </summary>
		public Boolean AccountDisabled { get { return disabled; } }

		/// <summary>
		/// Determine whether single signon is enabled for this user.
		/// </summary>
		public Boolean SingleSignOnEnabled { get { return singleSignOnEnabled; } }

		/// <summary>
		/// The users unique Windows Security id.
		/// </summary>
		/// <value>
		/// The unique Windows Security identifier of the User object.
		/// </value>
		public String WindowsUserSID { get { return windowsUserSID; } }

		/// <summary>
		/// The optional domain component of the windows logon.
		/// </summary>
		/// <value>
		/// Full text string.
		/// </value>
		public String WindowsDomainName { get { return windowsDomainName; } }

		/// <summary>
		/// The unique Windows Security id of the domain component of the windows logon.
		/// </summary>
		/// <value>
		/// The unique identifier of the User object.
		/// </value>
		public String WindowsDomainSID { get { return windowsDomainSID; } }

		/// <summary>
		/// User specific environment settings as "key=value" pairs delimited by spaces.
		/// EXAMPLE:
		///		PAGE_SIZE=mydialog,currenthotdisplay,currenthotqueue,pol70550,laborhistory,weekendhistory,10
		///		SERIES=inventory,test,10
		/// </summary>
		public String Environment
		{
			// Every read queries the database. The value is not cached on this object.
			get
			{
				String environment = String.Empty;
				// SQL Server parameters are named "@Param0", "@Param1", ... and other providers
				// get "Param0", .... The statement itself uses positional "?" markers.
				string tmpPrefix = (instance.IsSqlServerConnection) ? "@Param" : "Param";
				IDbCommand command	= instance.GetNewCommand ("select ENVIRONMENT from BRIDEVEL_USER where USER_ID = ?");
				IDbDataParameter parameter = instance.GetNewParameter(tmpPrefix + 0, DbType.String, 255);
				parameter.Value = userID;
				command.Parameters.Add(parameter);
				IDataReader dataReader = command.ExecuteReader ();
				// With no matching row the result is String.Empty. A DBNull column also becomes
				// String.Empty through ToString.
				if (dataReader.Read ())
					environment = dataReader[0].ToString ();
				// The reader is closed before the command is handed back to the instance.
				dataReader.Close ();
				instance.CloseCommand (command);
				return environment;
			}
		}

		public Instance	Instance { get { return instance; } }

		/// <summary>
		/// Determine if a raw password string is compatible with this User.
		/// </summary>
		public Boolean VerifyPassword (String password)
		{
			// Every call blocks the calling thread for 3000 ms before comparing, so each
			// verification costs at least three seconds whether or not it succeeds.
			Thread.Sleep((int)TimeSpan.FromSeconds(3).TotalMilliseconds);
			// The comparison is between encrypted forms. The raw password is never compared with
			// the stored value.
			return (encryptedPassword == Instance.Encrypt(password));
		}

		/// <summary>
		/// Change the password in the BRIDEVEL_USER table for this user if the oldPassword provides a match.
		/// </summary>
		public void ChangePassword (String oldPassword, String newPassword)
		{
			// A null password is stored and compared as the empty string rather than being passed
			// to Encrypt.
			string encryptedOldPassword = (oldPassword == null) ? string.Empty : Instance.Encrypt(oldPassword);
			string encryptedNewPassword = (newPassword == null) ? string.Empty : Instance.Encrypt(newPassword);

			// The owner may change any password without supplying the old one. Everyone else must
			// match the stored encrypted password.
			if (!this.Instance.IsOwner)
			{
				if (encryptedPassword != encryptedOldPassword)
					throw new DataManagerException("UserChangeNotAllowed");
			}
           /**
            * Check password character set, basic and intermediate users.
            */
			Role role = instance.Roles[roleName];
			// Conformance and reuse checks run on the raw new password before any transaction is
			// opened, so a rejected password never touches the database.
			role.VerifyPasswordConformance(this, newPassword, true);
			role.VerifyPasswordReusable(userID, newPassword, true);

			/**
            * Don't wrap this procedure in a transaction scope, it may in fact be
            * called within database trigger context, otherwise it is called within a Service.
            */
			if (!Instance.IsContextPresent)
				instance.BeginTransaction ();
            try
            {
				/**
                * Change the password in the BRIDEVEL_USER table.
                */
				int iparameter = 0;
				string tmpPrefix = (instance.IsSqlServerConnection) ? "@Param" : "Param";

				IDbCommand command = instance.GetNewCommand("update BRIDEVEL_USER set USER_PASSWORD = ?, PASSWORD_CHANGED = "
													+ instance.TranslateSysDateTime() + " where USER_ID = ?");
				// Parameters are bound by position to the "?" markers, so the add order must match
				// the statement: the new password first, then USER_ID.
				IDbDataParameter parameter = instance.GetNewParameter(tmpPrefix + iparameter++, DbType.String, 255);
				parameter.Value = encryptedNewPassword;
				command.Parameters.Add(parameter);

				parameter = instance.GetNewParameter(tmpPrefix + iparameter++, DbType.String, 255);
				parameter.Value = userID;
				command.Parameters.Add(parameter);
				
				command.ExecuteNonQuery ();
				instance.CloseCommand (command);

				/**
                * Change to BRIDEVEL_PASSWORD_LOG table.
                */
				iparameter = 0;
				command = instance.GetNewCommand("insert into BRIDEVEL_PASSWORD_LOG (USER_ID, CHANGE_DATE, USER_PASSWORD) values (?, " + instance.TranslateSysDateTime() + ", ?)");
				parameter = instance.GetNewParameter(tmpPrefix + iparameter++, DbType.String, 255);
				parameter.Value = userID;
				command.Parameters.Add(parameter);

				parameter = instance.GetNewParameter(tmpPrefix + iparameter++, DbType.String, 255);
				// The log row stores encryptedPassword, which at this point still holds the
				// password being replaced, because the field is only overwritten after the commit
				// below. Moving the state update above this line would log the new password
				// instead of the old one.
				parameter.Value = encryptedPassword;
				command.Parameters.Add(parameter);

				command.ExecuteNonQuery ();
				instance.CloseCommand (command);
				
				/**
                * End transaction.
                */
				if (!Instance.IsContextPresent)
					instance.CommitTransaction ();
                /**
                * Update internal state of user.
                */
				encryptedPassword = encryptedNewPassword;
                passwordAge = 0;
            }
            catch (Exception x)
            {
				if (!Instance.IsContextPresent)
					instance.RollbackTransaction ();
                throw x;
            }
        }

		/// <summary>
		/// Change the role for this user if the user is the master.
		/// </summary>
		public void ChangeRoleName (String roleName)
		{
            /**
             * Verify that the user is the master.
             */
			if (!this.Instance.IsOwner)
				throw new DataManagerException ("UserChangeNotAllowed");
           
			/**
            * Don't wrap this procedure in a transaction scope, it may in fact be
            * called within database trigger context, otherwise it is called within a Service.
            */
			if (!Instance.IsContextPresent)
				instance.BeginTransaction ();
            try
            {
                /**
                * Change the role name in the BRIDEVEL_USER table.
                */
				string tmpPrefix = (instance.IsSqlServerConnection) ? "@Param" : "Param";
				IDbCommand command = instance.GetNewCommand
					("update BRIDEVEL_USER set ROLE_NAME = ? where USER_ID = ?");
				IDbDataParameter parameter = instance.GetNewParameter(tmpPrefix + 0, DbType.String, 255);
				parameter.Value = roleName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(tmpPrefix + 1, DbType.String, 255);
				parameter.Value = userID;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery ();
				instance.CloseCommand (command);

                /**
                * End transaction.
                */
                if (!Instance.IsContextPresent)
					instance.CommitTransaction ();

                // The cached role name changes only after the update has succeeded.
                this.roleName = roleName;
            }
            catch (Exception x)
            {
				if (!Instance.IsContextPresent)
					instance.RollbackTransaction ();
                throw x;
            }
        }

		/// <summary>
		/// Change the user name.
		/// </summary>
		public void ChangeUserName (String userName)
		{
            /**
             * Verify that the user is the master.
             */
			if (!this.Instance.IsOwner)
				throw new DataManagerException ("UserChangeNotAllowed");
           
			/**
            * Don't wrap this procedure in a transaction scope, it may in fact be
            * called within database trigger context, otherwise it is called within a Service.
            */
			if (!Instance.IsContextPresent)
				instance.BeginTransaction ();
            try
            {
                /**
                * Change the name in the BRIDEVEL_USER table.
                */
				string tmpPrefix = (instance.IsSqlServerConnection) ? "@Param" : "Param";
				IDbCommand command = instance.GetNewCommand
					("update BRIDEVEL_USER set USER_NAME = ? where USER_ID = ?");
				IDbDataParameter parameter = instance.GetNewParameter(tmpPrefix + 0, DbType.String, 255);
				parameter.Value = userName;
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(tmpPrefix + 1, DbType.String, 255);
				parameter.Value = userID;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery ();
				instance.CloseCommand (command);

                /**
                * End transaction.
                */
                if (!Instance.IsContextPresent)
					instance.CommitTransaction ();

                // The cached user name changes only after the update has succeeded.
                this.userName = userName;
            }
            catch (Exception x)
            {
				if (!Instance.IsContextPresent)
					instance.RollbackTransaction ();
                throw x;
            }
        }

		/// <summary>
		/// Walks the tokens as name, "=", value triples and returns the value of the first matching
		/// name. For example, tokens A, =, 1, B, =, 2 return "2" for "B". An absent name and an
		/// empty value both give String.Empty.
		/// </summary>
		public String GetEnvironmentValue (String itemName)
		{
			Lex lexEnvironment = new Lex (Environment);
			String itemEnvName = lexEnvironment.Next();
			while (itemEnvName.Length > 0)
			{
				/**
				 * Only '=' is implemented, if we need more than this the parsing lexicon
				 * needs to be changed.
				 */
				if (lexEnvironment.Next() != "=")
					break;
				String itemEnvValue = lexEnvironment.Next();
				if (itemName == itemEnvName)
					return itemEnvValue;
				itemEnvName = lexEnvironment.Next();
			}
			return String.Empty;
		}

		/// <summary>
		/// Rewrites the whole ENVIRONMENT column for this user with itemName set to itemValue.
		/// </summary>
		public void SetEnvironmentValue (String itemName, String itemValue)
		{
			// The current environment is read from the database again here, outside the
			// transaction opened below.
			Lex lexEnvironment = new Lex (Environment);
			StringBuilder newEnvironment = new StringBuilder ();
			Boolean	valueReplaced = false;

			String itemEnvName = lexEnvironment.Next();
			while (itemEnvName.Length > 0)
			{
				/**
				 * Only '=' is implemented, if we need more than this the parsing lexicon
				 * needs to be changed.
				 */
				if (lexEnvironment.Next() != "=")
					break;

				String itemEnvValue = lexEnvironment.Next();
				
				if (newEnvironment.Length > 0)
					newEnvironment.Append (' ');

				// Every entry with a matching name is replaced and keeps its position. Entries
				// with other names are copied unchanged, separated by single spaces.
				if (itemName == itemEnvName)
				{
					newEnvironment.Append (itemName + "=" + itemValue);
					valueReplaced = true;
				}
				else
					newEnvironment.Append (itemEnvName + "=" + itemEnvValue);

				itemEnvName = lexEnvironment.Next();
			}
			// A name that was not found is added at the end.
			if (!valueReplaced)
				newEnvironment.Append(itemName + "=" + itemValue);

			/**
            * Don't wrap this procedure in a transaction scope, it may in fact be
            * called within database trigger context, otherwise it is called within a Service.
            */
			if (!Instance.IsContextPresent)
				instance.BeginTransaction ();
			try
			{
				/**
                * Change the environment in the BRIDEVEL_USER table.
                */
				string tmpPrefix = (instance.IsSqlServerConnection) ? "@Param" : "Param";
				IDbCommand command = instance.GetNewCommand
					("update BRIDEVEL_USER set ENVIRONMENT = ? where USER_ID = ?");
				// The declared size is at least 1, so an empty environment string is still bound
				// with a non-zero size.
				IDbDataParameter parameter = instance.GetNewParameter(tmpPrefix + 0, DbType.String, System.Math.Max(newEnvironment.Length, 1));
				parameter.Value = newEnvironment.ToString();
				command.Parameters.Add(parameter);
				parameter = instance.GetNewParameter(tmpPrefix + 1, DbType.String, 255);
				parameter.Value = userID;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery ();
				instance.CloseCommand (command);

				/**
                * End transaction.
                */
				if (!Instance.IsContextPresent)
					instance.CommitTransaction ();
			}
			catch (Exception x)
			{
				if (!Instance.IsContextPresent)
					instance.RollbackTransaction ();
				throw x;
			}
		}
	}
	#endregion
}

namespace AlviRio
{
    using Bridevel.BusinessLogic;
    using Bridevel.DataLogic;

	/// <summary>
	/// Test transaction that reports its progress.
	/// </summary>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public sealed class TestTransaction: BusinessTransaction
	{
		public TestTransaction (String databaseInstanceName)
		{
		}

		public void Run (int maxCount)
		{
			int count = 0;
			// Sends one progress report per count, from 0 to maxCount - 1, about one second apart.
			// For example, maxCount 3 gives three reports over roughly three seconds. Zero or a
			// negative count sends nothing.
			while (count < maxCount)
			{
				SendProgress ("Test transaction count off " + count, count, maxCount);
				count++;
				Thread.Sleep(1000);
			}
		}
	}
}

namespace Bridevel.DataLogic
{
    using System;
    using Bridevel.BusinessLogic;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

	using Bridevel.Data;

	#region ColumnDefinition business operation attributes

	/// <summary>
	/// A collection of ColumnDefinition objects.
	/// </summary>
	/// <seealso cref="Bridevel.DataLogic.ColumnDefinition"/>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class ColumnDefinitionCollection : IEnumerable
	{
		/// <summary>
		/// An element enumerator.
		/// </summary>
		public class ColumnEnumerator: IEnumerator
		{
			private IEnumerator enumerator;

			public ColumnEnumerator (IEnumerator enumerator) { this.enumerator = enumerator; }

			public Object Current { get { return enumerator.Current; } }
			public Boolean MoveNext () { return enumerator.MoveNext (); }

			public void Reset () { enumerator.Reset (); }
		}

		/// <summary>
		/// Columns keep insertion order. Duplicate names are accepted.
		/// </summary>
		private ArrayList columnCollection = new ArrayList ();

		public ColumnDefinitionCollection ()
		{
		}

		/// <summary>
		/// The number of columns in this collection.
		/// </summary>
		/// <value>
		/// The number of ColumnDefinition elements in the collection.
		/// </value>
		public Int32 Count { get { return columnCollection.Count; } }

		/// <summary>
		/// Returns a new element enumerator.
		/// </summary>
		/// <returns>
		/// A new ColumnEnumerator.
		/// </returns>
		/// <seealso cref="Bridevel.DataLogic.ColumnDefinitionCollection.ColumnEnumerator"/>
		public IEnumerator GetEnumerator () { return new ColumnEnumerator (columnCollection.GetEnumerator ()); }

		/// <summary>
		/// The indexed column Element (by name).
		/// </summary>
		/// <param name="columnName">The string name of the column.</param>
		/// <value>
		/// The indexed column element.
		/// </value>
		/// <seealso cref="Bridevel.DataLogic.ColumnDefinition"/>
		public ColumnDefinition this[String columnName]
		{
			get
			{
				// The lookup is linear and case-sensitive and returns the first column with that
				// name, or null when none matches.
				foreach (ColumnDefinition column in columnCollection)
					if (column.ColumnName == columnName)
						return column;
				return null;
			}
		}

		/// <summary>
		/// The indexed column element (by index).
		/// </summary>
		/// <param name="index">The integer index of the column.</param>
		/// <value>
		/// The indexed column element.
		/// </value>
		/// <seealso cref="Bridevel.DataLogic.ColumnDefinition"/>
		public ColumnDefinition this[int index] { get { return (ColumnDefinition) columnCollection[index]; } }

		/// <summary>
		/// Declares a column in this service with a specific Bridevel.Data.Domain type.
		/// </summary>
		/// <param name="tableDefinition">The table to which the column belongs.</param>
		/// <param name="columnName">The name of the new column.</param>
		/// <param name="dataType">The database data type.</param>
		/// <returns>The new column.</returns>
		public ColumnDefinition Add (TableDefinition tableDefinition, string columnName, DataType dataType)
		{
			// The DataType is turned into a System.Type at declaration time, so this column has a
			// Type and no DomainName.
			ColumnDefinition result = new ColumnDefinition (tableDefinition, columnName, Domain.ToType (dataType));
			columnCollection.Add (result);
			return result;
		}

		/// <summary>
		/// Declares a column in this service with a specific System.Type.
		/// </summary>
		public ColumnDefinition Add (TableDefinition tableDefinition, string columnName, Type type)
		{
			ColumnDefinition result = new ColumnDefinition (tableDefinition, columnName, type);
			columnCollection.Add (result);
			return result;
		}

		/// <summary>
		/// Declares a column in this service with an unknown System.Type.  This
		/// will not be known until the application binds the server logic with
		/// a particular database at runtime.
		/// </summary>
		public ColumnDefinition Add (TableDefinition tableDefinition, string columnName, string domainName)
		{
			// The column has only a domain name here, and Type stays null.
			ColumnDefinition result = new ColumnDefinition (tableDefinition, columnName, domainName);
			columnCollection.Add (result);
			return result;
		}
	}

	/// <summary>
	/// Represents a column declared on a table in a business logic service.
	/// </summary>
	/// <seealso cref="Bridevel.DataLogic.ColumnDefinitionCollection"/>
	/// <seealso cref="Bridevel.DataLogic.TableDefinition"/>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class ColumnDefinition
	{
		private TableDefinition tableDefinition;
		private string columnName;
		private string domainName;
		private Type type;
		private string expression;
		private int	numericScale = 0;

		public ColumnDefinition(TableDefinition tableDefinition, string columnName, Type type)
		{
			this.tableDefinition = tableDefinition;
			this.columnName = columnName;
			// This constructor leaves domainName null.
			this.type = type;
		}

		public ColumnDefinition(TableDefinition tableDefinition, string columnName, string domainName)
		{
			this.tableDefinition = tableDefinition;
			this.columnName = columnName;
			// The domain name is stored upper-cased, so later comparisons see it in upper case. A
			// null domainName throws NullReferenceException.
			this.domainName = domainName.ToUpper ();
        }

		/// <summary>
		/// A reference to the TableDefinition that owns this column.
		/// </summary>
		public TableDefinition TableDefinition { get { return tableDefinition; } }

		/// <summary>
		/// The name of the ColumnDefinition.
		/// </summary>
		/// <value>
		/// Full text string.
		/// </value>
		public string ColumnName { get { return columnName; } }

		/// <summary>
		/// The domain name of the column.  This is empty if the table column has
		/// a static type such as might be defined by a structure.
		/// </summary>
		/// <value>
		/// Full text string.
		/// </value>
		public string DomainName { get { return domainName; } }

		/// <summary>
		/// The Type associated with this column, only initialized for static types
		/// such as .NET structures.
		/// </summary>
		public Type Type { get { return type; } }

		/// <summary>
		/// An optional expression to determine how this service uses data in the table,
		/// for example:
		/// &quot;CUSTOMER_NUMBER=MY_CUST_NO&quot;
		/// </summary>
		/// <value>
		/// Full text string.
		/// </value>
		public string Expression { get { return expression; } set { expression = value; } }
		/// <summary>
		/// The scale defaults to 0 unless set after construction.
		/// </summary>
		public int	NumericScale { get { return numericScale; } set { numericScale = value; } }
	}

	/// <summary>
	/// Determines the communications mode by inspecting infrastructure data:
	/// SERVICE - default, inter-application communications through business logic services.
	/// DIRECT - used when the service communicates in process with the BRIDEVEL Exchange Event
    /// Handlers.
	/// </summary>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class ExchangeMode
	{
		/// <summary>
		/// These are the mode values placed in the MODE output column.
		/// </summary>
		public const string Service = "S";
		public const string Direct = "D";
	}

	/// <summary>
	/// The values of the exchange mode settings stored in the database.
	/// </summary>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class ExchangeModeSetting
	{
		/// <summary>
		/// These are the raw values stored in the settings tables. LoadPubSettingEX maps "2" to
		/// Direct and everything else to Service.
		/// </summary>
		public const string None = "0";
		public const string Service = "1";
		public const string Direct = "2";
	}

	#endregion

	#region GetExchangeMode business operation attributes

	/// <summary>
	/// The business service that returns the mode (direct or service) to exchange data.
	/// </summary>
	[System.Serializable]
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class GetExchangeMode : BusinessService
	{
		public GetExchangeMode () : base () {}
		public GetExchangeMode (string databaseInstanceName): base (databaseInstanceName) {}
		public override Type DataObjectType { get { return typeof (Bridevel.DataLogic.GetExchangeModeDataService); } }
		public override Type ServicedComponentType { get { return typeof (Bridevel.DataLogic.GetExchangeModeServicedComponent); } }

		/// <summary>
		/// Generated service operation that creates an instance of the this business service data object.
		/// </summary>
		public virtual void Prepare ()
		{
			InvokePrepare ();
		}

		/// <summary>
		/// Generated business service operation that creates an instance of the this business service data object.
		/// </summary>
		public virtual void Execute ()
		{
			InvokeExecute ();
		}

		/// <summary>
		/// Prepares a DataSet with a table for services and a row for each
		/// service being called.
		/// </summary>
		/// <returns>A blank DataRow for the table specified by the service.</returns>
		public virtual DataRow NewInputRow (string pubInstanceName, string pubRootTableName, string pubClassName)
		{
			// The new row is added to the table before it is returned, so each call adds one
			// service request to the DataSet.
			Data.DataRow result = (DataRow) Tables["GET_EXCHANGE_MODE"].NewRow ();
			result["PUB_INSTANCE_NAME"] = pubInstanceName;
			result["PUB_ROOT_TABLE_NAME"] = pubRootTableName;
			result["PUB_CLASS_NAME"] = pubClassName;
			Tables["GET_EXCHANGE_MODE"].Rows.Add (result);
			return result;
		}
	}

	/// <summary>
	/// The delegated serviced component for serviced services.
	/// </summary>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class GetExchangeModeServicedComponent : ServicedService
	{
		public override Type DataObjectType { get { return typeof (Bridevel.DataLogic.GetExchangeModeDataService); } }
		public GetExchangeModeServicedComponent () : base () {}
	}

	#endregion

	#region GetExchangeMode data service attributes

	/// <summary>
	/// Implements the data service that determines the exchange mode.
	/// </summary>
	/// <remarks>
	/// The data service is created inside the CDO and cannot be explicitly
	/// created in a user application.  The interface is simply the protocol
	/// that defines the methods you can request from the service.
	/// </remarks>
	[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Never)]
	public class GetExchangeModeDataService : DataService
	{
		public GetExchangeModeDataService () : base ()
		{
			// The input table is keyed on the three publisher columns. The child output table adds
			// MODE to that key, and PUB_DOCUMENT_ID is a plain column outside the key.
			TableDefinition gtax = DeclareService
				("EXCHANGE"
				, "GET_EXCHANGE_MODE"
				, new string[] {"PUB_INSTANCE_NAME"
								, "PUB_ROOT_TABLE_NAME"
								, "PUB_CLASS_NAME"});
			gtax.AddColumn ("PUB_INSTANCE_NAME", typeof (string));
			gtax.AddColumn ("PUB_ROOT_TABLE_NAME", typeof (string));
			gtax.AddColumn ("PUB_CLASS_NAME", typeof (string));
			TableDefinition oStax = gtax.AddChildTable
				("EXCHANGE_MODE"
				, new string[] {"PUB_INSTANCE_NAME"
								, "PUB_ROOT_TABLE_NAME"
								, "PUB_CLASS_NAME"
								, "MODE"});
			oStax.AddColumn ("PUB_INSTANCE_NAME", typeof (string));
			oStax.AddColumn ("PUB_ROOT_TABLE_NAME", typeof (string));
			oStax.AddColumn ("PUB_CLASS_NAME", typeof (string));
			oStax.AddColumn ("PUB_DOCUMENT_ID", typeof (string));
			oStax.AddColumn ("MODE", typeof (String));

			// Only the first level, the GET_EXCHANGE_MODE table, is treated as input.
			InputLevelCount = 1;
		}

		protected override void OnBeforeExecute (DataSet dataSet)
		{
			base.OnBeforeExecute (dataSet);
		}
		protected override void OnExecuteRow (string tableName, DataRow dataRow)
		{
			base.OnExecuteRow (tableName, dataRow);
			// Only rows of the GET_EXCHANGE_MODE table are resolved, and only after the base class
			// has handled the row.
			if (tableName == "GET_EXCHANGE_MODE")
				GetExchangeModeEX (dataRow);
		}
		protected override void OnAfterExecute (DataSet dataSet)
		{
			base.OnAfterExecute (dataSet);
		}

		/// <summary>
		/// inputRow is a reference to a row either defined in a test program or by the business framework
		/// that created and populated it.
		/// </summary>
		private void GetExchangeMode (Data.DataRow inputRow)
		{
			#region Verify all columns in the input row are non-null
		
			foreach (Data.DataColumn Column in inputRow.Table.Columns)
				if (inputRow[Column.ColumnName] == DBNull.Value)
					throw new ArgumentNullException ("DataSet", Column.ColumnName + " cannot be null");
			#endregion

			DataTable outputTableTax = (DataTable) inputRow.Table.DataSet.Tables["EXCHANGE_MODE"];
			DataRow outputRowTax = null;

			/**
			 * Determine the communications modes by inspecting the infrastructure.
			 */
			string pubClassName = inputRow.ToString ("PUB_CLASS_NAME");
			string pubRootTableName = inputRow.ToString ("PUB_ROOT_TABLE_NAME");
			string pubDocId = "";
			string pubUserID = "";
			string pubPassword = "";
			string pubInstanceName = inputRow["PUB_INSTANCE_NAME"].ToString();
			pubInstanceName = QueryManagerHelpers.SimpleInstanceName(pubInstanceName);
			inputRow["PUB_INSTANCE_NAME"] = pubInstanceName;
			string pubInstanceAppId = "";
			/**
			 * Determine the published document identifier.
			 */
			using (ExchangeQueryManager qm = new ExchangeQueryManager("BRIDEVEL", "", ""))
				try
				{
					string clause = DataTable.FormatExpression
						(" WHERE CLASS_NAME = '{0}' AND ROOT_TABLE_NAME = '{1}'"
						, pubClassName, pubRootTableName);
					pubDocId = qm.GetRow ("select ID from EXCHANGE.DOCUMENT " + clause)["ID"].ToString();
				}
				finally
				{
					/**
					 * All DataSet operations must be inside a Using block.
					 */
					qm.Dispose();
				}
			
			/**
			 * Connect to the publising instance to get the logon info for checking mode setting.
			 */
			using (ExchangeQueryManager qm = new ExchangeQueryManager("BRIDEVEL", "", ""))
				try
				{
					string clause = DataTable.FormatExpression
						(" WHERE INSTANCE_NAME = '{0}'"
						, pubInstanceName);
					Data.DataRow databaseInstanceRow = qm.GetRow ("select APPLICATION_ID,  USER_ID, PASSWORD from EXCHANGE.DATABASE_INSTANCE " + clause);
					pubInstanceAppId = databaseInstanceRow["APPLICATION_ID"].ToString();
					pubUserID = databaseInstanceRow["USER_ID"].ToString();
					pubPassword = Dbms.DecryptString (databaseInstanceRow["PASSWORD"].ToString ());
				}
				finally
				{
					/**
					 * All DataSet operations must be inside a Using block.
					 */
					qm.Dispose();
				}

			/**
			 * Determine the subscribing document.
			 */
			string subInstanceName;
			using (ExchangeQueryManager qm = new ExchangeQueryManager("BRIDEVEL", "", ""))
			{
				string clause = DataTable.FormatExpression
					(" WHERE PUB_INSTANCE_NAME = '{0}' AND PUB_DOCUMENT_ID = '{1}'"
					, pubInstanceName, pubDocId);
				subInstanceName = qm.GetRow ("select SUB_INSTANCE_NAME, SUB_DOCUMENT_ID from EXCHANGE.SUBSCRIPTION " + clause)["SUB_INSTANCE_NAME"].ToString();
			}
			/**
			 * Connect to the subscribing instance to get the logon info for checking mode setting.
			 */
			string subInstanceAppId = "";
			string subUserID = "";
			string subPassword = "";
			using (ExchangeQueryManager qm = new ExchangeQueryManager("BRIDEVEL", "", ""))
				try
				{
					string clause = DataTable.FormatExpression
						(" WHERE INSTANCE_NAME = '{0}'"
						, subInstanceName);
					Data.DataRow databaseInstanceRow = qm.GetRow ("select APPLICATION_ID, USER_ID, PASSWORD from EXCHANGE.DATABASE_INSTANCE " + clause);
					subInstanceAppId = databaseInstanceRow["APPLICATION_ID"].ToString();
					subUserID = databaseInstanceRow["USER_ID"].ToString();
					subPassword = Bridevel.Data.Dbms.DecryptString (databaseInstanceRow["PASSWORD"].ToString ());
				}
				finally
				{
					/**
					 * All DataSet operations must be inside a Using block.
					 */
					qm.Dispose();
				}

			string mode = Bridevel.DataLogic.ExchangeMode.Service;
			string pub = LoadPubSetting (pubInstanceName, pubInstanceAppId, subInstanceName, subInstanceAppId, pubUserID, pubPassword);
			string sub = LoadSubSetting (pubInstanceName, pubInstanceAppId, subInstanceName, subInstanceAppId, subUserID, subPassword);
			if (pub == Bridevel.DataLogic.ExchangeMode.Direct && sub == Bridevel.DataLogic.ExchangeMode.Direct)
				mode = Bridevel.DataLogic.ExchangeMode.Direct;

			outputRowTax = (DataRow) outputTableTax.NewRow ();
			if (pubInstanceName.Length > 0 && subInstanceName.Length > 0)
			{
				outputRowTax["PUB_INSTANCE_NAME"] = pubInstanceName;
				outputRowTax["PUB_ROOT_TABLE_NAME"] = inputRow.ToString("PUB_ROOT_TABLE_NAME");
				outputRowTax["PUB_CLASS_NAME"] = inputRow.ToString("PUB_CLASS_NAME");
				outputRowTax["MODE"] = mode;
				outputRowTax["PUB_DOCUMENT_ID"] = pubDocId;
				outputTableTax.Rows.Add (outputRowTax);
			}
		}

		/// <summary>
		/// Resolves the exchange mode for one GET_EXCHANGE_MODE input row from the publishing
		/// instance's sync setting. It adds at most one EXCHANGE_MODE row.
		/// </summary>
		private void GetExchangeModeEX (Data.DataRow inputRow)
		{
			#region Verify all columns in the input row are non-null
		
			// Every column of the input row must be set. A single DBNull aborts the whole row with
			// ArgumentNullException before any query runs.
			foreach (Data.DataColumn Column in inputRow.Table.Columns)
				if (inputRow[Column.ColumnName] == DBNull.Value)
					throw new ArgumentNullException ("DataSet", Column.ColumnName + " cannot be null");
			#endregion

			DataTable outputTableTax = (DataTable) inputRow.Table.DataSet.Tables["EXCHANGE_MODE"];
			DataRow outputRowTax = null;
			
			/**
			 * Determine the communications modes by inspecting the infrastructure.
			 */
			string pubClassName = inputRow.ToString ("PUB_CLASS_NAME");
			// This one class name is looked up in EXCHANGE.DOCUMENT under a different name. The
			// output row still reports the class name taken from the input row.
			if (pubClassName == "Bridevel.Vta.Labor.LaborTicket")
			{
				pubClassName = "Bridevel.Vta.Labor.ExchangeLaborTicket";
			}
			string pubRootTableName = inputRow.ToString ("PUB_ROOT_TABLE_NAME");
			string pubDocId = "";
			string pubDocReference = "";
			string pubUserID = "";
			string pubPassword = "";
			string pubInstanceName = inputRow["PUB_INSTANCE_NAME"].ToString();
			pubInstanceName = QueryManagerHelpers.SimpleInstanceName(pubInstanceName);
			// The simplified instance name is written back into the input row, so the caller sees
			// the normalized name after execution.
			inputRow["PUB_INSTANCE_NAME"] = pubInstanceName;
			string pubInstanceAppId = "";
			/**
			 * Determine the published document identifier.
			 */
			using (ExchangeQueryManager qm = new ExchangeQueryManager("BRIDEVEL", "", ""))
				try
				{
					string clause = DataTable.FormatExpression
						(" WHERE CLASS_NAME = '{0}' AND ROOT_TABLE_NAME = '{1}'"
						, pubClassName, pubRootTableName);
					Data.DataRow oDocumentRow =	qm.GetRow ("select ID, REFERENCE from EXCHANGE.DOCUMENT " + clause);
					pubDocId = oDocumentRow["ID"].ToString();
					pubDocReference = oDocumentRow["REFERENCE"].ToString();
				}
				finally
				{
					/**
					 * All DataSet operations must be inside a Using block.
					 */
					qm.Dispose();
				}

			/**
			 * Connect to the publising instance to get the logon info for checking mode setting.
			 */
			using (ExchangeQueryManager qm = new ExchangeQueryManager("BRIDEVEL", "", ""))
				try
				{
					string clause = DataTable.FormatExpression
						(" WHERE INSTANCE_NAME = '{0}'"
						, pubInstanceName);
					Data.DataRow databaseInstanceRow = qm.GetRow ("select APPLICATION_ID,  USER_ID, PASSWORD from EXCHANGE.DATABASE_INSTANCE " + clause);
					pubInstanceAppId = databaseInstanceRow["APPLICATION_ID"].ToString();
					pubUserID = databaseInstanceRow["USER_ID"].ToString();
					// The stored password is decrypted here and used only to open the query
					// manager that reads the settings below.
					pubPassword = Bridevel.Data.Dbms.DecryptString (databaseInstanceRow["PASSWORD"].ToString ());
				}
				finally
				{
					/**
					 * All DataSet operations must be inside a Using block.
					 */
					qm.Dispose();
				}

			/**
			 * Determine the mode.
			 */
			String mode = Bridevel.DataLogic.ExchangeMode.Service;
			// The mode defaults to Service and becomes Direct only when the publisher's sync
			// setting says so.
			String pub = LoadPubSettingEX (pubInstanceName, pubInstanceAppId, pubDocReference, pubUserID, pubPassword);
			if (pub == Bridevel.DataLogic.ExchangeMode.Direct)
				mode = Bridevel.DataLogic.ExchangeMode.Direct;

			outputRowTax = (DataRow) outputTableTax.NewRow ();
			// An output row is added only for a non-empty instance name. Otherwise the new row is
			// created but never attached to the table.
			if (pubInstanceName.Length > 0)
			{
				outputRowTax["PUB_INSTANCE_NAME"] = pubInstanceName;
				outputRowTax["PUB_ROOT_TABLE_NAME"] = inputRow.ToString("PUB_ROOT_TABLE_NAME");
				outputRowTax["PUB_CLASS_NAME"] = inputRow.ToString("PUB_CLASS_NAME");
				outputRowTax["MODE"] = mode;
				outputRowTax["PUB_DOCUMENT_ID"] = pubDocId;
				outputTableTax.Rows.Add (outputRowTax);
			}
		}

		private String LoadPubSetting (String pubInstanceName, String pubInstanceType, String subInstanceName, String subInstanceType, String pubUserID, String pubPassword)
		{
			if (pubInstanceType=="VMFG" && subInstanceType=="VFIN")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(pubInstanceName, pubUserID, pubPassword))
					try
					{
						Data.DataRow oSettingsRow = qm.GetRow ("select SETTING_VALUE from VMFG.SETTINGS where name = 'EXCHANGE_MODE_VFIN' ");
						if (oSettingsRow != null)
							return oSettingsRow["SETTING_VALUE"].ToString();
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						qm.Dispose();
					}
			}
			if (pubInstanceType=="VMFG" && subInstanceType=="VTA")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(pubInstanceName, pubUserID, pubPassword))
					try
					{
						Data.DataRow oSettingsRow = qm.GetRow ("select SETTING_VALUE from VMFG.SETTINGS where name = 'EXCHANGE_MODE_VTA' ");
						if (oSettingsRow != null)
							return oSettingsRow["SETTING_VALUE"].ToString();
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						qm.Dispose();
					}
			}

			if (pubInstanceType != "VMFG")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(pubInstanceName, pubUserID, pubPassword))
					try
					{
						Data.DataRow settingsRow = qm.GetRow ("select SETTING_VALUE from BRIDEVEL.SETTINGS where name = 'EXCHANGE_MODE' ");
						if (settingsRow != null)
							return settingsRow["SETTING_VALUE"].ToString();
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						qm.Dispose();
					}
			}
			return Bridevel.DataLogic.ExchangeMode.Service;
		}

		/// <summary>
		/// pubInstanceType receives the APPLICATION_ID of the publishing instance. It selects which
		/// settings table is read and is compared against fixed application identifiers.
		/// </summary>
		private String LoadPubSettingEX (String pubInstanceName, String pubInstanceType, String pubDocReference, String pubUserID, String pubPassword)
		{
			// The setting name is derived from the document reference. For example, reference
			// "A.B" gives the setting name "SYNC_A_B".
			string pubSyncSetting = pubDocReference.Replace('.', '_');
			string pubSyncSettingName = "SYNC_" + pubSyncSetting;

			// For this instance type the result is always Service, and no settings query is made.
			if (pubInstanceType == "VFINFILE")
				return Bridevel.DataLogic.ExchangeMode.Service;

			// For instances of a type other than VMFG, the setting is read from BRIDEVEL.SETTINGS.
			// VMFG instances read it from VMFG.SETTINGS below.
			if (pubInstanceType != "VMFG")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(pubInstanceName, pubUserID, pubPassword))
					try
					{
						// Only a stored value of "2" (ExchangeModeSetting.Direct) selects Direct.
						// A missing row or any other value gives Service.
						Data.DataRow oSettingsRow = qm.GetRow ("select SETTING_VALUE from BRIDEVEL.SETTINGS where name = ? ", pubSyncSettingName);
						if (oSettingsRow != null)
							return oSettingsRow["SETTING_VALUE"].ToString()=="2"?Bridevel.DataLogic.ExchangeMode.Direct:Bridevel.DataLogic.ExchangeMode.Service;
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						qm.Dispose();
					}
			}
			using (ExchangeQueryManager qm = new ExchangeQueryManager(pubInstanceName, pubUserID, pubPassword))
				try
				{
					Data.DataRow oSettingsRow = qm.GetRow ("select SETTING_VALUE from VMFG.SETTINGS where name = ? ", pubSyncSettingName);
					if (oSettingsRow != null)
						return oSettingsRow["SETTING_VALUE"].ToString()=="2"?Bridevel.DataLogic.ExchangeMode.Direct:Bridevel.DataLogic.ExchangeMode.Service;
					return Bridevel.DataLogic.ExchangeMode.Service;
				}
				finally
				{
					qm.Dispose();
				}
		}

		private String LoadSubSetting (String pubInstanceName, String pubInstanceType, String subInstanceName, String subInstanceType, String subUserID, String subPassword)
		{
			if (subInstanceType=="VMFG" && pubInstanceType=="VFIN")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(subInstanceName, subUserID, subPassword))
					try
					{
						Data.DataRow oSettingsRow = qm.GetRow ("select SETTING_VALUE from VMFG.SETTINGS where name = 'EXCHANGE_MODE_VFIN' ");
						if (oSettingsRow != null)
							return oSettingsRow["SETTING_VALUE"].ToString();
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						/**
						 * All DataSet operations must be inside a Using block.
						 */
						qm.Dispose();
					}

			}
			if (subInstanceType=="VMFG" && pubInstanceType=="VTA")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(subInstanceName, subUserID, subPassword))
					try
					{
						Data.DataRow oSettingsRow = qm.GetRow ("select SETTING_VALUE from VMFG.SETTINGS where name = 'EXCHANGE_MODE_VTA' ");
						if (oSettingsRow != null)
							return oSettingsRow["SETTING_VALUE"].ToString();
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						/**
						 * All DataSet operations must be inside a Using block.
						 */
						qm.Dispose();
					}
			}

			if (subInstanceType != "VMFG")
			{
				using (ExchangeQueryManager qm = new ExchangeQueryManager(subInstanceName, subUserID, subPassword))
					try
					{
						Data.DataRow settingsRow = qm.GetRow ("select SETTING_VALUE from BRIDEVEL.SETTINGS where name = 'EXCHANGE_MODE' ");
						if (settingsRow != null)
							return settingsRow["SETTING_VALUE"].ToString();
						return Bridevel.DataLogic.ExchangeMode.Service;
					}
					finally
					{
						/**
						 * All DataSet operations must be inside a Using block.
						 */
						qm.Dispose();
					}
			}
			return Bridevel.DataLogic.ExchangeMode.Service;
		}
	}

	#endregion
}
