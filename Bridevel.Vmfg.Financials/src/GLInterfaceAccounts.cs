/*
 * Looks up general-ledger account IDs for fixed interface codes in the GL_INTERFACE_ACCT table and
 * lets callers load, browse, find, check and save those rows. GLInterfaceAccounts is the
 * caller-facing document. Its DataObjectType and ServicedComponentType point the base framework at
 * GLInterfaceAccountsDataDocument, which declares the table, and at
 * GLInterfaceAccountsServicedComponent, which names the same data type. The account properties
 * only read rows already in memory, so a Load or LoadBySite call has to fill the document before
 * any of them is used. Before 7.1.0 dataspaces the table is keyed by ENTITY_ID and INTERFACE_ID;
 * from 7.1.0 on it is keyed by SITE_ID and INTERFACE_ID.
 */
using System;
using System.Data;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using DataRow = Bridevel.Data.DataRow;
using DataSet = Bridevel.Data.DataSet;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Provides management of GL interface accounts including properties to retrieve particular account IDs 
	/// based on interface IDs.
	/// </summary>
	[Serializable]
	public class GLInterfaceAccounts : BusinessDocument
	{
		public GLInterfaceAccounts()
		{
		}

		public GLInterfaceAccounts(string dataspaceName)
			:base(dataspaceName)
		{
		}

		/// <summary>
		/// Names the same type as GLInterfaceAccountsServicedComponent.DataObjectType, so both
		/// sides work on one table layout.
		/// </summary>
		public override Type DataObjectType
		{
			get
			{
				return typeof(GLInterfaceAccountsDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(GLInterfaceAccountsServicedComponent);
			}
		}

		/// <summary>
		/// Returns the GL_ACCOUNT_ID of the loaded row whose INTERFACE_ID is PO_ACCRUAL; the
		/// account properties below follow the same steps, each with its own interface code.
		/// </summary>
		public string POAccrualAcctID
		{
			get
			{
				string interfaceID = "PO_ACCRUAL";
				// Builds a DataTable.Select filter, here INTERFACE_ID = 'PO_ACCRUAL', which is
				// matched against the rows in memory.
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				// Searches only Tables[0]. If no rows have been loaded, the match list is empty
				// and the lookup fails below.
				foundRows = this.Tables[0].Select(findWhere);
				// For this code a missing account is an error. GLInterfaceAccountNotFound receives
				// the interface ID as its message argument, so the message can name PO_ACCRUAL.
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				// Select returns System.Data.DataRow, so the row is cast to the Bridevel row type
				// to use its per-column ToString. If several rows match, the first one Select
				// returned is used.
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		/// <summary>
		/// Same lookup for the code RECEIVABLES_DIS; throws GLInterfaceAccountNotFound when no
		/// loaded row has it.
		/// </summary>
		public string ReceivablesDiscountAcctID
		{
			get
			{
				string interfaceID = "RECEIVABLES_DIS";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string POVarianceAcctID
		{
			get
			{
				string interfaceID = "PO_VARIANCE";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string InvMaterialAcctID
		{
			get
			{
				string interfaceID = "INV_MATERIAL";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		/// <summary>
		/// Same lookup for the code RECEIVABLES, which is a different code from RECEIVABLES_DIS and
		/// RECV_REVENUE even though the names overlap.
		/// </summary>
		public string ReceivablesAcctID
		{
			get
			{
				string interfaceID = "RECEIVABLES";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string RecvRevenueAcctID
		{
			get
			{
				string interfaceID = "RECV_REVENUE";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string DeferredRevenueAcctID
		{
			get
			{
				string interfaceID = "DEFERRED_REV";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string SalesCommPayableAcctID
		{
			get
			{
				string interfaceID = "SLSCOM_PAYABLE";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string SalesCommExpenseAcctID
		{
			get
			{
				string interfaceID = "SLSCOM_EXPENSE";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		/// <summary>
		/// Same lookup for the code ROUNDING; it fails with the same UserException when absent.
		/// </summary>
		public string RoundingAcctID
		{
			get
			{
				string interfaceID = "ROUNDING";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		public string POReturnExpAcctID
		{
			get
			{
				string interfaceID = "PO_RTN_EXP";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					throw new UserException(this, "GLInterfaceAccountNotFound",
						new object[]{interfaceID});
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		/// <summary>
		/// Unlike the eleven lookups above, this one and the two after it treat a missing row as
		/// optional and return string.Empty. Callers must therefore test for an empty ID rather
		/// than catch an exception.
		/// </summary>
		public string PayableDutyAcctID
		{
			get
			{
				string interfaceID = "PAYB_DUTY";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					return string.Empty;
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		/// <summary>
		/// Optional lookup for PAYB_VAT; it returns string.Empty when no row has that code.
		/// </summary>
		public string PayableVatAcctID
		{
			get
			{
				string interfaceID = "PAYB_VAT";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					return string.Empty;
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}
		
		/// <summary>
		/// Optional lookup for PAYB_VAT_RCV, which is a separate code from PAYB_VAT and is matched
		/// exactly by the filter.
		/// </summary>
		public string PayableVatRcvAcctID
		{
			get
			{
				string interfaceID = "PAYB_VAT_RCV";
				string findWhere = "INTERFACE_ID = '" + interfaceID + "'";
				System.Data.DataRow[] foundRows = null;
				foundRows = this.Tables[0].Select(findWhere);
				if(foundRows.Length == 0)
					return string.Empty;
				DataRow dataRow = (DataRow) foundRows[0];
				dataRow.ToString("GL_ACCOUNT_ID");
				return dataRow.ToString("GL_ACCOUNT_ID");
			}
		}

		/// <summary>
		/// Passes zero as both start record and max records to InvokeBrowse; the overload below
		/// lets the caller choose both values.
		/// </summary>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord,
			int maxRecords)
		{
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}		

		/// <summary>
		/// Passes one key value to InvokeLoad. LoadBySite does exactly the same, so what the value
		/// matches depends on the key columns the data document declares for the dataspace version.
		/// </summary>
		public virtual void Load(string entityID)
		{
			InvokeLoad(new object[]{entityID});
		}

		public virtual void LoadBySite(string siteID)
		{
			InvokeLoad(new object[]{siteID});
		}

		/// <summary>
		/// Hands the stream to InvokeLoad together with the same single-value key that Load uses.
		/// </summary>
		public virtual void Load(System.IO.Stream stream, string entityID)
		{
			InvokeLoad(stream, new object[]{entityID});
		}

		public virtual void Find(string glInterfaceAcctID)
		{
			InvokeFind(new object[]{glInterfaceAcctID});
		}

		public virtual bool Exists(string glInterfaceAcctID)
		{
			return(InvokeExists(new object[]{glInterfaceAcctID}));
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// Fills ENTITY_ID and INTERFACE_ID, the key declared before 7.1.0;
		/// NewGLInterfaceAccountSiteRow is the SITE_ID form. The row is added to the table at once
		/// and returned so the caller can set GL_ACCOUNT_ID.
		/// </summary>
		public virtual DataRow NewGLInterfaceAccountRow(string entityID, string interfaceID)
		{
			DataRow dataRow = (DataRow) Tables["GL_INTERFACE_ACCT"].NewRow();
			dataRow["ENTITY_ID"] = entityID;
			dataRow["INTERFACE_ID"] = interfaceID;
			Tables["GL_INTERFACE_ACCT"].Rows.Add(dataRow);
			return(dataRow);
		}

		/// <summary>
		/// Fills SITE_ID and INTERFACE_ID, matching the key declared from 7.1.0 on, then adds the
		/// row and returns it.
		/// </summary>
		public virtual DataRow NewGLInterfaceAccountSiteRow(string siteID, string interfaceID)
		{
			DataRow dataRow = (DataRow) Tables["GL_INTERFACE_ACCT"].NewRow();
			dataRow["SITE_ID"] = siteID;
			dataRow["INTERFACE_ID"] = interfaceID;
			Tables["GL_INTERFACE_ACCT"].Rows.Add(dataRow);
			return(dataRow);
		}
	}

	/// <summary>
	/// The serviced-side type that ServicedComponentType points to; it only reports the data
	/// document type.
	/// </summary>
	public class GLInterfaceAccountsServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return(typeof(GLInterfaceAccountsDataDocument));
			}
		}

		public GLInterfaceAccountsServicedComponent()
		{
		}
	}

	public class GLInterfaceAccountsDataDocument : DataDocument
	{
		public GLInterfaceAccountsDataDocument()
		{
		}

		/// <summary>
		/// Calls the base setup first, then reads the dataspace version to choose which key
		/// GL_INTERFACE_ACCT is declared with.
		/// </summary>
		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();
			
			ApplGlobal applGlobal = new ApplGlobal(this.DatabaseInstanceName);
			// Added to disposables rather than disposed inside this method.
			this.disposables.Add(applGlobal);
			// Loaded before DataspaceVersion is read, since the version decides the key.
			applGlobal.Load();
			// Example: a version of 7.1.0 or later compares to 0 or more and gives the key
			// SITE_ID, INTERFACE_ID; an older version such as 7.0.0 gives ENTITY_ID, INTERFACE_ID.
			if(CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
				DeclareTable("VMFG", "GL_INTERFACE_ACCT", new string[]{"SITE_ID", "INTERFACE_ID"});
			else
				DeclareTable("VMFG", "GL_INTERFACE_ACCT", new string[]{"ENTITY_ID", "INTERFACE_ID"});
		}
	}
}
