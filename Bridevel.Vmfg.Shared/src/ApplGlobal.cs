/*
 * Exposes the application-global settings row as typed properties and falls back to the database
 * when the loaded row lacks a column. Most properties first call ColumnExists on Row. When the
 * column is present they read it from Row; otherwise they query VMFG.ACCOUNTING_ENTITY by the
 * entityID field or VMFG.SITE by the siteID field. Callers therefore set EntityID or SiteID before
 * reading a property whose fallback binds it, and the settings properties all read Row. Many
 * boolean fallbacks put the wanted flag value in the WHERE clause, so any returned row means true.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using System.Data.OleDb;

namespace Bridevel.Vmfg.Shared
{
	[Serializable()] public class ApplGlobal : BusinessDocument
	{
		#region private

		/// <summary>
		/// Bound as the parameter of the fallback queries that filter VMFG.ACCOUNTING_ENTITY by ID,
		/// and returned by MfgEntityID when the row has no MFG_ENTITY_ID column; it starts empty
		/// and changes only through EntityID.
		/// </summary>
		private string entityID = "";
		/// <summary>
		/// Bound as the parameter of the fallback queries against VMFG.SITE (AddLocOnTheFly,
		/// IssueNegative, DeviationRequired, AccountingEntityID) and of FunctionalCurrencyID's
		/// site-to-entity join.
		/// </summary>
		private string siteID = "";	
		#endregion

		#region Class Constructors

		public ApplGlobal() : base() {}
		public ApplGlobal(string databaseInstanceName) : base(databaseInstanceName) {}

		#endregion Class Constructors

		#region BusinessDocument Overrides

		public override Type DataObjectType {
			get {
				#region Code
				return typeof(ApplGlobalDataDocument);
				#endregion Code
			}
		}

		public override Type ServicedComponentType {
			get {
				#region Code
				return typeof(ApplGlobalServicedComponent);
				#endregion Code
			}
		}

		#endregion BusinessDocument Overrides

		#region properties

		public string EntityID
		{
			set {
                entityID = value;
			}
			get {
                return entityID;
			}
		}
		public string SiteID
		{
			set {
                siteID = value;
			}
            get {
                return siteID;
			}
		}

		/// <summary>
		/// Prefers the row's MFG_ENTITY_ID column; without it, it returns whatever EntityID was set
		/// to and runs no query.
		/// </summary>
		public string MfgEntityID{
            get {
                if (ColumnExists(Row, "MFG_ENTITY_ID"))
                    return Row.ToString("MFG_ENTITY_ID");
                else
                    return entityID;
            }
		}

        /// <summary>
        /// Builds a new DataSet on every read with one table, ROUNDING_INFO, that holds currency ID
        /// and I_CURR_DIGITS for tracking currencies.
        /// </summary>
        public DataSet CurrencyDataSet {
            get {
                DataSet dataSet = new DataSet();
                Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();
                if (ColumnExists(Row, "SYSTEM_CURRENCY_ID")) {//global is created from setup
                    // With SYSTEM_CURRENCY_ID in the row, tracking currencies come from
                    // VMFG.CURRENCY alone, with no entity filter.
                    query.Prepare(" select ID, I_CURR_DIGITS  from VMFG.CURRENCY where TRACKING_CURRENCY = 'Y'");
                    query.FillDataSet(dataSet, "ROUNDING_INFO");
                    query.Close();
                }
                else {
                    // Without that column, the tracking flag comes from CURRENCY_ENTITY for the
                    // current entityID and CURRENCY supplies the digits; both branches fill the
                    // same table name, so callers read one shape.
                    query.Prepare("select C.ID, C.I_CURR_DIGITS from VMFG.CURRENCY_ENTITY as CE outer join VMFG.CURRENCY as C  on CE.CURRENCY_ID = C.ID where CE.ENTITY_ID = ? AND CE.TRACKING_CURRENCY = 'Y' ");
                    query.Parameters[0] = entityID;
                    query.FillDataSet(dataSet, "ROUNDING_INFO");
                    query.Close();
                }
                return dataSet;
            }
        }

		/// <summary>
		/// Returns the id of euro currency
		/// </summary>
		public string euroCurrencyID{
			get{
                // Never queries: when the EURO_CURRENCY_ID column is absent, the result is an
                // empty string rather than a lookup.
                if (ColumnExists(Row, "EURO_CURRENCY_ID"))
                    return Row.ToString("EURO_CURRENCY_ID");
                else
                    return string.Empty;
			}
		}

		/// <summary>
		/// Returns the exchange rate date for the entity
		/// </summary>
		public string exchangeRateDate{
			get{
                if (ColumnExists(Row, "XCHG_RATE_DATE")) 
                {
                    return Row.ToString("XCHG_RATE_DATE");
                    }
                else
                {
                    // The using block disposes the query on both returns inside it, so no explicit
                    // Close is needed, unlike the currency and language lookups further down.
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select XCHG_RATE_DATE from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                        {
                            return query.ToString("XCHG_RATE_DATE");

                        }
                        else
                        {
                            return string.Empty;
                    }

                }
			}
		}

        }

		/// <summary>
		/// Returns the raw costing method code; ActualCosting and StandardCosting compare the same
		/// column against 'A' and 'S'.
		/// </summary>
		public string CostingMethod{
			get
            {
                if (ColumnExists(Row, "COSTING_METHOD")) {
                    return Row.ToString("COSTING_METHOD");
				}
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COSTING_METHOD from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                        {
                            return query.ToString("COSTING_METHOD");

                        }
                        else
                        {
                            return string.Empty;

                        }
                    }
                }
			}
		}

        /// <summary>
        /// True when COSTING_METHOD is 'A'. The fallback query filters on 'A', so for an entity
        /// whose method is 'S' no row comes back, Read fails and the result is false.
        /// </summary>
        public bool ActualCosting
        {
			get{
                if (ColumnExists(Row, "COSTING_METHOD")) {
                    return Row.ToString("COSTING_METHOD") == "A" ? true : false;
					}
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COSTING_METHOD from VMFG.ACCOUNTING_ENTITY where COSTING_METHOD = 'A' AND ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
                }
			}
		}

        /// <summary>
        /// Mirrors ActualCosting for 'S'; a value that is neither 'A' nor 'S' makes both properties
        /// false.
        /// </summary>
        public bool StandardCosting
        {
            get
            {
                if (ColumnExists(Row, "COSTING_METHOD"))
                {
                    return Row.ToString("COSTING_METHOD") == "S" ? true : false;
                    }
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COSTING_METHOD from VMFG.ACCOUNTING_ENTITY where COSTING_METHOD = 'S' AND ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
                }
            }
        }

		/// <summary>
		/// Checks COSTING_WIP_METHOD for 'P'; ActualWipCosting checks the same column for 'A' in
		/// the same way.
		/// </summary>
		public bool ProjectedWipCosting{
			get{
                if (ColumnExists(Row, "COSTING_WIP_METHOD")) {
                    return Row.ToString("COSTING_WIP_METHOD") == "P" ? true : false;
				}
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COSTING_WIP_METHOD from VMFG.ACCOUNTING_ENTITY where COSTING_WIP_METHOD = 'P' AND ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
                }
			}
		}

		public bool ActualWipCosting{
			get{
                if (ColumnExists(Row, "COSTING_WIP_METHOD")) {
                    return Row.ToString("COSTING_WIP_METHOD") == "A" ? true : false;
				}
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COSTING_WIP_METHOD from VMFG.ACCOUNTING_ENTITY where COSTING_WIP_METHOD = 'A' AND ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
                }
			}
		}

        /// <summary>
        /// Has no database fallback: when MFG_INTERFACE_USED is not in the row, the answer is
        /// false.
        /// </summary>
        public bool MfgInterfaceUsed {
			get{
                if (!ColumnExists(Row, "MFG_INTERFACE_USED")) {
                    return false;
				}
                return Row.ToString("MFG_INTERFACE_USED")== "Y"?true:false;
			}
		}

        /// <summary>
        /// True only for BURDEN_SOURCE 'R'; BurdenSource returns the raw code through the same
        /// row-then-entity lookup.
        /// </summary>
        public bool BurdenFromResource {
			get {
                if (ColumnExists(Row, "BURDEN_SOURCE")) {
                    return Row.ToString("BURDEN_SOURCE") == "R" ? true : false; ;
				}
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select BURDEN_SOURCE from VMFG.ACCOUNTING_ENTITY where BURDEN_SOURCE = 'R' AND ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
                }
			}
		}

        public string BurdenSource {
            get {
                if (ColumnExists(Row, "BURDEN_SOURCE")) {
                    return Row.ToString("BURDEN_SOURCE");
                }
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select BURDEN_SOURCE from VMFG.ACCOUNTING_ENTITY where  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                        {
                            return query.ToString("BURDEN_SOURCE");

                        }
                        else
                        {
                            return string.Empty;
                        }

                    }
                }
            }
		}

        /// <summary>
        /// Reads the row column first, then the entity's COUNTRY_ID, and returns empty when no
        /// entity row is read.
        /// </summary>
        public string CountryID {
            get {
                if (ColumnExists(Row, "COUNTRY_ID")) {
                    return Row.ToString("COUNTRY_ID");
                }
                else
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COUNTRY_ID from VMFG.ACCOUNTING_ENTITY where  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read())
                        {
                            return query.ToString("COUNTRY_ID");

                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
		}

        /// <summary>
        /// Without SYSTEM_CURRENCY_ID in the row, the entity's FUNCTIONAL_CURRENCY_ID stands in for
        /// it; currencyId stays empty when no entity row is read.
        /// </summary>
        public string SystemCurrencyID {
            get {
                if (ColumnExists(Row, "SYSTEM_CURRENCY_ID")) 
                {
                    return Row.ToString("SYSTEM_CURRENCY_ID");
				}
				else
                {
                    string currencyId = "";
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();
                    query.Prepare("select FUNCTIONAL_CURRENCY_ID from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        currencyId = query.ToString("FUNCTIONAL_CURRENCY_ID");
                    }
                    // Closed explicitly because this query is not wrapped in a using block.
                    query.Close();
                    return currencyId; ;
                }
			}
		}

		/// <summary>
		/// Shares SystemCurrencyID's row column, but its fallback starts from the site: siteID
		/// selects a VMFG.SITE row, and the left outer join reaches that site's accounting entity
		/// for its functional currency. It therefore depends on SiteID being set, while
		/// SystemCurrencyID depends on EntityID.
		/// </summary>
		public string FunctionalCurrencyID
		{
			get
			{
                if (ColumnExists(Row, "SYSTEM_CURRENCY_ID"))
					return Row.ToString("SYSTEM_CURRENCY_ID");
					else
					{
						string currencyId = "";
                        Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();

                        // ENTITY_ID and SITE_ID are selected as well, but only
                        // FUNCTIONAL_CURRENCY_ID is read below.
                        query.Prepare("select AE.FUNCTIONAL_CURRENCY_ID as FUNCTIONAL_CURRENCY_ID,  AE.ID as ENTITY_ID, S.ID as SITE_ID FROM VMFG.SITE S " +
							"LEFT OUTER JOIN VMFG.ACCOUNTING_ENTITY AE ON S.ENTITY_ID = AE.ID where S.ID = ? ");
						query.Parameters[0] = siteID;
						query.Execute();
						if(query.Read())
						{
							currencyId = query.ToString("FUNCTIONAL_CURRENCY_ID");
						}
						query.Close();
						return currencyId;;
					}
			}
		}

        /// <summary>
        /// Follows the same row-then-entity pattern and returns empty when no entity row is read.
        /// </summary>
        public string DefLanguageID {
            get {
                if (ColumnExists(Row, "DEF_LANGUAGE_ID")) {
                    return Row.ToString("DEF_LANGUAGE_ID");
                }
                else
                {
                    string defLanguageID = "";
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();
                    query.Prepare("select DEF_LANGUAGE_ID from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        defLanguageID = query.ToString("DEF_LANGUAGE_ID");
                    }
                    query.Close();
                    return defLanguageID; ;
                }
            }
        }

        /// <summary>
        /// Returns empty whenever SYSTEM_CURRENCY_ID is in the row, the same column CurrencyDataSet
        /// uses to pick its branch. Otherwise it looks up the ENTITY_ID of the site given by
        /// siteID. The braces that follow form a plain block that runs only when the early return
        /// did not.
        /// </summary>
        public string AccountingEntityID {
            get {
                if (ColumnExists(Row, "SYSTEM_CURRENCY_ID")) 
                    return string.Empty;

                {
                    string entityId = "";
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();
                    query.Prepare("select ENTITY_ID  from VMFG.SITE where ID = ? ");
                    // Binds siteID rather than entityID because the entity is derived from the
                    // site here.
                    query.Parameters[0] = siteID;
                    query.Execute();
                    if (query.Read())
                    {
                        entityId = query.ToString("ENTITY_ID");
                    }
                    query.Close();
                    return entityId; ;
                }
            }
        }
        #region Multi-VAT

        /// <summary>
        /// True only when VAT_ENABLED is 'Y'; when no entity row is read, vatEnabled stays empty
        /// and the result is false.
        /// </summary>
        public bool VatEnabled {
            get {
                if (ColumnExists(Row, "VAT_ENABLED")) {
                    return Row.ToString("VAT_ENABLED") == "Y";
                }
                else
                {
                    string vatEnabled = "";
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();
                    query.Prepare("select VAT_ENABLED from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read()) {
                        vatEnabled = query.ToString("VAT_ENABLED");
                    }
                    query.Close();    
                    return vatEnabled == "Y";
                }
            }
        }

        /// <summary>
        /// Also requires a VAT registration. The row branch tests VAT_REGISTRATION for null, while
        /// the query branch tests the length of the returned string, so each branch applies its own
        /// test to the same column.
        /// </summary>
        public bool NewVatEnabled {
            get {
                if (ColumnExists(Row, "VAT_ENABLED")) {
                    return Row.ToString("VAT_ENABLED") == "Y" && !Row.IsNull("VAT_REGISTRATION");
                }
                else
                {
                    string vatEnabled = "";
                    string vatRegNo = "";
                    Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery();
                    query.Prepare("select VAT_ENABLED, VAT_REGISTRATION from VMFG.ACCOUNTING_ENTITY where ID = ? ");
                    query.Parameters[0] = entityID;
                    query.Execute();
                    if (query.Read()) {
                        vatEnabled = query.ToString("VAT_ENABLED");
                        vatRegNo = query.ToString("VAT_REGISTRATION");
                    }
                    query.Close();    
                    return vatEnabled == "Y" && vatRegNo.Length > 0;
                }
            }
        }
        #endregion

        /// <summary>
        /// True when COSTING_SOURCE is 'P', read from the row or, when the column is absent, found
        /// by a query filtered on 'P'.
        /// </summary>
        public bool POCostingSource {
            get {
                if (!ColumnExists(Row, "COSTING_SOURCE")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COSTING_SOURCE from VMFG.ACCOUNTING_ENTITY where COSTING_SOURCE = 'P' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("COSTING_SOURCE") == "P";
                }
            }
        }

        /// <summary>
        /// Requires both a COSTING_SOURCE other than 'P' and ActualCosting. In the query branch
        /// ActualCosting is read while this query is still open, and it may run its own query if
        /// the row lacks COSTING_METHOD. Example: a source of 'P' gives false in either branch
        /// without consulting ActualCosting; a source other than 'P' with method 'S' also gives
        /// false.
        /// </summary>
        public bool APCostingSource {
            get {
                if (!ColumnExists(Row, "COSTING_SOURCE")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        // Filters on <> 'P', so a returned row means only that the source is not
                        // 'P'; the costing method is checked separately.
                        query.Prepare("select COSTING_SOURCE from VMFG.ACCOUNTING_ENTITY where COSTING_SOURCE <> 'P' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            if(ActualCosting)
                                return true;
                            else
                                return false;
                            
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("COSTING_SOURCE") != "P" && ActualCosting;
                }
            }
        }
        
        /// <summary>
        /// The flags from here through FifoByLocation share one shape: the row column is compared
        /// to 'Y' when present; otherwise a query filtered on 'Y' for entityID runs, and a
        /// successful Read means true.
        /// </summary>
        public bool IntrastatEnabled {
            get {
                if (!ColumnExists(Row, "INTRASTAT_ENABLED")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select INTRASTAT_ENABLED from VMFG.ACCOUNTING_ENTITY where INTRASTAT_ENABLED = 'Y' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("INTRASTAT_ENABLED") == "Y";
                }
            }
        }
        public bool WipVasEnabled {
            get {
                if (!ColumnExists(Row, "WIPVAS_ENABLED")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select WIPVAS_ENABLED from VMFG.ACCOUNTING_ENTITY where WIPVAS_ENABLED = 'Y' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("WIPVAS_ENABLED") == "Y";
                }
            }
        }
        public bool WithholdingEnabled {
            get {
                if (!ColumnExists(Row, "WITHHOLD_ENABLED")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select WITHHOLD_ENABLED from VMFG.ACCOUNTING_ENTITY where WITHHOLD_ENABLED = 'Y' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("WITHHOLD_ENABLED") == "Y";
                }
            }
        }
        public bool DDPEnabled {
            get {
                if (!ColumnExists(Row, "DDP_ENABLED")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select DDP_ENABLED from VMFG.ACCOUNTING_ENTITY where DDP_ENABLED = 'Y' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("DDP_ENABLED") == "Y";
                }
            }
        }

        public bool FifoByLocation {
            get {
                if (!ColumnExists(Row, "FIFO_BY_LOCATION")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select FIFO_BY_LOCATION from VMFG.ACCOUNTING_ENTITY where FIFO_BY_LOCATION = 'Y' and  ID = ? ");
                        query.Parameters[0] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("FIFO_BY_LOCATION") == "Y";
                }
            }
        }

        /// <summary>
        /// Site-level flag. Unlike the entity flags, its fallback reads the value from the site row
        /// rather than filtering on 'Y', then compares it; when no site row is read, the result is
        /// false.
        /// </summary>
        public bool AddLocOnTheFly {
            get {

                if (!ColumnExists(Row, "ADD_LOC_ON_FLY")) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select ADD_LOC_ON_FLY from VMFG.SITE where ID = ? ");
                        query.Parameters[0] = siteID;
                        query.Execute();
                        if (query.Read()) {
                            return query.ToString("ADD_LOC_ON_FLY") == "Y";
                        }
                        else {
                            return false;
                        }
                    }
                }
                else {
                    return Row.ToString("ADD_LOC_ON_FLY") == "Y";
                }
            }
        }

        /// <summary>
        /// Has no fallback query; a missing column gives an empty string.
        /// </summary>
        public string PurcQuoteType {
            get {
			    if(!ColumnExists(Row, "PURC_QUOTE_TYPE")){
					return string.Empty;
				}
				return Row.ToString("PURC_QUOTE_TYPE");
			}
		}

        /// <summary>
        /// need to retain for Backward compatibility of the Combo box
        /// </summary>
        public bool CommissionSupport {
            // Chooses its source by database version, not by column presence. On MultiSite
            // databases it queries the entity's COMMISSION_SUPPORT filtered on 'Y'; on older ones
            // it reads COMMISSION_SUPPORT from the row without a ColumnExists check.
            get {
                if (MultiSite) {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select COMMISSION_SUPPORT from VMFG.ACCOUNTING_ENTITY where ID = ? and COMMISSION_SUPPORT = 'Y'");
                        // Uses the EntityID property, which returns the same entityID field the
                        // other fallbacks bind.
                        query.Parameters[0] = EntityID;
                        query.Execute(); 
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
                }
                else {
                    return Row.ToString("COMMISSION_SUPPORT") == "Y";

                }
            }
        }

		/// <summary>
		/// Site-level flag read from the row, or else from VMFG.SITE for siteID with the query
		/// filtered on 'Y'.
		/// </summary>
		public bool IssueNegative
		{
			get
			{
                if (!ColumnExists(Row, "ISSUE_NEGATIVE"))
                {
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select ISSUE_NEGATIVE from VMFG.SITE where  ISSUE_NEGATIVE = 'Y' and ID = ? ");
                        query.Parameters[0] = siteID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
                    }
				}
				else
				{
                    return Row.ToString("ISSUE_NEGATIVE") == "Y";
				}
			}
		}

        /// <summary>
        /// Works like IssueNegative for DEVIATION_REQUIRED, with the row branch tested first.
        /// </summary>
        public bool DeviationRequired
		{
			get
			{
                if (ColumnExists(Row, "DEVIATION_REQUIRED")) 
				{
                    return Row.ToString("DEVIATION_REQUIRED") == "Y";
                }
				else
				{
                    using (Bridevel.BusinessLogic.BusinessObject.Query query = NewQuery())
                    {
                        query.Prepare("select DEVIATION_REQUIRED from VMFG.SITE where  DEVIATION_REQUIRED = 'Y' and ID = ? ");
                        query.Parameters[0] = siteID;
                        query.Execute();
                        if (query.Read())
                            return true;
                        else
                            return false;
				}
			}
		}
		}

        /// <summary>
        /// Reads DBVERSION from the row without a ColumnExists check and compares it to "7.1.0"
        /// through CompareDataspaceVersions; a result of zero or more counts as multi-site, and
        /// CommissionSupport branches on this.
        /// </summary>
        public bool MultiSite {
            get {
                string dbVersion = Row.ToString("DBVERSION");
                // only databses at release 7.1+ have supporting functionality
                int result = CompareDataspaceVersions(dbVersion, "7.1.0");

                return result >= 0;
			}
		}


		/// <summary>
		/// Checks the column set of the row's table, not the row's value, so a present column that
		/// holds null still counts as existing; this test decides between the row and the database
		/// in most properties above.
		/// </summary>
		private bool ColumnExists(Bridevel.Data.DataRow row, string colName) {
			return ((System.Data.DataTable)((DataTable)row.Table)).Columns.Contains(colName);
		}

		#endregion

		#region Module Methods

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns) {
			#region Code
			// Passes zero for both startRecord and maxRecords; unlike AltIndustryCode, this class
			// has no overload that lets the caller set them.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
			#endregion Code
		}

		public virtual void Load() {
			#region Code
			this.InvokeLoad();
			#endregion Code
		}

		public virtual void LoadByIdentity(string recordIdentity) {
			#region Code
			this.InvokeLoadByIdentity(recordIdentity);
			#endregion Code
		}

		/// <summary>
		/// Takes no key, unlike Exists and LoadByIdentity.
		/// </summary>
		public virtual void Find() {
			#region Code
			this.InvokeFind();
			#endregion Code
		}

		public virtual bool Exists(string applGlobalID){
			#region Code
			return this.InvokeExists(applGlobalID);
			#endregion Code
		}

		/// <summary>
		/// Internal, so only code in this assembly can save this settings document.
		/// </summary>
		internal virtual void Save() {
			#region Code
			this.InvokeSave();
			#endregion Code
		}

		#endregion Module Methods

		#region Datset Methods

		/// <summary>
		/// Adds a row with the given ID to the in-memory ApplGlobal table and returns it; like Save
		/// it is internal, so only code in this assembly can create global rows.
		/// </summary>
		internal virtual DataRow NewApplGlobalRow(string applGlobalID) {
			#region Code
			DataRow row = (DataRow)(Tables["ApplGlobal"].NewRow());
			row["ID"] = applGlobalID;
			Tables["ApplGlobal"].Rows.Add((System.Data.DataRow)row);
			return row;
			#endregion Code
		}

		#endregion Datset Methods
	}

	/// <summary>
	/// Links serviced access for ApplGlobal to ApplGlobalDataDocument, the same data type
	/// ApplGlobal reports.
	/// </summary>
	public class ApplGlobalServicedComponent : Bridevel.DataLogic.ServicedDocument
	{
		public override Type DataObjectType {
			get {
				#region Code
				return typeof(ApplGlobalDataDocument);
				#endregion Code
			}
		}

		public ApplGlobalServicedComponent() : base() {}

	}

	public class ApplGlobalDataDocument : Bridevel.DataLogic.DataDocument
	{
		public ApplGlobalDataDocument() : base() {
			// Declares VMFG.APPLICATION_GLOBAL with ID as its only listed column, the kind of
			// value NewApplGlobalRow sets and Exists takes.
			DeclareTable("VMFG", "APPLICATION_GLOBAL", new string[]{"ID"});
		}
	}
}
