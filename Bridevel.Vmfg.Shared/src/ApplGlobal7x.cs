/*
 * Reads application settings through typed properties from the VMFG.ACCOUNTING_ENTITY row that
 * ApplGlobalDataDocument7x declares with key ID. Most setting properties first ask ColumnExists
 * whether the loaded Row's table has the column they need. If it does, the value is read from Row.
 * If not, the property returns an empty string or false, or, for the system currency, default
 * language and VAT flags, runs its own query against ACCOUNTING_ENTITY filtered by EntityID. So
 * Row must hold a loaded row before these properties are read, and EntityID must be set before the
 * query fallbacks are used.
 */
using System;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	[System.Serializable]
	internal class ApplGlobal7x : BusinessDocument
	{

		/// <summary>
		/// Caller-supplied entity ID that is not read from the loaded row. MfgEntityID falls back
		/// to it, and the query fallbacks below bind it as their only parameter.
		/// </summary>
		private string entityID = "";  


		public ApplGlobal7x() : base()
		{
		}

		public ApplGlobal7x(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>
		/// These two properties tell the base which data document and serviced component classes to
		/// use, and the serviced component names the same data document.
		/// </summary>
		public override System.Type DataObjectType
		{
			get
			{
				return typeof(ApplGlobalDataDocument7x);
			}
		}
		
		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(ApplGlobalServicedComponent7x);
			}
		}

        public string EntityID
        {
            get 
            {
                return this.entityID;
            }

            set 
            { 
                this.entityID = value;
            }
        }
       
        /// <summary>
        /// Prefers MFG_ENTITY_ID from the loaded row and returns the EntityID value only when that
        /// column is missing.
        /// </summary>
        public string MfgEntityID
        {
            get
            {
                if (ColumnExists(Row, "MFG_ENTITY_ID"))
                    return Row.ToString("MFG_ENTITY_ID");
                else
                    return entityID;
            }
        }
        public DataSet CurrencyDataSet
        {
            get
            {
                // A fresh DataSet is built on each read. Both branches fill it into a table named
                // ROUNDING_INFO with each tracking currency's ID and I_CURR_DIGITS, so callers get
                // the same shape either way.
                DataSet ds = new DataSet();

                // With SYSTEM_CURRENCY_ID on the row, the currencies come from VMFG.CURRENCY
                // alone. Otherwise they come through VMFG.CURRENCY_ENTITY, limited to rows for the
                // current EntityID.
                if (ColumnExists(Row, "SYSTEM_CURRENCY_ID"))
                {
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                    query.Prepare(" select ID, I_CURR_DIGITS  from VMFG.CURRENCY where TRACKING_CURRENCY = 'Y'");
                    query.FillDataSet(ds, "ROUNDING_INFO");
                    query.Close();
                }
                else
                {
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                    query.Prepare("select C.ID, C.I_CURR_DIGITS from VMFG.CURRENCY_ENTITY as CE outer join VMFG.CURRENCY as C " +
                                      " on CE.CURRENCY_ID = C.ID where CE.ENTITY_ID = ? AND CE.TRACKING_CURRENCY = 'Y' ");

                    // Parameters[0] binds the single ? placeholder in the statement.
                    query.Parameters[0] = entityID;
                    query.FillDataSet(ds, "ROUNDING_INFO");
                    query.Close();
                }

                return ds;
            }
        }


		/// <summary>
		/// Returns an empty string, not null, when the row has no EURO_CURRENCY_ID column, and the
		/// next two string properties follow the same rule.
		/// </summary>
		public string euroCurrencyID
		{
			get
			{
                if (!ColumnExists(this.Row, "EURO_CURRENCY_ID"))
                    return string.Empty;

                return this.Row.ToString("EURO_CURRENCY_ID");
			}
		}

        public string exchangeRateDate
		{
			get
			{
                if (!ColumnExists(this.Row, "XCHG_RATE_DATE"))
                    return string.Empty;

                return this.Row.ToString("XCHG_RATE_DATE");
			}
        }

        public string CostingMethod
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_METHOD"))
                    return string.Empty;

                return this.Row.ToString("COSTING_METHOD");
            }
        }

        /// <summary>
        /// True only when COSTING_METHOD is "A". With "S", StandardCosting is true instead, and any
        /// other value or a missing column makes both false.
        /// </summary>
        public bool ActualCosting
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_METHOD"))
                    return false;

                return this.Row.ToString("COSTING_METHOD") == "A";
            }
        }

        public bool StandardCosting
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_METHOD"))
                    return false;

                return this.Row.ToString("COSTING_METHOD") == "S";
            }
        }

        /// <summary>
        /// Reads COSTING_WIP_METHOD: "P" makes this property true and "A" makes ActualWipCosting
        /// true, so at most one of the two is true.
        /// </summary>
        public bool ProjectedWipCosting
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_WIP_METHOD"))
                    return false;

                return this.Row.ToString("COSTING_WIP_METHOD") == "P";
            }
        }

        public bool ActualWipCosting
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_WIP_METHOD"))
                    return false;

                return this.Row.ToString("COSTING_WIP_METHOD") == "A";
            }
        }
      
        public bool MfgInterfaceUsed
		{
			get
			{
                if (!ColumnExists(this.Row, "MFG_INTERFACE_USED"))
                    return false;

                return this.Row.ToString("MFG_INTERFACE_USED") == "Y";
			}
		}

		/// <summary>
		/// Goes through BurdenSource, so a missing BURDEN_SOURCE column gives an empty string there
		/// and therefore false here.
		/// </summary>
		public bool BurdenFromResource
		{
			get
			{
                return BurdenSource == "R";

			}
		}
        public string BurdenSource
        {
            get
            {
                if (!ColumnExists(this.Row, "BURDEN_SOURCE"))
                    return string.Empty;

                return this.Row.ToString("BURDEN_SOURCE");
            }
        }

		public string CountryID
		{
			get
			{
                if (!ColumnExists(this.Row, "COUNTRY_ID"))
                    return string.Empty;

                return this.Row.ToString("COUNTRY_ID");
			}
		}

        /// <summary>
        /// When the row lacks SYSTEM_CURRENCY_ID, looks up FUNCTIONAL_CURRENCY_ID on the
        /// ACCOUNTING_ENTITY row whose ID is EntityID. Every read runs this query again, and
        /// nothing is cached.
        /// </summary>
        public string SystemCurrencyID
        {
            get
            {
                if (ColumnExists(this.Row, "SYSTEM_CURRENCY_ID"))
                    return this.Row.ToString("SYSTEM_CURRENCY_ID");
                else
                {
                    string tmp = "";

                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                    query.Prepare("select FUNCTIONAL_CURRENCY_ID from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    // Read returns false when no row matches; tmp then stays empty, and that is
                    // what the property returns.
                    if (query.Read())
                    {
                        tmp = query.ToString("FUNCTIONAL_CURRENCY_ID");
                    }
                    query.Close();

                    return tmp;
                }
            }
        }
        
        /// <summary>
        /// Same pattern as SystemCurrencyID, falling back to DEF_LANGUAGE_ID from ACCOUNTING_ENTITY
        /// for EntityID.
        /// </summary>
        public string DefLanguageID
        {
            get
            {
                if (ColumnExists(this.Row, "DEF_LANGUAGE_ID"))
                    return this.Row.ToString("DEF_LANGUAGE_ID");
                else
                {
                    string tmp = "";

                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                    query.Prepare("select DEF_LANGUAGE_ID from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        tmp = query.ToString("DEF_LANGUAGE_ID");
                    }
                    query.Close();

                    return tmp;
                }
            }
        }
        
        
        /// <summary>
        /// "Y" is the only value read as true, whether it comes from the row or from the fallback
        /// query, and a missing entity row gives false.
        /// </summary>
        public bool VatEnabled
        {
            get
            {
                if (ColumnExists(this.Row, "VAT_ENABLED"))
                    return this.Row.ToString("VAT_ENABLED") == "Y";
                else
                {
                    string tmp = "";

                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                    query.Prepare("select VAT_ENABLED from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        tmp = query.ToString("VAT_ENABLED");
                    }
                    query.Close();

                    return tmp == "Y";
                }
            }
        }

        /// <summary>
        /// Needs VAT_ENABLED "Y" plus a registration. From the row, VAT_REGISTRATION must not be
        /// null; from the query, it must be a non-empty string. For example, VAT_ENABLED "Y" with
        /// no registration gives false.
        /// </summary>
        public bool NewVatEnabled
        {
            get
            {
                if (ColumnExists(this.Row, "VAT_ENABLED"))
                    return this.Row.ToString("VAT_ENABLED") == "Y" && !this.Row.IsNull("VAT_REGISTRATION");
                else
                {
                    string tmp = "";
                    string tmp2 = "";

                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                    query.Prepare("select VAT_ENABLED, VAT_REGISTRATION from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        tmp = query.ToString("VAT_ENABLED");
                        tmp2 = query.ToString("VAT_REGISTRATION");
                    }
                    query.Close();

                    return tmp == "Y" && tmp2.Length > 0;
                }
            }
        }


        public bool POCostingSource
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_SOURCE"))
                    return false;

                return this.Row.ToString("COSTING_SOURCE") == "P";
            }
        }

        /// <summary>
        /// True when COSTING_SOURCE is anything but "P" and ActualCosting holds. For example,
        /// COSTING_SOURCE "A" with COSTING_METHOD "A" gives true, but with COSTING_METHOD "S" gives
        /// false. So POCostingSource and this property are never both true.
        /// </summary>
        public bool APCostingSource
        {
            get
            {
                if (!ColumnExists(this.Row, "COSTING_SOURCE"))
                    return false;

                return this.Row.ToString("COSTING_SOURCE") != "P" && this.ActualCosting;
            }
        }

        /// <summary>
        /// This flag and the ones after it treat only "Y" as true and return false when their
        /// column is absent.
        /// </summary>
        public bool IntrastatEnabled
        {
            get
            {
                if (!ColumnExists(this.Row, "INTRASTAT_ENABLED"))
                    return false;

                return this.Row.ToString("INTRASTAT_ENABLED") == "Y";
            }
        }


        public bool WipVasEnabled
        {
            get
            {
                if (!ColumnExists(this.Row, "WIPVAS_ENABLED"))
                    return false;

                return this.Row.ToString("WIPVAS_ENABLED") == "Y";
            }
        }

        public bool WithholdingEnabled
        {
            get
            {
                if (!ColumnExists(this.Row, "WITHHOLD_ENABLED"))
                    return false;

                return this.Row.ToString("WITHHOLD_ENABLED") == "Y";
            }
        }


        public bool DDPEnabled
        {
            get
            {
                if (!ColumnExists(this.Row, "DDP_ENABLED"))
                    return false;

                return this.Row.ToString("DDP_ENABLED") == "Y";
            }
        }

        public bool FifoByLocation
        {
            get
            {
                if (!ColumnExists(this.Row, "FIFO_BY_LOCATION"))
                    return false;

                return this.Row.ToString("FIFO_BY_LOCATION") == "Y";
            }
        }

        public bool AddLocOnTheFly
        {
            get
            {
                if (!ColumnExists(this.Row, "ADD_LOC_ON_FLY"))
                    return false;

                return this.Row.ToString("ADD_LOC_ON_FLY") == "Y";
            }
        }


        /// <summary>
        /// Returned as stored, with no check on its value, and empty when the column is absent.
        /// </summary>
        public string PurcQuoteType
        {
            get
            {
                if (!ColumnExists(this.Row, "PURC_QUOTE_TYPE"))
                    return string.Empty;

                return this.Row.ToString("PURC_QUOTE_TYPE");
            }
        }


        public bool IssueNegative
        {
            get
            {
                if (!ColumnExists(this.Row, "ISSUE_NEGATIVE"))
                    return false;

                return this.Row.ToString("ISSUE_NEGATIVE") == "Y";

            }
        }

        /// <summary>
        /// Unlike the others, this property does not test for the column first. Any exception
        /// thrown while reading DEVIATION_REQUIRED is caught, and the result is then false.
        /// </summary>
        public bool DeviationRequired
        {
            get
            {
                try
                {
                    return this.Row.ToString("DEVIATION_REQUIRED") == "Y";
                }
                catch { }

                return false;
            }
        }

        /// <summary>
        /// Looks the name up in the columns of the row's table, so row must not be null.
        /// </summary>
        private bool ColumnExists(DataRow row, string colName)
        {
            return row.Table.Columns.Contains(colName);
        }

		#region Auto-generated methods

		public virtual DataSet Browse
			(string columnNames, string searchCondition, string sortColumns)
		{
			// Same as the paged overload with zero for startRecord and maxRecords.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse
			(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}


		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		/// <summary>
		/// Find takes no key here, unlike Exists, which wraps applGlobalID in a one-element array
		/// for the single key column ID.
		/// </summary>
		public virtual void Find()
		{
			InvokeFind();
		}

		public virtual bool Exists(string applGlobalID)
		{
			return InvokeExists(new object[] {applGlobalID} );
		}

		#endregion

  
	}

	internal class ApplGlobalServicedComponent7x : ServicedDocument
	{

		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(ApplGlobalDataDocument7x);
			}
		}

		#endregion

	}

	internal class ApplGlobalDataDocument7x : DataDocument
	{

		public ApplGlobalDataDocument7x() : base()
		{
			// Declares ACCOUNTING_ENTITY in schema VMFG, with ID as the key column whose value
			// Exists passes in.
			DeclareTable("VMFG", "ACCOUNTING_ENTITY", "ID" );
		}
	}

}
