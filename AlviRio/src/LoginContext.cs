/*
 * Presents login contexts as a business document. LoginContext sends Browse, Load and Save through
 * the framework's Invoke methods. Its two Type properties point the framework at
 * LoginContextDataDocument and LoginContextServicedComponent. The data document declares the table
 * layout those calls fill, and the two row helpers look up LOGIN_CONTEXT and CONTEXT_INSTANCE by
 * name in Tables, so they depend on that declared layout.
 */
using System;
using System.ComponentModel;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace AlviRio
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class LoginContext : BusinessDocument
	{
		#region Constructors

		public LoginContext()
		{
		}

		public LoginContext(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		#endregion

		#region Data Object Type & Servicing Component Type

		/// <value>
		/// Returns the data object type for the object.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(LoginContextDataDocument);
			}
		}
		
		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(LoginContextServicedComponent);
			}
		}
		
		#endregion
	
		#region Methods

		public virtual void Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Passes the column list, condition and sort through unchanged, with zero for the two
			// trailing arguments.
			InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		/// <summary>
		/// Key values follow the LOGIN_CONTEXT key order, role then domain; the one-argument
		/// overload below supplies only the role.
		/// </summary>
		public virtual void Load(string roleName, string domainName)
		{
			InvokeLoad(new object[] {roleName, domainName});
		}

		public virtual void Load(string roleName)
		{
			InvokeLoad(new object[] {roleName});
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		#endregion

		/// <summary>
		/// The row is added to the table before it is returned, so the caller edits a row that is
		/// already part of LOGIN_CONTEXT, keyed by the role and domain given.
		/// </summary>
		public virtual DataRow NewLoginContextRow(string roleName, string domainName)
		{
			DataRow dataRow = (DataRow)Tables["LOGIN_CONTEXT"].NewRow();
			dataRow["ROLE_NAME"] = roleName;
			dataRow["DOMAIN_NAME"] = domainName;
			Tables["LOGIN_CONTEXT"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Role and domain tie this row to its LOGIN_CONTEXT parent, and the instance name
		/// completes its three-part key and links it to DATABASE_INSTANCE.
		/// </summary>
		public virtual DataRow NewContextInstanceRow(string roleName, string domainName, string instanceName)
		{
			DataRow dataRow = (DataRow)Tables["CONTEXT_INSTANCE"].NewRow();

			dataRow["ROLE_NAME"] = roleName;
			dataRow["DOMAIN_NAME"] = domainName;
			dataRow["INSTANCE_NAME"] = instanceName;
			Tables["CONTEXT_INSTANCE"].Rows.Add(dataRow);
			return dataRow;
		}
	}
	
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class LoginContextServicedComponent : ServicedDocument
	{
		/// <value>
		/// Returns the data object type required by the document.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(LoginContextDataDocument);
			}
		}

        public LoginContextServicedComponent()
        {
        }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class LoginContextDataDocument : DataDocument
	{
        /// <summary>
        /// CONTEXT_INSTANCE reuses the parent's role and domain key plus INSTANCE_NAME, and
        /// DATABASE_INSTANCE is joined on INSTANCE_NAME to bring in the listed columns.
        /// </summary>
        public LoginContextDataDocument()
        {
            // Contexts

			// Login Inquiry
			DeclareTable("BRIDEVEL", "LOGIN_CONTEXT", new string[] { "ROLE_NAME", "DOMAIN_NAME" })
            .AddChildTable("CONTEXT_INSTANCE", new string[] { "ROLE_NAME", "DOMAIN_NAME", "INSTANCE_NAME" })
                .AddRelatedTable(null, "BRIDEVEL", "DATABASE_INSTANCE", "INSTANCE_NAME", "INSTANCE_NAME",
                    new string[] { "LICENSE_NUMBER", "INSTANCE_TYPE", "PROVIDER", "DRIVER", "DATASOURCE", "USER_ID", "PASSWORD" });
        }
	}
}
