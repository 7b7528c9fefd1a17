/*
 * Loads security role details for each request row: the constructor declares a three-level table
 * layout (request, roles per request, domain and instance rows per role), and OnExecuteRow sends
 * each request row to GetSecurityRoleDetail. That method first reads matching roles in name order
 * and numbers them. It then makes three more passes over those role rows, querying tool permission
 * flags, domain and instance rows, and user lists for each role. The same source also holds a
 * business service and a serviced component for user details, each naming
 * GetSecurityUserDetailDataService as its data object type.
 */
using System;
using System.Linq;
using System.ComponentModel;

using System.Data;
using System.Data.SqlClient;
using System.Text;

using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class GetSecurityRoleDetailDataService : DataService
	{
		/// <summary>
		/// Declares the request table GET_SECURITY_ROLE_DETAIL keyed by ENTRY_NO, with
		/// SECURITY_ROLE as its child and SECURITY_ROLE_DOMAIN as the grandchild; each level
		/// repeats its parent's key columns at the front of its own key.
		/// </summary>
		public GetSecurityRoleDetailDataService()
		{
			TableDefinition services = DeclareService ( "BRIDEVEL", "GET_SECURITY_ROLE_DETAIL", new string[] { "ENTRY_NO" } );
			services.AddColumn ( "ENTRY_NO", typeof ( System.Int32 ) );
			services.AddColumn ( "ROLE_EXPR", typeof ( System.String ) );
			
			// Roles are keyed by entry and ROLE_NUMBER, the sequence number given when they are
			// read, not by name.
			TableDefinition roles = services.AddChildTable ( "SECURITY_ROLE", new string[] { "ENTRY_NO", "ROLE_NUMBER" } );
			roles.AddColumn ( "ENTRY_NO", typeof ( System.Int32 ) );
			roles.AddColumn ( "ROLE_NUMBER", typeof ( System.Int32 ) );
			roles.AddColumn ( "ROLE_NAME", typeof ( System.String ) );
			roles.AddColumn ( "ACCOUNT_DISABLED", typeof ( System.Boolean ) );
			roles.AddColumn ( "SINGLE_SIGN_ON_ENABLED", typeof ( System.Boolean ) );
			roles.AddColumn ( "OPTIONS_STATUS", typeof ( System.Boolean ) );
			roles.AddColumn ( "CUSTOMIZE_STATUS", typeof ( System.Boolean ) );
			roles.AddColumn ( "SET_PERMISSIONS_STATUS", typeof ( System.Boolean ) );
			roles.AddColumn ( "CLEAR_SETTINGS_STATUS", typeof ( System.Boolean ) );
			
			// Password policy values copied from the role query; a value whose text fails to parse
			// as an integer is stored as 0.
			roles.AddColumn ( "PASSWORD_ALENGTH", typeof ( System.Int32 ) );
			roles.AddColumn ( "PASSWORD_NLENGTH", typeof ( System.Int32 ) );
			roles.AddColumn ( "PASSWORD_INTERVAL", typeof ( System.Int32 ) );
			roles.AddColumn ( "PASSWORD_FAILS", typeof ( System.Int32 ) );
			roles.AddColumn ( "PASSWORD_REUSE", typeof ( System.Int32 ) );
			roles.AddColumn ( "PASSWORD_SIM", typeof ( System.Boolean ) );
			
			// Each of these three columns holds one line per user of the role, in USER_ID order,
			// so line n of each column describes the same user.
			roles.AddColumn ( "USER_NAMES", typeof ( System.String ) );
			roles.AddColumn ( "USER_IDS", typeof ( System.String ) );
			roles.AddColumn ( "USER_ENABLED_FLAGS", typeof ( System.String ) );
			
			// Domain rows are keyed by role number, domain and instance. Rows for a repeated
			// domain carry an empty domain description.
			TableDefinition domains = roles.AddChildTable ( "SECURITY_ROLE_DOMAIN", new string[] { "ENTRY_NO", "ROLE_NUMBER", "DOMAIN", "INSTANCE_NAME" } );
			domains.AddColumn ( "ENTRY_NO", typeof ( System.Int32 ) );
			domains.AddColumn ( "ROLE_NUMBER", typeof ( System.Int32 ) );
			domains.AddColumn ( "ROLE_NAME", typeof ( System.String ) );
			domains.AddColumn ( "DOMAIN", typeof ( System.String ) );
			domains.AddColumn ( "DOMAIN_DESCRIPTION", typeof ( System.String ) );
			domains.AddColumn ( "INSTANCE_TYPE", typeof ( System.String ) );
			domains.AddColumn ( "INSTANCE_NAME", typeof ( System.String ) );
			
			InputLevelCount = 1;
		}

		protected override void OnBeforeExecute ( Bridevel.Data.DataSet dataSet )
		{
			base.OnBeforeExecute ( dataSet );
		}

		/// <summary>
		/// Only rows of the request table trigger loading; rows of the child tables go to the base
		/// handling alone.
		/// </summary>
		protected override void OnExecuteRow ( string tableName, Bridevel.Data.DataRow dataRow )
		{
			base.OnExecuteRow ( tableName, dataRow );

			if ( tableName == "GET_SECURITY_ROLE_DETAIL" ) {
				GetSecurityRoleDetail ( dataRow );
			}
		}
		
		protected override void OnAfterExecute ( Bridevel.Data.DataSet dataSet )
		{
			base.OnAfterExecute ( dataSet );
		}
		
		/// <summary>
		/// Builds all output for one request row; the role query must run first because the three
		/// later passes iterate over the role rows it adds.
		/// </summary>
		void GetSecurityRoleDetail ( Bridevel.Data.DataRow inputRow )
		{
			int roleCount = 0;
			string roleIdExpr = inputRow.ToString ( "ROLE_EXPR" );
			string wherePhrase = "";
			string prevDomain = "";
			string userIdValue = "";
			string userNameValue = "";
			int passwordALength = 0;
			int passwordNLength = 0;
			int interval = 0;
			int failmax = 0;
			int reuse = 0;
			bool sim = false;
			bool userDisabled = false;
			// Every output row gets this entry number so that rows from different request rows can
			// share the same tables.
			int entryNo = Convert.ToInt32 ( inputRow [ "ENTRY_NO" ] );
			
			// The output tables are reached through the request row's data set, so results land
			// beside the request that asked for them.
			Bridevel.Data.DataTable rolesStore = ( Bridevel.Data.DataTable ) inputRow.Table.DataSet.Tables [ "SECURITY_ROLE" ];
			Bridevel.Data.DataTable domainStore = ( Bridevel.Data.DataTable ) inputRow.Table.DataSet.Tables [ "SECURITY_ROLE_DOMAIN" ];
			
			Bridevel.Data.DataRow rolesRow = null;
			Bridevel.Data.DataRow domainRow = null;

			// An empty ROLE_EXPR leaves the where phrase empty, so every role is read; otherwise
			// RangeParser builds a condition on ROLE_NAME from the expression.
			if ( roleIdExpr.Length > 0 ) {
				RangeParser parserRoles = new RangeParser ( "ROLE_NAME", roleIdExpr );
				wherePhrase = " where " + parserRoles.WherePhrase;
			}
			
			using ( Bridevel.Data.Query selectStmt = NewQuery () ) {
				try {
					selectStmt.Prepare ( @"select 
 ROLE_NAME, 
 PASSWORD_ALENGTH,
 PASSWORD_NLENGTH, 
 PASSWORD_SIM,
 PASSWORD_INTERVAL, 
 PASSWORD_REUSE, 
 PASSWORD_FAILS 
from BRIDEVEL.ROLE " + wherePhrase + " order by ROLE_NAME" );
					selectStmt.Execute ();
					while ( selectStmt.Read () ) {
						rolesRow = ( Bridevel.Data.DataRow ) rolesStore.NewRow ();
						
						// Only one input entry is handled per call, so every output row is keyed
						// to the entry of the input row.
						rolesRow [ "ENTRY_NO" ] = entryNo;
						// Numbering starts at 1 for each request row and follows name order, e.g.
						// roles ADMIN and CLERK get 1 and 2.
						rolesRow [ "ROLE_NUMBER" ] = ++roleCount;
						rolesRow [ "ROLE_NAME" ] = selectStmt [ "ROLE_NAME" ];


						// TryParse writes 0 to its out value on failure, so an unparseable column
						// stores 0 rather than the previous role's value.
						int.TryParse ( selectStmt [ "PASSWORD_ALENGTH" ].ToString (), out passwordALength );
						rolesRow [ "PASSWORD_ALENGTH" ] = passwordALength;
						
						int.TryParse ( selectStmt [ "PASSWORD_NLENGTH" ].ToString (), out passwordNLength );
						rolesRow [ "PASSWORD_NLENGTH" ] = passwordNLength;
						
						int.TryParse ( selectStmt [ "PASSWORD_INTERVAL" ].ToString (), out interval );
						rolesRow [ "PASSWORD_INTERVAL" ] = interval;
						
						int.TryParse ( selectStmt [ "PASSWORD_REUSE" ].ToString (), out reuse );
						rolesRow [ "PASSWORD_REUSE" ] = reuse;

						int.TryParse ( selectStmt [ "PASSWORD_FAILS" ].ToString (), out failmax );
						rolesRow [ "PASSWORD_FAILS" ] = failmax;
						
						// Any failing conversion of PASSWORD_SIM is treated as false.
						try {
							sim = Convert.ToBoolean ( selectStmt [ "PASSWORD_SIM" ] );
						} catch {
							sim = false;
						}
						rolesRow [ "PASSWORD_SIM" ] = sim;

						rolesStore.Rows.Add ( rolesRow );
					}
				} catch ( Exception ) {
					throw;
				} finally {
					selectStmt.Dispose ();
				}
			}
			
			// This pass, the domain pass and the user pass each run after all roles are loaded, so
			// every pass sees the full role list of this entry in name order.
			foreach ( Bridevel.Data.DataRow roleRow in rolesStore.Rows ) {
				// The roles table can also hold rows from other request rows, so only this entry's
				// roles are processed here and in the next two passes.
				if ( Convert.ToInt32 ( roleRow [ "ENTRY_NO" ] ) != entryNo ) continue;
				using ( Bridevel.Data.Query selectStmt = NewQuery () ) {
				
					// All four flags start true and are cleared only by an explicit NONE
					// permission, so a role with no Tools rows keeps every flag true.
					roleRow [ "OPTIONS_STATUS" ] = true;
					roleRow [ "CUSTOMIZE_STATUS" ] = true;
					roleRow [ "SET_PERMISSIONS_STATUS" ] = true;
					roleRow [ "CLEAR_SETTINGS_STATUS" ] = true;
					try {
						// The LIKE condition in the query below limits rows to command IDs
						// beginning with Tools., and this clause adds the role name.
						string whereClause = Bridevel.Data.DataTable.FormatExpression ( " AND ROLE_NAME = '{0}'", roleRow [ "ROLE_NAME" ].ToString () );
						selectStmt.Prepare( @"select COMMAND_ID, PERMISSION_TYPE from BRIDEVEL.COMMAND_PERMISSION 
 WHERE COMMAND_ID LIKE 'Tools.%' " + whereClause + " order by COMMAND_ID" );
						selectStmt.Execute ();
						while ( selectStmt.Read () ) {
							string commandValue = selectStmt [ "COMMAND_ID" ].ToString ();
							string permissionType = selectStmt [ "PERMISSION_TYPE" ].ToString ();

							// Only these four command IDs are checked; any other Tools command, or
							// a permission type other than NONE, leaves the flags unchanged, e.g.
							// Tools.Options with NONE gives OPTIONS_STATUS false and the rest
							// true.
							switch ( commandValue ) {
								case "Tools.Customize":
									if ( permissionType == "NONE" ) {
										roleRow [ "CUSTOMIZE_STATUS" ] = false;
									}
									break;
								case "Tools.SetPermissions":
									if ( permissionType == "NONE" ) {
										roleRow [ "SET_PERMISSIONS_STATUS" ] = false;
									}
									break;
								case "Tools.Options":
									if ( permissionType == "NONE" ) {
										roleRow [ "OPTIONS_STATUS" ] = false;
									}
									break;
								case "Tools.ClearSettings":
									if ( permissionType == "NONE" ) {
										roleRow [ "CLEAR_SETTINGS_STATUS" ] = false;
									}
									break;
							}
						}
					} finally {
						selectStmt.Dispose ();
					}
				}
			}
			
			foreach ( Bridevel.Data.DataRow roleRow in rolesStore.Rows ) {
				if ( Convert.ToInt32 ( roleRow [ "ENTRY_NO" ] ) != entryNo ) continue;
				// Reset for each role so that the first domain row of every role keeps its
				// description.
				prevDomain = "";
				int roleNumber = Convert.ToInt32 ( roleRow [ "ROLE_NUMBER" ] );
				using ( Bridevel.Data.Query selectStmt = NewQuery () ) {
					try {
						string whereClause = Bridevel.Data.DataTable.FormatExpression ( "C.ROLE_NAME = '{0}'", roleRow [ "ROLE_NAME" ].ToString () );
						selectStmt.Prepare( @"NATIVE_SYNTAX:select C.DOMAIN_NAME AS DOMAIN_NAME,
 C.DESCRIPTION AS DESCRIPTION, 
 I.INSTANCE_NAME AS INSTANCE_NAME,
 D.INSTANCE_TYPE AS INSTANCE_TYPE 
 from BRIDEVEL_LOGIN_CONTEXT C 
 left outer join BRIDEVEL_CONTEXT_INSTANCE I 
 on I.ROLE_NAME = C.ROLE_NAME and I.DOMAIN_NAME = C.DOMAIN_NAME
 left outer join BRIDEVEL_DATABASE_INSTANCE D 
 on D.INSTANCE_NAME = I.INSTANCE_NAME 
 WHERE " + whereClause + " order by C.DOMAIN_NAME" );
						selectStmt.Execute ();
						while ( selectStmt.Read () ) {
							string instanceName = selectStmt [ "INSTANCE_NAME" ].ToString ();
							string instanceType = selectStmt [ "INSTANCE_TYPE" ].ToString ();
							string domainName = selectStmt [ "DOMAIN_NAME" ].ToString ();
							string domainDescription = selectStmt [ "DESCRIPTION" ].ToString ();
							// Rows arrive sorted by domain, so a domain that repeats the previous
							// row's domain has its description blanked; the DOMAIN key column keeps
							// the name, e.g. A/i1, A/i2, B/i1.
							if ( domainName == prevDomain ) {
								domainDescription = "";
							} else {
								prevDomain = domainName;
							}
							domainRow = ( Bridevel.Data.DataRow ) domainStore.NewRow ();
							domainRow [ "ENTRY_NO" ] = entryNo;
							domainRow [ "ROLE_NUMBER" ] = roleNumber;
							domainRow [ "INSTANCE_NAME" ] = instanceName;
							domainRow [ "INSTANCE_TYPE" ] = instanceType;
							domainRow [ "DOMAIN" ] = domainName;
							domainRow [ "DOMAIN_DESCRIPTION" ] = domainDescription;
							domainStore.Rows.Add ( domainRow );
						}

					} finally {
						selectStmt.Dispose ();
					}
				}
			}

			foreach ( Bridevel.Data.DataRow roleRow  in rolesStore.Rows ) {
				if ( Convert.ToInt32 ( roleRow [ "ENTRY_NO" ] ) != entryNo ) continue;
				// Builders are created per role so that each role's lists start empty; a role with
				// no users gets empty lists.
				StringBuilder userIDs = new StringBuilder ();
				StringBuilder userNames = new StringBuilder ();
				StringBuilder enabledFlags = new StringBuilder ();

				string roleName = roleRow [ "ROLE_NAME" ].ToString ();
				
				// These hex texts are parsed as code points and turned into one-character strings
				// that mark each user as enabled or disabled.
				string code_jeotab_enabled_hex = "2611";
				string code_jeotab_disabled_hex = "2610";
				
				string code_enabled = Char.ConvertFromUtf32 ( Int32.Parse ( code_jeotab_enabled_hex, System.Globalization.NumberStyles.HexNumber ) ).ToString ();
				string code_disabled = Char.ConvertFromUtf32 ( Int32.Parse ( code_jeotab_disabled_hex, System.Globalization.NumberStyles.HexNumber ) ).ToString ();
				
				string whereClause = Bridevel.Data.DataTable.FormatExpression ( " ROLE_NAME = '{0}'", roleRow [ "ROLE_NAME" ].ToString () );
				using ( Bridevel.Data.Query selectStmt = NewQuery () ) {
					try {
						selectStmt.Prepare( @"select 
 USER_ID, 
 USER_NAME, 
 ACCOUNT_DISABLED 
 from BRIDEVEL.USER USER_INFO WHERE " + whereClause + " order by USER_ID" );
						selectStmt.Execute ();
						while ( selectStmt.Read () ) {
							userIdValue = selectStmt [ "USER_ID" ].ToString ();
							userNameValue = selectStmt [ "USER_NAME" ].ToString ();
							try {
								// Any failing conversion counts the user as enabled.
								userDisabled = Convert.ToBoolean ( selectStmt [ "ACCOUNT_DISABLED" ] );
							} catch {
								userDisabled = false;
							}
							// AppendLine ends every entry with a line break, so the three lists
							// stay aligned line by line.
							userIDs.AppendLine ( userIdValue );
							userNames.AppendLine ( userNameValue );
							enabledFlags.AppendLine ( userDisabled ? code_disabled : code_enabled );
						} // selectStmt.Read
					} finally {
						selectStmt.Dispose ();
					}
				} // using selectStmt
				// The builders are assigned once all of the role's users have been read.
				roleRow [ "USER_IDS" ] = userIDs;
				roleRow [ "USER_NAMES" ] = userNames;
				roleRow [ "USER_ENABLED_FLAGS" ] = enabledFlags;
			} // foreach roleRow
		}
		
	}
	
	/// <summary>
	/// Business-side entry point for user details: it names GetSecurityUserDetailDataService as its
	/// data object type and GetSecurityUserDetailServicedComponent as its serviced component type,
	/// and it adds request rows through NewInputRow.
	/// </summary>
	[Serializable]
	[EditorBrowsable ( EditorBrowsableState.Never )]
	public class GetSecurityUserDetail : BusinessService
	{
		public GetSecurityUserDetail ()
			: base () {
		}
		
		public GetSecurityUserDetail ( string databaseInstanceName )
			: base ( databaseInstanceName ) {
		}
		
		public override Type DataObjectType {
			get {
				return typeof ( GetSecurityUserDetailDataService );
			}
		}
		
		public override Type ServicedComponentType {
			get {
				return typeof ( GetSecurityUserDetailServicedComponent );
			}
		}

		/// <summary>
		/// Prepare and Execute are virtual wrappers that pass directly to the base class's
		/// InvokePrepare and InvokeExecute.
		/// </summary>
		public virtual void Prepare () {
			InvokePrepare ();
		}
		
		public virtual void Execute () {
			InvokeExecute ();
		}
		
		/// <summary>
		/// Creates a request row in GET_SECURITY_USER_DETAIL with the given entry number, adds it
		/// to the table and returns it, so the caller can fill in the remaining input columns.
		/// </summary>
		public virtual Bridevel.Data.DataRow NewInputRow ( int entryNo ) {
			Bridevel.Data.DataRow dataRow = ( Bridevel.Data.DataRow ) ( ( Bridevel.Data.DataTable ) Tables [ "GET_SECURITY_USER_DETAIL" ] ).NewRow ();
			dataRow [ "ENTRY_NO" ] = entryNo;
			Tables [ "GET_SECURITY_USER_DETAIL" ].Rows.Add ( dataRow );
			return dataRow;
		}
		
	}
	
	/// <summary>
	/// Serviced counterpart that names the same data service type as GetSecurityUserDetail.
	/// </summary>
	[EditorBrowsable ( EditorBrowsableState.Never )]
	public class GetSecurityUserDetailServicedComponent : ServicedService
	{
		public override Type DataObjectType {
			get {
				return typeof ( GetSecurityUserDetailDataService );
			}
		}
		
		public GetSecurityUserDetailServicedComponent () {
		}
	}

}
