/*
 * Represents a role with password rules and the data authorities granted to it, the latter loaded
 * from the database on first use. RoleAuthorities runs one query against BRIDEVEL_ROLE_AUTH
 * through the Instance and caches the result, while the Verify methods check a password against
 * the role's letter and digit minimums, the user-ID prefix rule, the change interval and the reuse
 * interval. Each Verify method either returns its result or, when throwError is set, throws
 * DataManagerException. Values go into SQL text only after QuoteLiteral doubles their single
 * quotes.
 */
using System;
using System.Data;

namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Role
	{
		private Instance instance;
		private string roleName;
		private int passwordAlphasLength;
		private int passwordNumbersLength;
		private bool passwordSimilarityNotAllowed;
		private int passwordChangeInterval;
		private int passwordReuseInterval;
		private int passwordFailuresAllowed;

		// Data Authority
		private RoleAuthorities roleAuthorities = null;

		public Role(Instance instance, string roleName, int passwordAlphasLength, int passwordNumbersLength, bool passwordSimilarityNotAllowed, int passwordChangeInterval, int passwordReuseInterval, int passwordFailuresAllowed)
		{
			this.instance = instance;
			this.roleName = roleName;
			this.passwordAlphasLength = passwordAlphasLength;
			this.passwordNumbersLength = passwordNumbersLength;
			this.passwordSimilarityNotAllowed = passwordSimilarityNotAllowed;
			this.passwordChangeInterval = passwordChangeInterval;
			this.passwordReuseInterval = passwordReuseInterval;
			this.passwordFailuresAllowed = passwordFailuresAllowed;
		}

		public string Name
		{
			get {return(roleName);}
		}

		public int PasswordAlphasLength
		{
			get {return(passwordAlphasLength);}
		}

		public int PasswordNumbersLength
		{
			get {return(passwordNumbersLength);}
		}

		public bool PasswordSimilarityNotAllowed
		{
			get {return(passwordSimilarityNotAllowed);}
		}

		public int PasswordChangeInterval
		{
			get {return(passwordChangeInterval);}
		}

		public int PasswordReuseInterval
		{
			get {return(passwordReuseInterval);}
		}

		public int PasswordFailuresAllowed
		{
			get {return(passwordFailuresAllowed);}
		}

		public RoleAuthorities RoleAuthorities
		{
			get
			{
				// Locking on the role means only one thread runs the load; others wait and then
				// see the filled collection.
				lock(this)
				{
					if (roleAuthorities == null)
					{
						// The collection is assigned before the query runs, and the catch resets
						// it to null so a failed load is retried on the next access instead of
						// leaving a partial list cached.
						roleAuthorities = new RoleAuthorities(this);
						try
						{
						IDbCommand command = instance.GetNewCommand("select * from BRIDEVEL_ROLE_AUTH where "
							+ "ROLE_NAME = '" + QuoteLiteral(roleName) + "' "
							+ "order by ROLE_NAME, DATASPACE_NAME, TABLE_NAME, COLUMN_NAME");
			
						IDataReader dataReader = command.ExecuteReader();
						while(dataReader.Read())
						{
							string dataspaceName = (string)dataReader["DATASPACE_NAME"];
							string tableName = (string)dataReader["TABLE_NAME"];
							string columnName = (string)dataReader["COLUMN_NAME"];
							// FLAGS is read as an integer and cast to the Authority enum.
							Authority flags = (Authority)DataRow.ConvertToInt32(dataReader["FLAGS"]);

							// Add the authority to this Role
							roleAuthorities.Add(dataspaceName, tableName, columnName, flags);
						}
						dataReader.Close();
						instance.CloseCommand(command);
						}
						catch
						{
							roleAuthorities = null;
							throw;
						}
					}
				}
				return (roleAuthorities);
			}
		}

		public Instance Instance
		{
			get {return(instance);}
		}

		public bool VerifyPasswordConformance(User user, bool throwError)
		{
			string userPassword = Bridevel.Data.Instance.Decrypt(user.EncryptedPassword);
			return VerifyPasswordConformance(user, userPassword, throwError);
		}

		public bool VerifyPasswordConformance(User user, string userPassword, bool throwError)
		{
			int alphas = 0;
			int numbers = 0;
			// Counts letters and digits anywhere in the password; other characters count toward
			// neither, e.g. "ab#12" has 2 letters and 2 digits.
			foreach(char c in userPassword)
			{
				if (char.IsLetter(c)) alphas++;
				if (char.IsDigit(c)) numbers++;
			}
			bool result = true;
			// Both checks always run when throwError is false, and the result is false if either
			// fails; with throwError the first failing check throws.
			if (alphas < PasswordAlphasLength
				|| numbers < PasswordNumbersLength)
			{
				result = false;
				if (throwError)
				{
					throw new DataManagerException("PasswordLengthError", PasswordAlphasLength, PasswordNumbersLength);
				}
			}

			// String.StartsWith(string) is case-sensitive, so user "ADMIN" with password "ADMIN7x"
			// fails here but "admin7x" passes.
			if (PasswordSimilarityNotAllowed && userPassword.StartsWith(user.UserID))
			{
				result = false;
				if (throwError)
				{
					throw new DataManagerException("PasswordSimilarityError");
				}
			}

			return result;
		}

		public int VerifyPasswordAge(User user, bool throwError)
		{
			// -10 is what comes back when no change interval is set (zero or less).
			int daysDue = -10;
			if (PasswordChangeInterval > 0)
			{
				// A positive value means overdue: age 95 with interval 90 gives 5 and throws when
				// throwError is set, while age 90 gives 0 and passes.
				daysDue = user.PasswordAge - PasswordChangeInterval;
				if (user.PasswordAge > PasswordChangeInterval)
				{
					if (throwError)
					{
						throw new DataManagerException("PasswordAgeError", PasswordChangeInterval);
					}
				}
			}
			return daysDue;
		}

		public bool VerifyPasswordReusable(string userID, string userPassword, bool throwError)
		{
			if (PasswordReuseInterval > 0)
			{
				string hashCode = Bridevel.Data.Instance.Encrypt(userPassword);			
				// Defaults to one day past the interval, so a password with no matching log entry
				// passes the check below.
				TimeSpan daysOld = new TimeSpan(PasswordReuseInterval + 1, 0, 0, 0);
		
				// The current date comes from the database itself, so both sides of the age
				// subtraction use its clock; rows come newest first and only the first is read.
				IDbCommand command = instance.GetNewCommand("select " + this.Instance.TranslateSysDateTime() + " as TODAYS_DATE, USER_ID, CHANGE_DATE, USER_PASSWORD "
					+ "from BRIDEVEL_PASSWORD_LOG where "
					+ " USER_ID = '" + QuoteLiteral(userID) + "' "
					+ " and USER_PASSWORD = '" + QuoteLiteral(hashCode) + "' "
					+ "order by CHANGE_DATE desc");
				IDataReader dataReader = command.ExecuteReader();
				if (dataReader.Read())
				{
					daysOld = DataRow.ConvertToDateTime(dataReader["TODAYS_DATE"]) - DataRow.ConvertToDateTime(dataReader["CHANGE_DATE"]);
				}
				dataReader.Close();
				instance.CloseCommand(command);

				// TimeSpan.Days drops partial days: with interval 30, a match changed 10.9 days
				// ago gives 10 and is rejected.
				if (daysOld.Days < PasswordReuseInterval)
				{
					if (throwError)
					{
						throw new DataManagerException("PasswordReuseError", PasswordReuseInterval);
					}
					else
					{
						return false;
					}
				}
			}
			return true;
		}

		private static string QuoteLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}
	}
}
