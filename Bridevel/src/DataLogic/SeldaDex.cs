/*
 * Builds a BOD as XML from a DataSet and stores it with Dbms.WriteEsbOutBox. The noun, verb and
 * action come from the data object's SeldaDexAttribute, then from the SHARED.SOA_NOUN table, then
 * from DataSet extended properties. Callers run Init to load the class name, noun configuration
 * and overrides, then Create, which checks the active flag, builds the XML with GetXml and saves
 * it. GetXml goes through WriteXml, which records the document in SHARED.SOA_ID_MAP before
 * WriteXmlHelper runs a fixed sequence of virtual OnWrite hooks that subclasses fill, chiefly
 * OnWriteBodContent. The public Write* helpers format IDs, dimensions, addresses and contacts,
 * using per-instance caches of noun and dimension rows and IDs read lazily from instance settings.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.ComponentModel;

using Bridevel.Data;

namespace Bridevel.DataLogic
{
    /// <summary>
    /// Signature of the SeldaDexCreateBod event, which WriteXmlHelper raises before any XML is
    /// written, passing the current Noun.
    /// </summary>
    public delegate void SeldaDexCreateBodEventHandler(object sender, SeldaDexCreateBodEventArgs e);

    /// <summary>
    /// Base class for one kind of BOD: subclasses supply the noun-specific content through the
    /// protected hooks, while this class keeps the noun state, derives IDs and writes the common
    /// envelope. Verb, action, document ID and sample options live in fields and are changed by
    /// Init and Create, so one instance reflects whatever dataset it last handled.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class SeldaDex : IDisposable
    {
        #region Constants

        /// <summary>
        /// Returned by ComponentID when no usable logical ID has been set.
        /// </summary>
        const string BodComponentID = "ERP";
        /// <summary>
        /// These three values are returned unchanged by VersionID, VariationID and
        /// ConfirmationCode; nothing in this class varies them per document.
        /// </summary>
        const string BodVersionID = "1";
        const string BodVariationID = "1";
        const string BodConfirmationCode = "OnError";

        #endregion

        #region Special Lists

        /// <summary>
        /// These strings are dimension IDs, looked up in SHARED.SOA_DIMENSION by
        /// GetDimensionConfiguration and passed to WriteDimensionElement; for example the address
        /// helpers use CountrySubDivision, Countries and PostalCodes. Person and ChartOfAccounts
        /// are also matched as noun names in IsVmfgNoun, GetVmfgNoun and GetVmfgNounConfiguration,
        /// and CustomerPartyMaster in GetVmfgNoun.
        /// </summary>
        public const string AccountingBookType = "Accounting Book Types";
        public const string AccountingBookDefinitionStatus = "AccountingBookDefinitionStatus";
        public const string AccountingChartStatus = "Accounting Chart Status";
        public const string AccountingEntities = "Accounting Entities";
        public const string AccountTypes = "Account Types";
        public const string AccountSubTypes = "Account Sub-types";
        public const string AllowanceReasons = "Allowance Reasons";
        public const string BillOfResourcesStatus = "BillOfResourcesStatus";
        public const string BookCurrencies = "Book Currencies";
        public const string CanadianProvinces = "Canadian Provinces";
        public const string ChartOfAccounts = "ChartOfAccounts";
        public const string ChartOfAccountStatus = "Chart Of Accounts Status";
        public const string CodeListTypes = "Code List Types";
        public const string CodeLists = "Code Lists";
        public const string CommunicationUseCodes = "Communication Use Codes";
        public const string Competencies = "Competencies";
        public const string CommodityCodes = "Commodity Codes";
        public const string CostCenters = "Cost Centers";
        public const string Countries = "Countries";
        public const string CountrySubDivision = "Country Sub-divisions";
        public const string Currency = "Currency";
        public const string CurrencyExchangeRateStatus = "Currency Exchange Rate Status";
        public const string CurrencyRateType = "CurrencyRateType";
        public const string CustomerAccountStatus = "Customer Account Status";
        public const string CustomerAccountType = "Customer Account Type";
        public const string CustomerPriceGroup = "Customer Price Group";
        public const string CustomerPartyMaster = "CustomerPartyMaster";
        public const string CustomerStatus = "Customer Status";
        public const string DebitCreditIndicators = "Debit Credit Indicators";
        public const string Departments = "Departments";
        public const string DocumentTypes = "Document Types";
        public const string ForecastPeriodTypes = "Forecast Period Types";
        public const string FranceDepartments = "France - Departments";
        public const string FreeBusy = "FreeBusy";
        public const string FreightTerms = "Freight Terms";
        public const string Genders = "Genders";
        public const string GenericStatus = "Generic Status";
        public const string HazardousMaterialCodes = "Hazardous Material Codes";
        public const string HazardousMaterialsMarinePolutionLevels = "Hazardous Materials - Marine Polution Levels";
        public const string HierarchyStatus = "Hierarchy Status";
        public const string HoldReasonCodes = "Hold Reason Codes";
        public const string InventoryAdjustmentReasonCodes = "Inventory Adjustment Reason Codes";
        public const string InventoryAdjustmentStatus = "Inventory Adjustment Status";
        public const string InvoiceStatusCustomer = "Invoice Status (Customer)";
        public const string InvoiceStatusSupplier = "Invoice Status (Supplier)";
        public const string Incoterms = "Incoterms";
        public const string ItemStatus = "Item Status";
        public const string JobCodes = "Job Codes";
        public const string JournalOrigins = "Journal Origins";
        public const string JournalStatus = "Journal Status";
        public const string JournalUsages = "Journal Usages";
        public const string JournalWarningParameters = "Journal Warning Parameters";
        public const string JournalWarnings = "Journal Warnings";
        public const string Languages = "Languages";
        public const string LedgerTypes = "Ledger Types";
        public const string LedgerSetupStatus = "Ledger Setup Status";
        public const string LineTypes = "Line Types";
        public const string Locales = "Locales";
        public const string Locations = "Locations";
        public const string MaritalStatus = "Marital Status";
        public const string OpportunityStages = "Opportunity Stages";
        public const string OpportunityStatus = "Opportunity Status";
        public const string OriginatingCurrencies = "Originating Currencies";
        public const string OwnershipCode = "Ownership Code";
        public const string PartPriceGroup = "Part Price Group";
        public const string PayableTransactionStatus = "Payable Transaction Status";
        public const string PayableStyles = "Payable Styles";
        public const string PaymentBasis = "Payment Basis";
        public const string PaymentMethods = "Payment Methods";
        public const string Person = "Person";
        public const string PersonnelCategories = "Personnel Categories";
        public const string PersonnelStatus = "Personnel Status";
        public const string PlanningMethods = "Planning Methods";
        public const string PostalCodes = "Postal/ZIP Codes";
        public const string Priorities = "Priorities";
        public const string ProductLines = "Product Lines";
        public const string ProductionOrderStatus = "ProductionOrderStatus";
        public const string PurchaseOrderStatus = "Purchase Order Status";
        public const string Qualifications = "Qualifications";
        public const string QuoteStatusCustomer = "Quote Status (Customer)";
        public const string QuoteStatusSupplier = "Quote Status (Supplier)";
        public const string ReasonForCharge = "Reason for Charge";
        public const string ReceivableStyles = "Receivable Styles";
        public const string ReceivableTransactionStatus = "Receivable Transaction Status";
        public const string ReceiveDeliveryStatus = "Receive Delivery Status";
        public const string RemittanceAdviceStatus = "Remittance Advice Status";
        public const string RequisitionStatus = "Requisition Status";
        public const string RevaluationProfileTypes = "Revaluation Profile Types";
        public const string RFQStatusCustomer = "RFQ Status (Customer)";
        public const string RFQStatusSupplier = "RFQ Status (Supplier)";
        public const string Roles = "Roles";
        public const string SalesOrderStatus = "Sales Order Status";
        public const string SalesStage = "SalesStage";
        public const string SalesTaskCategory = "SalesTaskCategory";
        public const string SalesTaskStatus = "SalesTaskStatus";
        public const string ScheduleTypes = "Schedule Types";
        public const string ServiceLevels = "Service Levels";
        public const string ShipmentStatusCustomer = "Shipment Status (Customer)";
        public const string ShipmentStatusSupplier = "Shipment Status (Supplier)";
        public const string ShipAdrPriceGroup = "ShipAdr Price Group";
        public const string ShortShipmentReasons = "Short Shipment Reasons";
        public const string SimpleStatus = "SimpleStatus";
        public const string Skills = "Skills";
        public const string SourceCurrencies = "Source Currencies";
        public const string SpecialPriceAuthorizationCodes = "Special Price Authorization Codes";
        public const string TaxClassifications = "Tax Classifications";
        public const string TaxExemptCodes = "Tax Exempt Codes";
        public const string Territories = "Territories";
        public const string ToxicityZones = "Toxicity Zones";
        public const string TransportationMethod = "Transportation Method";
        public const string UnitCategories = "Unit Categories";
        public const string UnitCodes = "Unit Codes";
        public const string UnitPackagingTypes = "Unit Packaging Types";
        public const string UPCPackingLevels = "UPC Packing Levels";
        public const string USStates = "US States";
        public const string WageTypes = "Wage Types";
        public const string WageGroupCode = "WageGroupCode";
        public const string WorkshiftIDs = "Workshift IDs";

        #endregion

        #region Fields

        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool disposed;
        private string name;
        private string noun;
        /// <summary>
        /// Verb and action are first taken from the attribute in the constructor, then adjusted by
        /// Init, by the setters and by the ESB_VERB and ESB_ACTION extended properties.
        /// </summary>
        private SeldaDexVerbType verb;
        private bool isSOR;
        /// <summary>
        /// Seeded from the attribute's verb in the constructor, then overwritten by the SYNC and
        /// PROCESS columns whenever a SOA_NOUN row for the current noun is read; Init uses them to
        /// force the verb.
        /// </summary>
        private bool canSync;
        private bool canProcess;
        private SeldaDexActionType action;
        /// <summary>
        /// Each of these ID fields holds either a value set through its property or one loaded
        /// lazily from instance settings; null or empty counts as unset, so the property getter
        /// tries the lookup again on the next read.
        /// </summary>
        private string logicalID;
        private string orgNode;
        private string documentID;
        private string tenantID;
        private string locationID;
        private string languageID;
        /// <summary>
        /// Passed through untouched to the outbox write in SaveToOutBox.
        /// </summary>
        private string referenceID;
        private string accountingEntityID;
        /// <summary>
        /// Assigned only by GetSampleInfo; ShouldCreateSample looks only at sampleDirectory.
        /// </summary>
        private bool createSamples;
        /// <summary>
        /// Cleared and refilled from the ESB_SAMPLE_BOD_PATH extended property each time
        /// GetSampleBODOptions runs, so a directory set through SampleDirectory survives only until
        /// the next Init or Create.
        /// </summary>
        private string sampleDirectory;
        /// <summary>
        /// These two flags are switched on by ESB_SAMPLE_BOD_OPTIONS and never switched off, so
        /// once set they stay set for every later document written by this instance.
        /// </summary>
        private bool sampleUseNoun;
        private bool sampleUseSuffix;
        private string schemaLocation;
        private DataObject dataObject;
        private bool includeComment;
        private DataRow dataRow;
        /// <summary>
        /// Taken from the BUSINESS_OBJECT_CLASS_NAME extended property; when non-empty it narrows
        /// the SOA_NOUN lookup and becomes part of the nounTable key.
        /// </summary>
        private string businessObjectClassName;
        private string myDayVersion;
        private bool esbFormRequest;
        /// <summary>
        /// Created by the constructor only when a data object is given, or later by
        /// ClearWorkDataSet; disposed with this instance.
        /// </summary>
        protected DataSet workDataSet;
        /// <summary>
        /// Loaded from the ACTIVE_FLAG column of the current noun's SOA_NOUN row, or set by the
        /// ESB_ACTIVE extended property; false means Create produces nothing unless the request is
        /// an ESB form request.
        /// </summary>
        protected bool active;
        /// <summary>
        /// Location until a SOA_NOUN row for the current noun is cached, which replaces it with
        /// that row's granularity. It decides which of the tenant, entity and location parts appear
        /// in NIDs and in the Verb element.
        /// </summary>
        private SeldaDexNounGranularity nounGranularity = SeldaDexNounGranularity.Location;
        /// <summary>
        /// Cache of SeldaDexNounInfo by noun name, or by noun, colon and business object class name
        /// when a class name was used. A noun with no database row is never cached, so every later
        /// lookup of it queries again.
        /// </summary>
        private Hashtable nounTable = new Hashtable();
        /// <summary>
        /// Cache of SeldaDexDimensionInfo by dimension ID; like nounTable, IDs with no row are not
        /// cached and are queried again on each use.
        /// </summary>
        private Hashtable dimensionTable = new Hashtable();

        #endregion

        #region Events

        /// <summary>
        /// Raised through OnSeldaDexCreateBod at the start of WriteXmlHelper and whenever
        /// NotifyCreateBod is called.
        /// </summary>
        public event SeldaDexCreateBodEventHandler SeldaDexCreateBod;

        #endregion

        #region Constructors

        public SeldaDex()
        {
        }

        /// <summary>
        /// The data object's type, or a base type, must carry SeldaDexAttribute; otherwise the
        /// indexer throws. A null data object leaves the noun, verb and flags at their defaults and
        /// creates no work DataSet.
        /// </summary>
        public SeldaDex(DataObject dataObject) : this()
        {
            this.dataObject = dataObject;

            if (this.dataObject != null)
            {
                // The attribute search includes inherited attributes, so a subclass of a decorated
                // data object type also works.
                SeldaDexAttribute attribute = (SeldaDexAttribute) this.dataObject.GetType().GetCustomAttributes(typeof(SeldaDexAttribute), true)[0];

                // When the attribute reports no BOD support, noun, verb and flags stay at their
                // defaults, yet the work DataSet below is still created.
                if (attribute.SupportsBOD)
                {
                    // These assign fields directly, so the remapping in the Verb and Action
                    // setters does not run and the Noun setter's database lookup is not triggered
                    // yet.
                    noun = attribute.Noun;
                    verb = attribute.Verb;
                    action = attribute.Action;
                    isSOR = attribute.IsSOR;
                    // Provisional values: at most one of the two can be true here, and
                    // GetNounConfiguration may later replace both from the SOA_NOUN row.
                    canSync = verb == SeldaDexVerbType.Sync;
                    canProcess = verb == SeldaDexVerbType.Process;
                }

                // Named after the data object's database instance; ClearWorkDataSet later empties
                // or recreates it.
                workDataSet = new DataSet(this.DatabaseInstanceName);
                workDataSet.DataSetName = "SeldaDexWorkDataSet";
            }
        }

        #endregion

        #region Destructors

        public void Dispose()
        {
            // SuppressFinalize after the managed cleanup, following the standard dispose pattern.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Only the work DataSet is released; the disposing argument is not consulted.
                if (this.workDataSet != null)
                {
                    this.workDataSet.Dispose();
                }

                this.disposed = true;
            }
        }

        #endregion

        #region Event Methods

        /// <summary>
        /// Copies nothing and checks only for subscribers; with no handler attached, raising the
        /// event does nothing.
        /// </summary>
        protected virtual void OnSeldaDexCreateBod(SeldaDexCreateBodEventArgs e)
        {
            if (SeldaDexCreateBod != null)
            {
                SeldaDexCreateBod(this, e);
            }
        }

        #endregion

        #region Properties

        public string Name
        {
            get {return name;}
            set
            {
                if (name != value)
                {
                    name = value;
                }
            }
        }

        /// <summary>
        /// Changing the noun immediately loads its SOA_NOUN configuration with the current business
        /// object class name, which can overwrite isSOR, canSync, canProcess, active and the
        /// granularity.
        /// </summary>
        public string Noun
        {
            get {return noun;}
            set
            {
                if (noun != value)
                {
                    noun = value;
                    GetNounConfiguration();
                }
            }
        }

        /// <summary>
        /// Also refreshed from the SOR column whenever the current noun's SOA_NOUN row is read, so
        /// a value set here can be replaced by a later Noun change or Init.
        /// </summary>
        public bool IsSOR
        {
            get {return isSOR;}
            set
            {
                if (isSOR != value)
                {
                    isSOR = value;
                }
            }
        }

        /// <summary>
        /// Read-only: set from the attribute verb in the constructor and then from the SYNC column
        /// of the noun's configuration.
        /// </summary>
        public bool CanSync
        {
            get {return canSync;}
        }

        public bool CanProcess
        {
            get {return canProcess;}
        }

        /// <summary>
        /// Read-only to callers: it comes from SOA_NOUN or from the ESB_ACTIVE extended property
        /// during Init.
        /// </summary>
        public bool Active
        {
            get {return active;}
        }

        public bool IsEsbFormRequest
        {
            get {return esbFormRequest;}
        }

        public SeldaDexNounGranularity NounGranularity
        {
            get {return nounGranularity;}
        }

        /// <summary>
        /// Setting the verb also moves the action into the set that verb accepts. With action
        /// Change, setting Verb to Sync gives action Update; with action Update, setting Verb to
        /// Process gives action Change. Other pairs are left alone.
        /// </summary>
        public SeldaDexVerbType Verb
        {
            get {return verb;}
            set
            {
                if (verb != value)
                {
                    verb = value;

                    if (verb == SeldaDexVerbType.Sync && action == SeldaDexActionType.Change)
                    {
                        action = SeldaDexActionType.Update;
                    }

                    if (verb == SeldaDexVerbType.Process && action == SeldaDexActionType.Update)
                    {
                        action = SeldaDexActionType.Change;
                    }
                }
            }
        }

        /// <summary>
        /// The remap uses the verb already in place. Under Process, assigning Replace stores
        /// Change; under Sync, assigning Change stores Replace. So assign Verb before Action when
        /// both change.
        /// </summary>
        public SeldaDexActionType Action
        {
            get {return action;}
            set
            {
                if (action != value)
                {
                    action = value;

                    if (verb == SeldaDexVerbType.Process && action == SeldaDexActionType.Replace)
                    {
                        action = SeldaDexActionType.Change;
                    }

                    if (verb == SeldaDexVerbType.Sync && action == SeldaDexActionType.Change)
                    {
                        action = SeldaDexActionType.Replace;
                    }
                }
            }
        }

        public string AccountingEntityID
        {
            get {return accountingEntityID;}
            set
            {
                if (accountingEntityID != value)
                {
                    accountingEntityID = value;
                }
            }
        }

        public string LogicalID
        {
            get
            {
                if (logicalID == null || logicalID.Length == 0)
                {
                    // Each unset read repeats this settings lookup, since an empty result is not
                    // remembered.
                    Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

                    if (instance != null && !instance.IsLegacyConnection)
                    {
                        Setting setting = instance.Settings["ESB_FORTRESS_LOGICAL_ID"];
                        if (setting != null)
                        {
                            logicalID = DataRow.ConvertToString(setting.Value);
                        }
                    }
                }

                return logicalID;
            }
            set
            {
                if (logicalID != value)
                {
                    logicalID = value;
                }
            }
        }

        /// <summary>
        /// Same lazy pattern as LogicalID, reading the ESB_ORGANIZATION_NODE setting.
        /// </summary>
        public string OrganizationNode
        {
            get
            {
                if (orgNode == null || orgNode.Length == 0)
                {
                    Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

                    if (instance != null && !instance.IsLegacyConnection)
                    {
                        Setting setting = instance.Settings["ESB_ORGANIZATION_NODE"];
                        if (setting != null)
                        {
                            orgNode = DataRow.ConvertToString(setting.Value);
                        }
                    }
                }

                return orgNode;
            }
            set
            {
                if (orgNode != value)
                {
                    orgNode = value;
                }
            }
        }

        public string DocumentID
        {
            get {return documentID;}
            set
            {
                if (documentID != value)
                {
                    documentID = value;
                }
            }
        }

        public string ReferenceID
        {
            get {return referenceID;}
            set
            {
                if (referenceID != value)
                {
                    referenceID = value;
                }
            }
        }

        /// <summary>
        /// Same lazy pattern, reading ESB_TENANT_ID. The value feeds the first segment of every
        /// NID, the TenantID element and the outbox write.
        /// </summary>
        public string TenantID
        {
            get
            {
                if (tenantID == null || tenantID.Length == 0)
                {
                    Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

                    if (instance != null && !instance.IsLegacyConnection)
                    {
                        Setting setting = instance.Settings["ESB_TENANT_ID"];
                        if (setting != null)
                        {
                            tenantID = DataRow.ConvertToString(setting.Value);
                        }
                    }
                }

                return tenantID;
            }
            set
            {
                if (tenantID != value)
                {
                    tenantID = value;
                }
            }
        }

        /// <summary>
        /// Loaded from ESB_LOCATION_ID like the other IDs, but with a final fallback to the
        /// accounting entity ID.
        /// </summary>
        public string LocationID
        {
            get
            {
                if (locationID == null || locationID.Length == 0)
                {
                    Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

                    if (instance != null && !instance.IsLegacyConnection)
                    {
                        Setting setting = instance.Settings["ESB_LOCATION_ID"];
                        if (setting != null)
                        {
                            locationID = DataRow.ConvertToString(setting.Value);
                        }
                    }

                    // If the setting is missing or empty the accounting entity ID is used; if that
                    // is still unset at this point the field stays null and the lookup is repeated
                    // on the next read.
                    if (locationID == null || locationID.Length == 0)
                    {
                        locationID = this.accountingEntityID;
                    }
                }

                return locationID;
            }
            set
            {
                if (locationID != value)
                {
                    locationID = value;
                }
            }
        }

        /// <summary>
        /// Used as the languageID attribute of names and descriptions and as the languageCode
        /// attribute on the root element.
        /// </summary>
        public string LanguageID
        {
            get
            {
                if (languageID == null || languageID.Length == 0)
                {
                    // The default is stored before the lookup so the field is non-empty afterwards
                    // and the settings are read once per instance; an empty ESB_LANGUAGE_ID keeps
                    // "en-US".
                    languageID = "en-US";

                    Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

                    if (instance != null && !instance.IsLegacyConnection)
                    {
                        Setting setting = instance.Settings["ESB_LANGUAGE_ID"];
                        if (setting != null && DataRow.ConvertToString(setting.Value).Length > 0)
                        {
                            languageID = DataRow.ConvertToString(setting.Value);
                        }
                    }
                }

                return languageID;
            }
            set
            {
                if (languageID != value)
                {
                    languageID = value;
                }
            }
        }

        /// <summary>
        /// Verb name, a dot, then the noun; verb Sync and noun ItemMaster give "Sync.ItemMaster".
        /// This is the type passed to the outbox.
        /// </summary>
        public string BODType
        {
            get {return this.Verb.ToString() + "." + this.Noun;}
        }

        /// <summary>
        /// Reads the field, not the LogicalID property, so a logical ID that has not yet been
        /// loaded from settings leaves the result at the default.
        /// </summary>
        public string ComponentID
        {
            get
            {
                if (this.logicalID != null && this.logicalID.Length > 0)
                {
                    // The second of at least three dot-separated parts is title-cased:
                    // "app.sales.node" gives "Sales". With one or two parts the default is
                    // returned.
                    string[] parts = this.logicalID.Split('.');

                    if (parts.Length > 2)
                    {
                        return parts[1].Substring(0, 1).ToUpper() + parts[1].Substring(1).ToLower();
                    }
                }

                return BodComponentID;
            }
        }

        public string VersionID
        {
            get {return BodVersionID;}
        }

        public string VariationID
        {
            get {return BodVariationID;}
        }

        public string ConfirmationCode
        {
            get {return BodConfirmationCode;}
        }

        /// <summary>
        /// Empty when the instance was built without a data object; every settings lookup and query
        /// goes through this name.
        /// </summary>
        public string DatabaseInstanceName
        {
            get {return DataObject == null ? string.Empty : DataObject.DatabaseInstanceName;}
        }

        /// <summary>
        /// True exactly when sampleDirectory is non-empty.
        /// </summary>
        public bool ShouldCreateSample
        {
            get {return sampleDirectory != null && sampleDirectory.Length > 0;}
        }

        public string SampleDirectory
        {
            get { return sampleDirectory; }
            set { if (sampleDirectory != value) { sampleDirectory = value; } }
        }

        /// <summary>
        /// A null field is filled with a fixed base address on the first read, so setting null
        /// brings the default back. OnWriteStartBod appends the BOD path and file name to it.
        /// </summary>
        public string SchemaLocation
        {
            get
            {
                if (schemaLocation == null)
                {
                    schemaLocation = "http://schema.dorveren.com/2.9.0";
                }

                return schemaLocation;
            }
            set
            {
                if (schemaLocation != value)
                {
                    schemaLocation = value;
                }
            }
        }

        public bool IncludeComment
        {
            get {return includeComment;}
            set
            {
                if (includeComment != value)
                {
                    includeComment = value;
                }
            }
        }

        /// <summary>
        /// This property has the same name as its type, so calls such as DataRow.ConvertToString in
        /// this class still reach the type's static members under C#'s rule for a member named like
        /// its type.
        /// </summary>
        public DataRow DataRow
        {
            get {return dataRow;}
            set
            {
                if (this.dataRow != value)
                {
                    dataRow = value;
                }
            }
        }

        public DataObject DataObject
        {
            get {return dataObject;}
        }

        /// <summary>
        /// Starts as "1.2.1", and a setting value is accepted only when it equals that same string;
        /// the result is cached after the first read.
        /// </summary>
        public string MyDayVersion
        {
            get
            {
                if (myDayVersion == null)
                {
                    myDayVersion = "1.2.1";

                    Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

                    if (instance != null && !instance.IsLegacyConnection)
                    {
                        Setting setting = instance.Settings["ESB_RELEASE"];
                        if (setting != null)
                        {
                            string release = DataRow.ConvertToString(setting.Value);
                            if (release == "1.2.1")
                            {
                                myDayVersion = release;
                            }
                        }
                    }
                }

                return myDayVersion;
            }
        }

        #endregion

        #region Create

        /// <summary>
        /// Must run before Create: it loads the class name, the noun configuration and the
        /// overrides that Create and the XML writers depend on. A null dataset throws
        /// ArgumentNullException.
        /// </summary>
        public virtual void Init(DataSet dataSet)
        {
            if (dataSet == null)
            {
                throw new System.ArgumentNullException("DataSet", "Dataset cannot be null");
            }

            // The class name is read first so that GetNounConfiguration queries and caches by noun
            // and class name together.
            GetBusinessObjectClassName(dataSet);
            GetNounConfiguration();

            // A noun that allows only Sync is forced to Sync, and one that allows only Process is
            // forced to Process. When both or neither are allowed the current verb stays. Forcing
            // goes through the Verb setter, so the action is remapped too.
            if (CanSync && !CanProcess && Verb != SeldaDexVerbType.Sync)
            {
                Verb = SeldaDexVerbType.Sync;
            }

            if (!CanSync && CanProcess && Verb != SeldaDexVerbType.Process)
            {
                Verb = SeldaDexVerbType.Process;
            }

            // Overrides are applied after the noun configuration, so ESB_VERB, ESB_ACTION and
            // ESB_ACTIVE on the dataset win over the SOA_NOUN row and the attribute.
            GetEsbOverrides(dataSet);
            GetSampleBODOptions(dataSet);
        }

        /// <summary>
        /// Builds and stores one BOD for the dataset, between the OnBeforeCreate and OnAfterCreate
        /// hooks. It relies on Init having set active and the form flag.
        /// </summary>
        public virtual void Create(DataSet dataSet)
        {
            if (dataSet == null)
            {
                throw new System.ArgumentNullException("DataSet", "Dataset cannot be null");
            }

            // An inactive noun produces nothing, not even the before and after hooks, unless the
            // dataset marked this as an ESB form request.
            if (!this.active && !this.esbFormRequest)
            {
                return;
            }

            // Re-read here, so sample options attached to this dataset apply even when Init was
            // given another dataset.
            GetSampleBODOptions(dataSet);

            this.OnBeforeCreate(dataSet);

            // Subclasses can override ShouldSave to skip the outbox; note that GetXml, which is
            // skipped with it, is also where the SOA_ID_MAP entry and the sample file are written.
            if (this.ShouldSave(dataSet))
            {
                SaveToOutBox(GetXml(dataSet), dataSet);
            }

            this.OnAfterCreate(dataSet);
        }

        /// <summary>
        /// The default repeats the guard in Create, so it returns true whenever Create gets this
        /// far.
        /// </summary>
        protected virtual bool ShouldSave(DataSet dataSet)
        {
            return this.active || this.esbFormRequest;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Builds a document ID from the primary key of the first row of the table named like the
        /// dataset. A null row gives an empty string.
        /// </summary>
        public string GetDocumentID(DataSet dataSet)
        {
            if (dataSet == null)
            {
                throw new System.ArgumentNullException("DataSet", "Dataset cannot be null");
            }

            // The table must be named exactly as the DataSetName.
            DataRow workDataRow = (DataRow) dataSet.Tables[dataSet.DataSetName].Rows[0];

            if (workDataRow == null)
            {
                return string.Empty;
            }

            string value = string.Empty;
            string prefix = string.Empty;

            // Each key value is quoted and the values are comma-separated: keys "ORD1" and 2 give
            // "ORD1","2" with the quotes included. A table with no primary key gives an empty
            // string.
            foreach (DataColumn column in workDataRow.Table.PrimaryKey)
            {
                // A deleted row is read through its original values, since its current values are
                // no longer available.
                value += prefix + "\"" + (workDataRow.IsDeleted ? workDataRow.ToOrigInvariantString(column.ColumnName) : workDataRow.ToInvariantString(column.ColumnName)) + "\"";
                prefix = ",";
            }

            return value;
        }

        /// <summary>
        /// An explicitly set DocumentID takes precedence; only when it is empty is the ID derived
        /// from the dataset's primary key.
        /// </summary>
        public string GetBodID(DataSet dataSet)
        {
            string bodID = this.documentID;

            if (bodID == null || bodID.Length == 0)
            {
                bodID = this.GetDocumentID(dataSet);
            }

            // Example: tenant T1, entity E1, location L1, document P1, noun ItemMaster and verb
            // Sync give "dorveren-nid:T1:E1:L1:P1:?ItemMaster&verb=Sync". The document ID is passed
            // as a single key value, so it fills one segment.
            return string.Format("{0}?{1}&verb={2}", this.GetNID(bodID), Noun, Verb.ToString());
        }

        /// <summary>
        /// Joins tenant, entity, location and the given key values into a colon-separated ID. A
        /// null array returns null; an empty array gives just the three scoped segments and the
        /// trailing colon.
        /// </summary>
        public string GetNID(params object[] keyValues)
        {
            if (keyValues == null)
            {
                return null;
            }

            string result = string.Empty;
            string entityID = string.Empty;
            string locationID = string.Empty;

            // For any granularity other than Entity or Location the entity and location segments
            // both stay empty.
            if (nounGranularity == SeldaDexNounGranularity.Entity || nounGranularity == SeldaDexNounGranularity.Location)
            {
                entityID = this.AccountingEntityID;
            }

            if (nounGranularity == SeldaDexNounGranularity.Location)
            {
                locationID = this.LocationID;
            }

            // Segments are tenant, entity and location, then one segment per key value, then a
            // trailing colon. Keys "A" and 7 at Location granularity give
            // "dorveren-nid:T1:E1:L1:A:7:". At Entity granularity the location segment is left empty,
            // giving "dorveren-nid:T1:E1::A:7:".
            result = string.Format("{0}:{1}:{2}:{3}", "dorveren-nid", this.TenantID, entityID, locationID);

            for (int index = 0; index < keyValues.Length; index++)
            {
                result += ":" + DataRow.ConvertToString(keyValues[index]);
            }

            result += ":";
            return result;
        }

        /// <summary>
        /// Writes the BOD into memory, checks that it parses, optionally copies it to the sample
        /// directory and returns the XML text. Writing the document also creates the SOA_ID_MAP
        /// entry and may bump the SOR variation, so each call has database side effects.
        /// </summary>
        public string GetXml(DataSet dataSet)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringWriter stringWriter = new StringWriter(stringBuilder);
            MemoryStream stream = new MemoryStream();
            XmlDocument document = new XmlDocument();

            try
            {
                if (dataSet == null)
                {
                    throw new System.ArgumentNullException("DataSet", "Dataset cannot be null");
                }

                // Passing false omits the UTF-8 byte order mark, which would otherwise appear as a
                // leading character in the returned string.
                UTF8Encoding enc = new UTF8Encoding(false);
                XmlTextWriter xmlWriter = new XmlTextWriter((Stream) stream, enc);

                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.Indentation = 4;

                WriteXml(dataSet, xmlWriter);
                // Closing flushes everything into the memory stream before its bytes are read.
                xmlWriter.Close();

                // GetBuffer returns the whole internal buffer, including unused zero bytes past
                // the written length, which the TrimEnd below strips.
                string s = Encoding.UTF8.GetString(stream.GetBuffer());
                s = s.TrimEnd('\0');
                s = s.Trim();
                stringBuilder.Append(s);

                // Parsing the text throws if the hooks produced malformed XML, so a bad document
                // never reaches the sample file or the outbox; the parsed document is not used
                // otherwise.
                document.LoadXml(stringBuilder.ToString());
                WriteSampleBod(stringBuilder);
            }
            catch (Exception)
            {
                throw;
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes the XML to the ESB outbox with the logical ID, the BOD type such as
        /// "Sync.ItemMaster", a freshly computed BOD ID, the tenant and the reference ID. Null or
        /// empty XML throws ArgumentNullException.
        /// </summary>
        protected internal void SaveToOutBox(string xml, DataSet dataSet)
        {
            if (xml == null || xml.Length == 0)
            {
                throw new System.ArgumentNullException("xml", "Dataset cannot be null");
            }

#pragma warning disable 618
            Dbms.WriteEsbOutBox(this.DatabaseInstanceName, this.LogicalID, string.Empty, string.Empty, this.BODType, this.GetBodID(dataSet), xml, this.TenantID, this.ReferenceID);
#pragma warning restore 618
        }

        /// <summary>
        /// Maps one of our codes to the code-list value stored in SHARED.SOA_CODE_MAP for a
        /// dimension and agency. The code is returned unchanged, as a string, when any input is
        /// empty or no mapping row exists.
        /// </summary>
        protected string TranslateCode(string dimensionID, string agencyID, object ourCodeID)
        {
            string translatedCode = DataRow.ConvertToString(ourCodeID);

            if (dimensionID == null || dimensionID.Length == 0)
            {
                return translatedCode;
            }

            if (agencyID == null || agencyID.Length == 0)
            {
                return translatedCode;
            }

            // A null code gives an empty string here, since that is what the conversion at the top
            // produced.
            if (ourCodeID == null || DataRow.ConvertToString(ourCodeID).Length == 0)
            {
                return translatedCode;
            }

            using (Query query = this.DataObject.NewQuery())
            {
                query.Prepare("select DIMENSION_ID, AGENCY_ID, CODE_LIST_ID from SHARED.SOA_CODE_MAP where DIMENSION_ID = ? and AGENCY_ID = ? and OUR_CODE = ?");
                query.Parameters[0] = dimensionID;
                query.Parameters[1] = agencyID;
                query.Parameters[2] = ourCodeID;
                query.Execute();

                // Only the first matching row is used even if several rows map the same code.
                while (query.Read())
                {
                    translatedCode = query.ToString("CODE_LIST_ID");
                    break;
                }

                query.CloseReader();
                return translatedCode;
            }
        }

        /// <summary>
        /// These GetNoun helpers answer from the instance fields for the current noun, without a
        /// query, and from the cached SOA_NOUN row for any other noun. A noun with no row reads as
        /// false.
        /// </summary>
        protected bool GetNounIsSOR(string noun)
        {
            if (noun == this.noun)
            {
                return this.isSOR;
            }

            SeldaDexNounInfo nounInfo = this.GetNounInfo(noun);
            return nounInfo != null && nounInfo.IsSOR;
        }

        protected bool GetNounCanSync(string noun)
        {
            if (noun == this.noun)
            {
                return this.canSync;
            }

            SeldaDexNounInfo nounInfo = this.GetNounInfo(noun);
            return nounInfo != null && nounInfo.CanSync;
        }

        protected bool GetNounCanProcess(string noun)
        {
            if (noun == this.noun)
            {
                return this.canProcess;
            }

            SeldaDexNounInfo nounInfo = this.GetNounInfo(noun);
            return nounInfo != null && nounInfo.CanProcess;
        }

        protected bool GetNounIsActive(string noun)
        {
            if (noun == this.noun)
            {
                return this.active;
            }

            SeldaDexNounInfo nounInfo = this.GetNounInfo(noun);
            return nounInfo != null && nounInfo.IsActive;
        }

        /// <summary>
        /// Unlike the flag helpers, an unknown noun falls back to Location granularity, the same
        /// default as the field.
        /// </summary>
        protected SeldaDexNounGranularity GetNounGranularity(string noun)
        {
            if (noun == this.noun)
            {
                return this.nounGranularity;
            }

            SeldaDexNounInfo nounInfo = this.GetNounInfo(noun);

            if (nounInfo != null)
            {
                return nounInfo.Granularity;
            }

            return SeldaDexNounGranularity.Location;
        }

        /// <summary>
        /// Loads the noun without a class name, so the entry is cached and looked up under the bare
        /// noun name.
        /// </summary>
        protected SeldaDexNounInfo GetNounInfo(string noun)
        {
            this.GetNounConfiguration(noun, null);

            if (this.nounTable.Contains(noun))
            {
                return this.nounTable[noun] as SeldaDexNounInfo;
            }

            return null;
        }

        /// <summary>
        /// Looks up the entry cached under the noun and class name joined by a colon, such as
        /// "SalesOrder:Special".
        /// </summary>
        protected SeldaDexNounInfo GetNounInfo(string noun, string businessObjectClassName)
        {
            this.GetNounConfiguration(noun, businessObjectClassName);

            if (this.nounTable.Contains(noun + ":" + businessObjectClassName))
            {
                return this.nounTable[noun + ":" + businessObjectClassName] as SeldaDexNounInfo;
            }

            return null;
        }

        /// <summary>
        /// These three getters return null when the dimension has no SOA_DIMENSION row; the callers
        /// then fall back to the dimension ID or an empty value.
        /// </summary>
        protected string GetDimensionListID(string dimensionID)
        {
            SeldaDexDimensionInfo dimensionInfo = this.GetDimensionInfo(dimensionID);

            if (dimensionInfo != null)
            {
                return dimensionInfo.ListID;
            }

            return null;
        }

        protected string GetDimensionListAgencyID(string dimensionID)
        {
            SeldaDexDimensionInfo dimensionInfo = this.GetDimensionInfo(dimensionID);

            if (dimensionInfo != null)
            {
                return dimensionInfo.ListAgencyID;
            }

            return null;
        }

        protected string GetDimensionDescription(string dimensionID)
        {
            SeldaDexDimensionInfo dimensionInfo = this.GetDimensionInfo(dimensionID);

            if (dimensionInfo != null)
            {
                return dimensionInfo.Description;
            }

            return null;
        }

        /// <summary>
        /// Loads the dimension on first use and then answers from the cache.
        /// </summary>
        protected SeldaDexDimensionInfo GetDimensionInfo(string dimensionID)
        {
            this.GetDimensionConfiguration(dimensionID);

            if (this.dimensionTable.Contains(dimensionID))
            {
                return this.dimensionTable[dimensionID] as SeldaDexDimensionInfo;
            }

            return null;
        }

        /// <summary>
        /// Lets other code in this assembly raise SeldaDexCreateBod, for example for a nested
        /// document.
        /// </summary>
        protected internal void NotifyCreateBod(SeldaDexCreateBodEventArgs e)
        {
            OnSeldaDexCreateBod(e);
        }

        /// <summary>
        /// Reads the ESB_SAMPLE_BOD_CREATE and ESB_SAMPLE_BOD_DIR instance settings into
        /// createSamples and sampleDirectory; GetSampleBODOptions overwrites sampleDirectory
        /// whenever Init or Create runs.
        /// </summary>
        private void GetSampleInfo()
        {
            Instance instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);

            if (instance != null && !instance.IsLegacyConnection)
            {
                Setting setting = instance.Settings["ESB_SAMPLE_BOD_CREATE"];

                if (setting != null)
                {
                    this.createSamples = DataRow.ConvertToBoolean(setting.Value);
                }

                setting = instance.Settings["ESB_SAMPLE_BOD_DIR"];

                if (setting != null)
                {
                    this.sampleDirectory = DataRow.ConvertToString(setting.Value);
                }
            }
        }

        private void GetNounConfiguration()
        {
            this.GetNounConfiguration(this.noun, this.businessObjectClassName);
        }

        /// <summary>
        /// Loads and caches the SOA_NOUN row for a noun, and refreshes the instance flags when the
        /// noun is the current one. Empty nouns and nouns already cached return at once.
        /// </summary>
        private void GetNounConfiguration(string noun, string businessObjectClassName)
        {
            if (noun == null || noun.Length == 0)
            {
                return;
            }

            if (businessObjectClassName == null)
            {
                businessObjectClassName = string.Empty;
            }

            // The cache key is the noun alone without a class name, else noun, colon and class
            // name: "SalesOrder" with class "Special" gives "SalesOrder:Special".
            string classNameSeparator = businessObjectClassName.Length > 0 ? ":" : string.Empty;

            if (this.nounTable.Contains(noun + classNameSeparator + businessObjectClassName))
            {
                return;
            }

            // Nouns in the built-in list are configured from fixed values instead of the database,
            // and the instance flags are not touched for them.
            if (this.IsVmfgNoun(noun))
            {
                this.GetVmfgNounConfiguration(noun);
                return;
            }

            using (Query query = this.DataObject.NewQuery())
            {
                if (businessObjectClassName.Length > 0)
                {
                    query.Prepare("select ID, CLASS_NAME, SOR, SYNC, PROCESS, ACTIVE_FLAG from SHARED.SOA_NOUN where ID = ? and CLASS_NAME = ?");
                    query.Parameters[0] = noun;
                    query.Parameters[1] = businessObjectClassName;
                }
                else
                {
                    query.Prepare("select ID, CLASS_NAME, SOR, SYNC, PROCESS, ACTIVE_FLAG from SHARED.SOA_NOUN where ID = ?");
                    query.Parameters[0] = noun;
                }

                query.Execute();

                // Every row overwrites the instance flags, so with several matching rows the last
                // one decides them, while only the first row is cached and sets the granularity.
                while (query.Read())
                {
                    // Only the current noun updates isSOR, canSync, canProcess and active; lookups
                    // for other nouns only fill the cache.
                    if (noun == this.noun)
                    {
                        this.isSOR = query.ToBoolean("SOR");
                        this.canSync = query.ToBoolean("SYNC");
                        this.canProcess = query.ToBoolean("PROCESS");
                        this.active = query.ToBoolean("ACTIVE_FLAG");
                    }

                    if (!this.nounTable.Contains(noun + classNameSeparator + businessObjectClassName))
                    {
                        SeldaDexNounInfo nounInfo = new SeldaDexNounInfo(noun, query.ToString("CLASS_NAME"), query.ToBoolean("SOR"), query.ToBoolean("SYNC"), query.ToBoolean("PROCESS"), query.ToBoolean("ACTIVE_FLAG"));

                        // The granularity changes only when the current noun's row is first
                        // cached, so a noun already cached keeps the granularity that was in
                        // place.
                        if (noun == this.noun)
                        {
                            this.nounGranularity = nounInfo.Granularity;
                        }

                        this.nounTable.Add(noun + classNameSeparator + businessObjectClassName, nounInfo);
                    }
                }

                query.CloseReader();
            }
        }

        /// <summary>
        /// Applies per-dataset overrides from extended properties: ESB_VERB, ESB_ACTION, ESB_ACTIVE
        /// and ESB_FORM. Missing properties leave the current values.
        /// </summary>
        private void GetEsbOverrides(DataSet dataSet)
        {
            object esbVerb = dataSet.ExtendedProperties["ESB_VERB"];

            if (esbVerb != null)
            {
                // An enum value goes through the Verb setter, so the action is remapped as the
                // setter describes.
                if (esbVerb is SeldaDexVerbType)
                {
                    this.Verb = (SeldaDexVerbType) esbVerb;
                }

                // A string value sets the field directly, skipping the remap; an unknown string
                // such as "Acknowledge" leaves the verb unchanged.
                if (esbVerb is string)
                {
                    switch ((string) esbVerb)
                    {
                        case "Get": this.verb = SeldaDexVerbType.Get; break;
                        case "Load": this.verb = SeldaDexVerbType.Load; break;
                        case "Process": this.verb = SeldaDexVerbType.Process; break;
                        case "Post": this.verb = SeldaDexVerbType.Post; break;
                        case "Show": this.verb = SeldaDexVerbType.Show; break;
                        case "Sync": this.verb = SeldaDexVerbType.Sync; break;
                    }
                }
            }

            object esbAction = dataSet.ExtendedProperties["ESB_ACTION"];

            if (esbAction != null)
            {
                // As with the verb, the enum form goes through the Action setter and its remap,
                // while the string form below stores the action exactly as named.
                if (esbAction is SeldaDexActionType)
                {
                    this.Action = (SeldaDexActionType) esbAction;
                }

                if (esbAction is string)
                {
                    switch ((string) esbAction)
                    {
                        case "Accepted": this.action = SeldaDexActionType.Accepted; break;
                        case "Add": this.action = SeldaDexActionType.Add; break;
                        case "Change": this.action = SeldaDexActionType.Change; break;
                        case "Delete": this.action = SeldaDexActionType.Delete; break;
                        case "Rejected": this.action = SeldaDexActionType.Rejected; break;
                        case "Replace": this.action = SeldaDexActionType.Replace; break;
                    }
                }
            }

            // Accepts a bool or a case-insensitive "true" or "false" string; any other string
            // leaves active as it was.
            object esbReport = dataSet.ExtendedProperties["ESB_ACTIVE"];

            if (esbReport != null)
            {
                if (esbReport is bool)
                {
                    this.active = (bool) esbReport;
                }

                if (esbReport is string)
                {
                    switch (((string) esbReport).ToLower())
                    {
                        case "true": this.active = true; break;
                        case "false": this.active = false; break;
                    }
                }
            }

            // Only a bool counts; this flag lets Create produce a document for an inactive noun.
            object esbForm = dataSet.ExtendedProperties["ESB_FORM"];

            if (esbForm != null && esbForm is bool)
            {
                this.esbFormRequest = (bool) esbForm;
            }
        }

        /// <summary>
        /// Reads the sample directory and options from the dataset's extended properties; the
        /// directory is reset to empty first, so a dataset without ESB_SAMPLE_BOD_PATH turns
        /// samples off.
        /// </summary>
        private void GetSampleBODOptions(DataSet dataSet)
        {
            this.sampleDirectory = string.Empty;
            object samplePath = dataSet.ExtendedProperties["ESB_SAMPLE_BOD_PATH"];

            if (samplePath != null && samplePath is string)
            {
                this.sampleDirectory = (string) samplePath;
            }

            object sampleOptions = dataSet.ExtendedProperties["ESB_SAMPLE_BOD_OPTIONS"];

            if (sampleOptions != null && sampleOptions is string)
            {
                // Options are comma-separated and matched case-insensitively but not trimmed, so
                // "UseNoun,UseSuffix" sets both flags while "UseNoun, UseSuffix" sets only the
                // first.
                string[] options = ((string) sampleOptions).Split(',');

                foreach (string option in options)
                {
                    switch (option.ToUpper())
                    {
                        case "USENOUN": this.sampleUseNoun = true; break;
                        case "USESUFFIX": this.sampleUseSuffix = true; break;
                    }
                }
             }
        }

        /// <summary>
        /// Only a string value is taken; otherwise the class name from an earlier dataset remains.
        /// </summary>
        private void GetBusinessObjectClassName(DataSet dataSet)
        {
            object className = dataSet.ExtendedProperties["BUSINESS_OBJECT_CLASS_NAME"];

            if (className != null && className is string)
            {
                this.businessObjectClassName = DataRow.ConvertToString(className);
            }
        }

        /// <summary>
        /// Loads and caches the SOA_DIMENSION row for one dimension ID; empty and already cached
        /// IDs return at once.
        /// </summary>
        private void GetDimensionConfiguration(string dimensionID)
        {
            if (dimensionID == null || dimensionID.Length == 0)
            {
                return;
            }

            if (this.dimensionTable.Contains(dimensionID))
            {
                return;
            }

            using (Query query = this.DataObject.NewQuery())
            {
                query.Prepare("select ID, AGENCY_ID, TYPE, NAME, DESCRIPTION, STATUS, EFFECTIVE_DATE, EXPIRATION_DATE, READ_ONLY, SEQUENCE_NO from SHARED.SOA_DIMENSION where ID = ?");
                query.Parameters[0] = dimensionID;
                query.Execute();

                while (query.Read())
                {
                    if (!this.dimensionTable.Contains(dimensionID))
                    {
                        // The list ID stored with the dimension is the dimension ID itself, as
                        // SetDimensionListID returns its input.
                        string listID = this.SetDimensionListID(dimensionID);

                        this.dimensionTable.Add(dimensionID, new SeldaDexDimensionInfo(dimensionID, listID, query.ToString("AGENCY_ID"), query.ToString("TYPE"), query.ToString("DESCRIPTION"), query.ToString("STATUS"), query.ToDateTime("EFFECTIVE_DATE"), query.ToDateTime("EXPIRATION_DATE"), query.ToBoolean("READ_ONLY"), query.ToInt32("SEQUENCE_NO")));
                    }
                }

                query.CloseReader();
            }
        }

        /// <summary>
        /// These nouns get their configuration from GetVmfgNounConfiguration instead of SOA_NOUN,
        /// and GetVmfgNoun passes them through unchanged.
        /// </summary>
        protected bool IsVmfgNoun(string noun)
        {
            switch (noun)
            {
                case "Customer":
                case "Customer Order":
                case "Part":
                case "Payable":
                case "Payable Invoice":
                case Person:
                case "Purchase Order":
                case "Purchase Receiver":
                case "Purchase Receipt Return":
                case "Receivable":
                case "Receivable Invoice":
                case "Shipper":
                case "Shipper Return":
                case "Vendor":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a BOD noun into the noun name used as NOUN_ID in SHARED.SOA_ID_MAP: "ItemMaster"
        /// gives "Part" and "SalesOrder" gives "Customer Order". Names already in the built-in
        /// list, and any name without a mapping, are returned as they are.
        /// </summary>
        protected string GetVmfgNoun(string noun)
        {
            if (this.IsVmfgNoun(noun))
            {
                return noun;
            }

            switch (noun)
            {
                case "AccountingChart": return "Accounting Chart";
                case ChartOfAccounts: return "Accounts";
                case CustomerPartyMaster: return "Customer";
                case "FinancialCalendar": return "Accounting Period";
                case "Invoice":
                    // Depends on the runtime type's namespace. "Bridevel.DataLogic.Receivables.X"
                    // maps to Receivable Invoice; any other type, or a name with fewer than four
                    // parts, maps to Payable Invoice.
                    string[] typeNameParts = this.GetType().FullName.Split('.');

                    if (typeNameParts.Length > 3 && typeNameParts[0] == "Bridevel" && typeNameParts[2] == "Receivables")
                    {
                        return "Receivable Invoice";
                    }

                    return "Payable Invoice";
                case "ItemMaster": return "Part";
                case "PayableTransaction": return "Payable";
                case "PurchaseOrder": return "Purchase Order";
                case "ReceivableTransaction": return "Receivable";
                case "SalesOrder": return "Customer Order";
                case "SupplierPartyMaster": return "Vendor";
                case "Supplier": return "Vendor";
                default: return noun;
            }
        }

        /// <summary>
        /// Returns its argument unchanged, which makes every dimension's list ID equal to its ID.
        /// </summary>
        private string SetDimensionListID(string dimensionID)
        {
            return dimensionID;
        }

        /// <summary>
        /// Caches fixed noun settings for part of the built-in list. Customer, Vendor, Part and
        /// Person are cached as not SOR, not Sync, Process and active; the order, receiver and
        /// shipper nouns as SOR, Sync, not Process and active. The other listed nouns, such as
        /// Payable, get no entry, so GetNounInfo returns null for them.
        /// </summary>
        protected void GetVmfgNounConfiguration(string noun)
        {
            switch (noun)
            {
                case "Customer":
                case "Vendor":
                case "Part":
                case Person:
                    if (!this.nounTable.Contains(noun))
                    {
                        // Cached under the bare noun, whatever class name the caller used.
                        this.nounTable.Add(noun, new SeldaDexNounInfo(noun, "Vmfg", false, false, true, true));
                    }
                    
                    break;
                case "Customer Order":
                case "Purchase Order":
                case "Purchase Receiver":
                case "Purchase Receipt Return":
                case "Shipper":
                case "Shipper Return":
                    if (!this.nounTable.Contains(noun))
                    {
                        this.nounTable.Add(noun, new SeldaDexNounInfo(noun, "Vmfg", true, true, false, true));
                    }

                    break;
            }
        }
        
        /// <summary>
        /// Records the current document in SHARED.SOA_ID_MAP the first time it is written and
        /// copies the new entry to the legacy store through Dbms.WriteSync. It returns without
        /// doing anything unless noun, document ID, accounting entity, logical ID and location are
        /// all non-empty.
        /// </summary>
        private void CreateIDMapEntry()
        {
            if (this.Noun == null || this.Noun.Length == 0)
            {
                return;
            }

            if (this.DocumentID == null || this.DocumentID.Length == 0)
            {
                return;
            }

            if (this.AccountingEntityID == null || this.AccountingEntityID.Length == 0)
            {
                return;
            }

            if (this.LogicalID == null || this.LogicalID.Length == 0)
            {
                return;
            }

            if (this.LocationID == null || this.LocationID.Length == 0)
            {
                return;
            }

            // This noun never gets an ID map entry.
            if (this.Noun == "SourceSystemGLMovement")
            {
                return;
            }
            
            // The map is keyed on the mapped noun name, while SOR status is checked on the
            // original noun below.
            string noun = this.GetVmfgNoun(this.Noun);

            // Lookup the SOA IDMap.

            bool foundIDMap = false;
            string recordIdentity = string.Empty;

            using (Query queryIDMap = this.DataObject.NewQuery())
            {
                queryIDMap.Prepare("select RECORD_IDENTITY, SYS_KEY_ID from SHARED.SOA_ID_MAP where NOUN_ID = ? and SYS_KEY_ID = ? and SYS_ENTITY_ID = ? and SYS_AGENCY_ID = ?");
                queryIDMap.Parameters[0] = noun;
                queryIDMap.Parameters[1] = this.DocumentID;
                queryIDMap.Parameters[2] = this.AccountingEntityID;
                queryIDMap.Parameters[3] = this.LogicalID;
                queryIDMap.Execute();
                // An existing entry for this noun, key, entity and logical ID means nothing is
                // written, so repeated writes of one document add one row at most.
                foundIDMap = queryIDMap.Read();

                if (foundIDMap)
                {
                    recordIdentity = queryIDMap.ToString("RECORD_IDENTITY");
                }

                queryIDMap.CloseReader();
            }

            if (!foundIDMap)
            {
                #region Database Create

                using (Updater newUpdater = this.DataObject.NewUpdater("SHARED", "SOA_ID_MAP"))
                {
                    int rows = 0;

                    if (this.GetNounIsSOR(this.Noun))
                    {
                        // Example: tenant T1, entity E1, location L1 and document P100 give
                        // "T1:E1:L1:P100". Unlike GetNID, there is no "dorveren-nid" prefix and no
                        // trailing colon.
                        string nid = this.TenantID + ":" + this.AccountingEntityID + ":" + this.LocationID + ":" + this.DocumentID;

                        newUpdater.Prepare("insert into SOA_ID_MAP " +
                                            " (NOUN_ID, SYS_KEY_ID, SYS_ENTITY_ID, SYS_AGENCY_ID, SYS_LOC_ID, SOR_KEY_ID, SOR_ENTITY_ID, SOR_LID, SOR_LOC_ID, DID)", true);

                        newUpdater.Parameters[0] = noun;
                        newUpdater.Parameters[1] = this.DocumentID;
                        newUpdater.Parameters[2] = this.AccountingEntityID;
                        newUpdater.Parameters[3] = this.LogicalID;
                        newUpdater.Parameters[4] = this.LocationID;
                        newUpdater.Parameters[5] = this.DocumentID;
                        newUpdater.Parameters[6] = this.AccountingEntityID;
                        newUpdater.Parameters[7] = "lid://" + this.LogicalID;
                        newUpdater.Parameters[8] = this.LocationID;
                        newUpdater.Parameters[9] = nid;
                        rows = newUpdater.Execute();
                    }
                    else
                    {
                        newUpdater.Prepare("insert into SOA_ID_MAP " +
                                            " (NOUN_ID, SYS_KEY_ID, SYS_ENTITY_ID, SYS_AGENCY_ID, SYS_LOC_ID, SYS_SCHEME_NAME)", true);

                        newUpdater.Parameters[0] = noun;
                        newUpdater.Parameters[1] = this.DocumentID;
                        newUpdater.Parameters[2] = this.AccountingEntityID;
                        newUpdater.Parameters[3] = this.LogicalID;
                        newUpdater.Parameters[4] = this.LocationID;
                        newUpdater.Parameters[5] = "System";
                        rows = newUpdater.Execute();
                    }

                    // The new row is read back for its RECORD_IDENTITY; any failure here is
                    // swallowed and leaves the identity empty for the legacy copy below.
                    using (Query queryIDMap = this.DataObject.NewQuery())
                    {
                        try
                        {
                            queryIDMap.Prepare("select RECORD_IDENTITY from SHARED.SOA_ID_MAP where NOUN_ID = ? and SYS_KEY_ID = ? and SYS_ENTITY_ID = ? and SYS_AGENCY_ID = ?");
                            queryIDMap.Parameters[0] = noun;
                            queryIDMap.Parameters[1] = this.DocumentID;
                            queryIDMap.Parameters[2] = this.AccountingEntityID;
                            queryIDMap.Parameters[3] = this.LogicalID;
                            queryIDMap.Execute();

                            if (queryIDMap.Read())
                            {
                                recordIdentity = queryIDMap.ToString("RECORD_IDENTITY");
                            }

                            queryIDMap.CloseReader();
                        }
                        catch
                        {
                        }

                    }
                }

                #endregion

                #region Copy to legacy
                try
                {
                    string separator = ",";

                    // Column names and values are passed as quoted, comma-separated lists in
                    // matching order; document P100 for noun Part, entity E1 and logical ID L
                    // gives the values "Part","P100","E1","L" including the quotes.
                    string columnNames = "\"" + "NOUN_ID" + "\"" + separator +
                                        "\"" + "SYS_KEY_ID" + "\"" + separator +
                                        "\"" + "SYS_ENTITY_ID" + "\"" + separator +
                                        "\"" + "SYS_AGENCY_ID" + "\"";


                    string columnValues = "\"" + noun + "\"" + separator +
                                            "\"" + this.DocumentID + "\"" + separator +
                                            "\"" + this.AccountingEntityID + "\"" + separator +
                                            "\"" + this.LogicalID + "\"";

                    
                    Dbms.WriteSync(this.DatabaseInstanceName, "SHARED", "SOA_ID_MAP", recordIdentity, "SAVE", columnNames, columnValues);
                    
                }
                catch
                {
                    throw;
                }

                #endregion

            }
        }

        /// <summary>
        /// Returns the next SOR variation number for the current document and stores it in
        /// SHARED.SOA_ID_MAP, or null for a non-SOR noun, a missing noun or document ID, or no map
        /// entry. Each call increments the stored value.
        /// </summary>
        private string GetVariationID()
        {
            if (this.Noun == null || this.Noun.Length == 0)
            {
                return null;
            }

            if (this.DocumentID == null || this.DocumentID.Length == 0)
            {
                return null;
            }

            // Only SOR nouns carry a variation.
            if (!this.GetNounIsSOR(this.Noun))
            {
                return null;
            }

            // Lookup the SOA IDMap.

            string variation = null;
            string recordIdentity = string.Empty;

            string noun = this.GetVmfgNoun(this.Noun);
            bool foundIDMap = false;

            using (Query queryIDMap = this.DataObject.NewQuery())
            {
                queryIDMap.Prepare("select SOR_VARIATION, RECORD_IDENTITY from SHARED.SOA_ID_MAP where NOUN_ID = ? and SYS_KEY_ID = ? and SYS_ENTITY_ID = ? and SYS_AGENCY_ID = ?");
                queryIDMap.Parameters[0] = noun;
                queryIDMap.Parameters[1] = this.DocumentID;
                queryIDMap.Parameters[2] = this.AccountingEntityID;
                queryIDMap.Parameters[3] = this.LogicalID;
                queryIDMap.Execute();

                if (queryIDMap.Read())
                {
                    variation = queryIDMap.ToString("SOR_VARIATION");
                    recordIdentity = queryIDMap.ToString("RECORD_IDENTITY");
                    foundIDMap = true;
                }

                queryIDMap.CloseReader();
            }

            if (foundIDMap)
            {
                if (variation == null || variation.Length == 0)
                {
                    variation = "0";
                }

                // An empty stored variation counts as 0, so the first call returns "1"; a stored
                // "4" becomes "5".
                variation = DataRow.ConvertToInvariantString(DataRow.ConvertToInt32(variation) + 1);

                using (Updater update = this.DataObject.NewUpdater("SHARED", "SOA_ID_MAP"))
                {
                    // The update matches on SOR_KEY_ID, which CreateIDMapEntry fills with the
                    // document ID for SOR nouns, so the row created there is the one updated.
                    update.Prepare("update SOA_ID_MAP set SOR_VARIATION = ? where NOUN_ID = ? and SOR_KEY_ID = ? and SYS_ENTITY_ID = ? and SYS_AGENCY_ID = ?", true);
                    update.Parameters[0] = variation;
                    update.Parameters[1] = noun;
                    update.Parameters[2] = this.DocumentID;
                    update.Parameters[3] = this.AccountingEntityID;
                    update.Parameters[4] = this.LogicalID;
                    update.Execute();
                }

                #region Copy to legacy
                try
                {
                    string separator = ",";

                    string columnNames = "\"" + "NOUN_ID" + "\"" + separator  +
                                        "\"" + "SYS_KEY_ID" + "\"" + separator +
                                        "\"" + "SYS_ENTITY_ID" + "\"" + separator +
                                        "\"" + "SYS_AGENCY_ID" + "\"";


                    string columnValues = "\"" + noun + "\"" + separator +
                                            "\"" + this.DocumentID + "\"" + separator +
                                            "\"" + this.AccountingEntityID + "\"" + separator +
                                            "\"" + this.LogicalID + "\"";

                    Dbms.WriteSync(this.DatabaseInstanceName, "SHARED", "SOA_ID_MAP", recordIdentity, "SAVE", columnNames, columnValues);
                    
                }
                catch
                {
                    throw;
                }

                #endregion


            }

            return variation;
        }

        /// <summary>
        /// Writes a copy of the finished XML into the sample directory when sampling is on; the
        /// file name is "VGF" followed by verb and noun, optionally under a subfolder named after
        /// the noun.
        /// </summary>
        protected void WriteSampleBod(StringBuilder stringBuilder)
        {
            if (!this.ShouldCreateSample)
            {
                return;
            }

            if (this.SampleDirectory.Length == 0)
            {
                return;
            }

            StringBuilder builder = new StringBuilder(stringBuilder.ToString());
            StreamWriter writer = null;

            // Every exception is swallowed, so a sample that cannot be written never stops the BOD
            // itself from being created.
            try
            {
                string path = this.sampleDirectory;

                if (this.sampleUseNoun)
                {
                    path = System.IO.Path.Combine(path, this.Noun);
                }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Verb Sync and noun ItemMaster give VGFSyncItemMaster.xml, which is overwritten
                // on each document unless the suffix option is on.
                string fileName = System.IO.Path.Combine(path, "VGF" + this.Verb.ToString() + this.Noun + ".xml");
                string actualFileName = fileName;

                if (this.sampleUseSuffix)
                {
                    int suffix = 1;

                    // With the suffix option, the first free name is taken: if
                    // VGFSyncItemMaster.xml exists the next try is VGFSyncItemMaster(0000001).xml,
                    // then VGFSyncItemMaster(0000002).xml, and so on.
                    while (File.Exists(actualFileName))
                    {   
                        actualFileName = System.IO.Path.Combine(path, System.IO.Path.GetFileNameWithoutExtension(fileName) + "(" + string.Format("{0:0000000}", suffix) + ")" + System.IO.Path.GetExtension(fileName));
                        suffix++;
                    }
                }

                writer = new StreamWriter(actualFileName, false);
                writer.WriteLine(builder.ToString());
            }
            catch (Exception)
            {
            }
            finally
            {
                if (writer != null)
                {
                    writer.Flush();
                    writer.Close();
                }
            }
        }
        #endregion

        #region Work DataSet

        /// <summary>
        /// Empties the work DataSet's tables, or creates it when the instance was built without
        /// one.
        /// </summary>
        protected void ClearWorkDataSet()
        {
            if (this.workDataSet == null)
            {
                this.workDataSet = new DataSet(this.DatabaseInstanceName);
            }
            else
            {
                this.workDataSet.Tables.Clear();
            }
        }
        #endregion

        #region Create XML

        /// <summary>
        /// Convenience overload that writes the BOD to a file; the file stream is closed even when
        /// writing fails.
        /// </summary>
        public void WriteXml(DataSet dataSet, string path)
        {
            StreamWriter streamWriter = new StreamWriter(path);

            try
            {
                this.WriteXml(dataSet, streamWriter);
            }
            finally
            {
                streamWriter.Close();
            }
        }

        /// <summary>
        /// Wraps the text writer in an indented XmlTextWriter with four spaces per level; the
        /// wrapper is not closed here, so the caller's writer stays open.
        /// </summary>
        public void WriteXml(DataSet dataSet, TextWriter textWriter)
        {
            XmlTextWriter xmlTextWriter = new XmlTextWriter(textWriter);

            xmlTextWriter.Formatting = Formatting.Indented;
            xmlTextWriter.Indentation = 4;

            this.WriteXml(dataSet, xmlTextWriter);
        }

        /// <summary>
        /// Entry point that every XML overload reaches; the document hooks surround the ID map step
        /// and the body.
        /// </summary>
        public void WriteXml(DataSet dataSet, XmlTextWriter writer)
        {
            this.OnBeforeWriteDocument(dataSet, writer);
            // The ID map entry is created before any element is written, so WriteNIDElement's
            // variation lookup and WriteReferenceIDElement's SOR lookups can find it.
            this.CreateIDMapEntry();
            this.WriteXmlHelper(dataSet, writer);
            this.OnAfterWriteDocument(dataSet, writer);
        }

        /// <summary>
        /// These overloads let subclasses write document IDs from their content hooks while keeping
        /// the element layout in the overridable OnWrite methods.
        /// </summary>
        public void WriteDocumentID(DataSet dataSet, XmlWriter writer)
        {
            this.OnWriteDocumentID(dataSet, writer, null, null);
        }

        public void WriteDocumentID(DataSet dataSet, XmlWriter writer, string agencyRole)
        {
            this.OnWriteDocumentID(dataSet, writer, null, agencyRole);
        }

        public void WriteDocumentID(DataSet dataSet, XmlWriter writer, string elementName, string agencyRole)
        {
            this.OnWriteDocumentID(dataSet, writer, elementName, agencyRole);
        }

        public void WriteAlternateDocumentID(DataSet dataSet, XmlWriter writer, string agencyRole)
        {
            this.OnWriteAlternateDocumentID(dataSet, writer, agencyRole);
        }

        /// <summary>
        /// Writes a reference to another noun's document; the agency role, entity, logical ID and
        /// location are left to defaults.
        /// </summary>
        public void WriteDocumentIDReference(DataSet dataSet, XmlWriter writer, string noun, string referenceElementName, object documentID)
        {
            this.OnWriteDocumentIDReference(dataSet, writer, noun, referenceElementName, null, null, null, null, documentID);
        }

        /// <summary>
        /// Writes text only, formatted by FormatValue, so null and DBNull become empty text.
        /// </summary>
        public void WriteValue(XmlWriter writer, object value)
        {
            writer.WriteString(this.FormatValue(value));
        }

        /// <summary>
        /// A column missing from the row writes nothing, unlike FormatValue with a row and column
        /// name, which throws.
        /// </summary>
        public void WriteValue(XmlWriter writer, DataRow dataRow, string columnName)
        {
            DataColumn dataColumn = (DataColumn) dataRow.Table.Columns[columnName];

            if (dataColumn != null)
            {
                writer.WriteString(this.FormatValue(dataColumn, dataRow[columnName]));
            }
        }

        /// <summary>
        /// Writes a plain ID element scoped by the current noun's granularity.
        /// </summary>
        public void WriteIDElement(XmlWriter writer, object value)
        {
            WriteIDElement(writer, null, null, null, null, value);
        }

        public void WriteIDElement(XmlWriter writer, string elementName, string noun, object value)
        {
            WriteIDElement(writer , elementName , noun , null, null, value);
        }

        //Can be used to directly pass the accountingEntity and location in the ID tag
        public void WriteIDElement(XmlWriter writer, string elementName, string noun, string accountingEntity, string location, object value)
        {
            if (elementName == null || elementName.Length == 0)
            {
                elementName = "ID";
            }

            if (noun == null || noun.Length == 0)
            {
                noun = this.noun;
            }

            writer.WriteStartElement(elementName);

            // An empty value gives an empty element with no scope attributes.
            if (value == null || DataRow.ConvertToString(value).Length == 0)
            {
                writer.WriteEndElement();
                return;
            }

            // Entity and Location granularity add the accounting entity; Location also adds the
            // location. For a Location noun in entity E1 and location L1, value 42 gives an ID
            // element with accountingEntity E1, location L1 and text 42.
            if (GetNounGranularity(noun) == SeldaDexNounGranularity.Entity || GetNounGranularity(noun) == SeldaDexNounGranularity.Location)
            {
                if (accountingEntity == null || accountingEntity.Length == 0)
                {
                    
                    accountingEntity = this.AccountingEntityID;
                    
                }
                writer.WriteAttributeString("accountingEntity", accountingEntity);
            }

            if (GetNounGranularity(noun) == SeldaDexNounGranularity.Location)
            {
                if (location == null || location.Length == 0)
                {
                    location = this.LocationID;
                }

                writer.WriteAttributeString("location", location);
            }

            writer.WriteString(this.FormatValue(value));
            writer.WriteEndElement();
        }

        /// <summary>
        /// These overloads default the element name to "ID" and the noun to the current one.
        /// </summary>
        public void WriteNIDElement(XmlWriter writer)
        {
            this.WriteNIDElement(writer, null);
        }

        public void WriteNIDElement(XmlWriter writer, string elementName)
        {
            this.WriteNIDElement(writer, elementName, null);
        }

        /// <summary>
        /// Writes the current document's ID with its logical ID, scope attributes and, for SOR
        /// nouns, the next variation number. Each call increments the variation stored in
        /// SOA_ID_MAP, so one document should write this element once.
        /// </summary>
        public void WriteNIDElement(XmlWriter writer, string elementName, string noun)
        {

            if (elementName == null || elementName.Length == 0)
            {
                elementName = "ID";
            }

            if (noun == null || noun.Length == 0)
            {
                noun = this.noun;
            }

            writer.WriteStartElement(elementName);
            writer.WriteAttributeString("lid", "lid://"+this.LogicalID);

            if (this.GetNounGranularity(noun) == SeldaDexNounGranularity.Entity || this.GetNounGranularity(noun) == SeldaDexNounGranularity.Location)
            {
                writer.WriteAttributeString("accountingEntity", this.AccountingEntityID);
            }

            if (this.GetNounGranularity(noun) == SeldaDexNounGranularity.Location)
            {
                writer.WriteAttributeString("location", this.LocationID);
            }

            string variationID = this.GetVariationID();

            if (variationID != null && variationID.Length > 0)
            {
                writer.WriteAttributeString("variationID", variationID);
            }

            // The text comes from the DocumentID property, not from the dataset's primary key.
            this.WriteValue(writer, this.DocumentID);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a coded value with its list ID and the value translated through SOA_CODE_MAP.
        /// Empty element names and dimension IDs throw.
        /// </summary>
        public void WriteDimensionElement(XmlWriter writer, string elementName, string dimensionID, object value)
        {
            if (elementName == null || elementName.Length == 0)
            {
                throw new System.ArgumentNullException("elementName");
            }

            if (dimensionID == null || dimensionID.Length == 0)
            {
                throw new System.ArgumentNullException("dimensionID");
            }

            writer.WriteStartElement(elementName);

            string timID = this.GetDimensionListID(dimensionID);

            // An unknown dimension falls back to its own ID as list ID, except the marker
            // "BlankListID", which leaves the listID attribute out.
            if (timID == null || timID.Length == 0)
            {
                timID = dimensionID != "BlankListID" ? dimensionID : string.Empty;
            }

            string listAgencyID = this.GetDimensionListAgencyID(dimensionID);

            if (timID != null && timID.Length > 0)
            {
                writer.WriteAttributeString("listID", timID);
            }

            // An unknown dimension has no agency, so TranslateCode returns the value unchanged.
            WriteValue(writer, this.TranslateCode(dimensionID, listAgencyID, DataRow.ConvertToString(value)));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the description stored for a dimension, with the current language; an unknown
        /// dimension gives an empty element.
        /// </summary>
        public void WriteDimensionDescriptionElement(XmlWriter writer, string elementName, string dimensionID)
        {
            if (dimensionID == null || dimensionID.Length == 0)
            {
                throw new System.ArgumentNullException("dimensionID");
            }

            if (elementName == null || elementName.Length == 0)
            {
                elementName = "Description";
            }

            writer.WriteStartElement(elementName);

            string languageID = this.LanguageID;

            if (languageID != null && languageID.Length > 0)
            {
                writer.WriteAttributeString("languageID", languageID);
            }

            this.WriteValue(writer, this.GetDimensionDescription(dimensionID));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the address from a data row; the reference parts stay null, so no reference ID is
        /// written.
        /// </summary>
        public void WriteAddressElement(XmlWriter writer, string elementName, DataRow addressRow)
        {
            this.WriteAddressElement(writer, elementName, null, null, null, null, null, addressRow);
        }

        public void WriteAddressElement(XmlWriter writer, string elementName, string columnNamePrefix, DataRow addressRow)
        {
            this.WriteAddressElement(writer, elementName, null, null, null, null, columnNamePrefix, addressRow);
        }

        /// <summary>
        /// Reads address columns, each optionally prefixed, from the row and passes them on;
        /// missing columns give empty strings and a null row writes nothing at all.
        /// </summary>
        public void WriteAddressElement(XmlWriter writer, string elementName, string referenceElementName, string referenceNoun, string referenceID, string referenceAttentionName, string columnNamePrefix, DataRow addressRow)
        {
            if (columnNamePrefix == null)
            {
                columnNamePrefix = string.Empty;
            }

            if (addressRow == null)
            {
                return;
            }

            string countryColumnName = string.Empty;

            // The country column may use any of four names; the first one present wins, and the
            // prefix is added again when it is read.
            if (addressRow.Table.Columns.Contains(columnNamePrefix + "COUNTRY_CODE_ID"))
            {
                countryColumnName = "COUNTRY_CODE_ID";
            }
            else if (addressRow.Table.Columns.Contains(columnNamePrefix + "CNTRY_CODE_ID"))
            {
                countryColumnName = "CNTRY_CODE_ID";
            }
            else if (addressRow.Table.Columns.Contains(columnNamePrefix + "CNTRY_CD_ID"))
            {
                countryColumnName = "CNTRY_CD_ID";
            }
            else if (addressRow.Table.Columns.Contains(columnNamePrefix + "CNTRY_ID"))
            {
                countryColumnName = "CNTRY_ID";
            }

            string addressLine1 = string.Empty;
            string addressLine2 = string.Empty;
            string addressLine3 = string.Empty;
            string city = string.Empty;
            string state = string.Empty;
            string countryCode = string.Empty;
            string postalCode = string.Empty;

            if (addressRow.Table.Columns.Contains(columnNamePrefix + "ADDR_1"))
            {
                addressLine1 = addressRow.ToString(columnNamePrefix + "ADDR_1");

                // Work Around issue in IDM where Customer is not allowed to have an empty Address Line1.

                if (elementName == "Address" && referenceElementName == "ID" && referenceNoun == "Customer")
                {
                    if (addressLine1 == null || addressLine1.Length == 0)
                    {
                        addressLine1 = " ";
                    }
                }
            }

            if (addressRow.Table.Columns.Contains(columnNamePrefix + "ADDR_2"))
            {
                addressLine2 = addressRow.ToString(columnNamePrefix + "ADDR_2");
            }

            if (addressRow.Table.Columns.Contains(columnNamePrefix + "ADDR_3"))
            {
                addressLine3 = addressRow.ToString(columnNamePrefix + "ADDR_3");
            }

            if (addressRow.Table.Columns.Contains(columnNamePrefix + "CITY"))
            {
                city = addressRow.ToString(columnNamePrefix + "CITY");
            }

            if (addressRow.Table.Columns.Contains(columnNamePrefix + "STATE"))
            {
                state = addressRow.ToString(columnNamePrefix + "STATE");
            }

            if (addressRow.Table.Columns.Contains(columnNamePrefix + countryColumnName))
            {
                countryCode = addressRow.ToString(columnNamePrefix + countryColumnName);
            }

            if (addressRow.Table.Columns.Contains(columnNamePrefix + "POSTALCODE"))
            {
                postalCode = addressRow.ToString(columnNamePrefix + "POSTALCODE");
            }

            this.WriteAddressElement(writer, elementName, referenceElementName, referenceNoun, referenceID, referenceAttentionName, addressLine1, addressLine2, addressLine3, city, state, countryCode, postalCode);
        }

        /// <summary>
        /// Writes the address element, with a reference ID when both the reference noun and ID are
        /// given and an AttentionOfName when a name is given.
        /// </summary>
        public void WriteAddressElement(XmlWriter writer, string elementName, string referenceElementName, string referenceNoun, string referenceID, string referenceAttentionName, string addressLine1, string addressLine2, string addressLine3, string city, string state, string countryCode, string postalCode)
        {
            if (elementName == null || elementName.Length == 0)
            {
                elementName = "Address";
            }

            if (referenceElementName == null || referenceElementName.Length == 0)
            {
                referenceElementName = "ID";
            }

            // A missing reference ID or noun drops the reference element even when a name for it
            // was passed.
            if (referenceID == null || referenceID.Length == 0)
            {
                referenceElementName = null;
            }

            if (referenceNoun == null || referenceNoun.Length == 0)
            {
                referenceElementName = null;
            }

            writer.WriteStartElement(elementName);

            if (referenceElementName != null && referenceElementName.Length > 0)
            {
                this.WriteReferenceIDElement(writer, referenceElementName, referenceNoun, null, null, null, referenceID);
            }

            if (referenceAttentionName != null && referenceAttentionName.Length > 0)
            {
                writer.WriteElementString("AttentionOfName", this.FormatValue(referenceAttentionName));
            }

            this.WriteAddressElementDetails(writer, addressLine1, addressLine2, addressLine3, city, state, countryCode, postalCode);
            writer.WriteEndElement();
        }

        public void WriteAddressElementDetails(XmlWriter writer, string addressLine1, string addressLine2, string addressLine3, string city, string state, string countryCode, string postalCode)
        {
            int lines = 0;

            if (addressLine1 != null && addressLine1.Length > 0)
            {
                lines++;
                writer.WriteStartElement("AddressLine");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(lines));
                WriteValue(writer, addressLine1);
                writer.WriteEndElement();
            }

            if (addressLine2 != null && addressLine2.Length > 0)
            {
                lines++;
                writer.WriteStartElement("AddressLine");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(lines));
                WriteValue(writer, addressLine2);
                writer.WriteEndElement();
            }

            if (addressLine3 != null && addressLine3.Length > 0)
            {
                lines++;
                writer.WriteStartElement("AddressLine");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(lines));
                WriteValue(writer, addressLine3);
                writer.WriteEndElement();
            }

            // City, subdivision and postal code are written even when empty, while the country
            // code appears only when present.
            writer.WriteElementString("CityName", this.FormatValue(city));
            this.WriteDimensionElement(writer, "CountrySubDivisionCode", SeldaDex.CountrySubDivision, state);

            if (countryCode != null && countryCode.Length > 0)
            {
                this.WriteDimensionElement(writer, "CountryCode", SeldaDex.Countries, countryCode);
            }

            this.WriteDimensionElement(writer, "PostalCode", SeldaDex.PostalCodes, postalCode);
        }

        public void WriteContactElement(XmlWriter writer, string elementName, DataRow contactRow)
        {
            this.WriteContactElement(writer, elementName, null, null, null, null, contactRow);
        }

        public void WriteContactElement(XmlWriter writer, string elementName, string columnNamePrefix, DataRow contactRow)
        {
            this.WriteContactElement(writer, elementName, null, null, null, columnNamePrefix, contactRow);
        }

        /// <summary>
        /// Reads contact columns, each optionally prefixed, from the row; missing columns give
        /// empty strings and a null row writes nothing.
        /// </summary>
        public void WriteContactElement(XmlWriter writer, string elementName, string referenceElementName, string referenceNoun, string referenceID, string columnNamePrefix, DataRow contactRow)
        {
            if (columnNamePrefix == null)
            {
                columnNamePrefix = string.Empty;
            }

            if (contactRow == null)
            {
                return;
            }

            string contactTypeID = string.Empty;
            string honorific = string.Empty;
            string firstName = string.Empty;
            string initial = string.Empty;
            string lastName = string.Empty;
            string contactName = string.Empty;
            string jobTitle = string.Empty;
            string phone = string.Empty;
            string mobile = string.Empty;
            string fax = string.Empty;
            string email = string.Empty;

            if (contactRow.Table.Columns.Contains(columnNamePrefix + "HONORIFIC"))
            {
                honorific = contactRow.IsNull(columnNamePrefix + "HONORIFIC") ? string.Empty : contactRow.ToString(columnNamePrefix + "HONORIFIC") + " ";
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "FIRST_NAME"))
            {
                firstName = contactRow.IsNull(columnNamePrefix + "FIRST_NAME") ? string.Empty : contactRow.ToString(columnNamePrefix + "FIRST_NAME") + " ";
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "INITIAL"))
            {
                initial = contactRow.IsNull(columnNamePrefix + "INITIAL") ? string.Empty : contactRow.ToString(columnNamePrefix + "INITIAL") + " ";
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "LAST_NAME"))
            {
                lastName = contactRow.IsNull(columnNamePrefix + "LAST_NAME") ? string.Empty : contactRow.ToString(columnNamePrefix + "LAST_NAME");
            }
            
            // Honorific, first name and initial each carry a trailing space: "Dr", "Ann", "B" and
            // "Smith" give "Dr Ann B Smith"; with no last name "Ann" alone gives "Ann " with the
            // space.
            contactName = honorific + firstName + initial + lastName;

            if (contactRow.Table.Columns.Contains(columnNamePrefix + "POSITION"))
            {
                jobTitle = contactRow.ToString(columnNamePrefix + "POSITION");
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "PHONE"))
            {
                phone = contactRow.ToString(columnNamePrefix + "PHONE");
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "MOBILE"))
            {
                mobile = contactRow.ToString(columnNamePrefix + "MOBILE");
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "FAX"))
            {
                fax = contactRow.ToString(columnNamePrefix + "FAX");
            }
            
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "EMAIL"))
            {
                email = contactRow.ToString(columnNamePrefix + "EMAIL");
            }
            

            // A contact type ID is replaced by its description from SHARED.CONTACT_TYPE when a row
            // exists, otherwise the ID itself becomes the type attribute.
            if (contactRow.Table.Columns.Contains(columnNamePrefix + "TYPE_ID"))
            {
                contactTypeID = contactRow.ToString(columnNamePrefix + "TYPE_ID");

                if (contactTypeID.Length > 0)
                {
                    using (Query query = this.DataObject.NewQuery())
                    {
                        query.Prepare("select DESCRIPTION from SHARED.CONTACT_TYPE where ID = ?");
                        query.Parameters[0] = contactTypeID;
                        query.Execute();

                        if (query.Read())
                        {
                            contactTypeID = query.ToString("DESCRIPTION");
                        }

                        query.CloseReader();
                    }
                }
            }

            this.WriteContactElement(writer, elementName, referenceElementName, referenceNoun, referenceID, contactTypeID, contactName, jobTitle, phone, mobile, fax, email);
        }

        /// <summary>
        /// Writes the contact element with a type attribute when a type is given and a reference ID
        /// when noun and ID are both present; the type must not be null.
        /// </summary>
        public void WriteContactElement(XmlWriter writer, string elementName, string referenceElementName, string referenceNoun, string referenceID, string contactType, string contactName, string jobTitle, string phone, string mobile, string fax, string email)
        {
            if (elementName == null || elementName.Length == 0)
            {
                elementName = "Contact";
            }

            if (referenceElementName == null || referenceElementName.Length == 0)
            {
                referenceElementName = "ID";
            }

            if (referenceID == null || referenceID.Length == 0)
            {
                referenceElementName = null;
            }

            if (referenceNoun == null || referenceNoun.Length == 0)
            {
                referenceElementName = null;
            }

            writer.WriteStartElement(elementName);

            if (contactType.Length > 0)
            {
                writer.WriteAttributeString("type", contactType);
            }

            if (referenceElementName != null && referenceElementName.Length > 0)
            {
                this.WriteReferenceIDElement(writer, referenceElementName, referenceNoun, null, null, null, referenceID);
            }

            this.WriteContactElementDetails(writer, contactName, jobTitle, phone, mobile, fax, email);

            writer.WriteEndElement();

        }

        /// <summary>
        /// Each non-empty channel becomes a Communication with a running sequence: with only mobile
        /// and email present they get sequences 1 and 2. Phone, mobile and fax all use channel code
        /// "phone" and differ by their use code.
        /// </summary>
        public void WriteContactElementDetails(XmlWriter writer, string contactName, string jobTitle, string phone, string mobile, string fax, string email)
        {
            if (contactName != null && contactName.Length > 0)
            {
                writer.WriteElementString("Name", this.FormatValue(contactName));
            }

            int communications = 0;

            if (phone != null && phone.Length > 0)
            {
                communications++;
                writer.WriteStartElement("Communication");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(communications));
                writer.WriteElementString("ChannelCode", "phone");
                this.WriteDimensionElement(writer, "UseCode", SeldaDex.CommunicationUseCodes, "phone");
                writer.WriteElementString("DialNumber", this.FormatValue(phone));
                writer.WriteEndElement();
            }

            if (mobile != null && mobile.Length > 0)
            {
                communications++;
                writer.WriteStartElement("Communication");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(communications));
                writer.WriteElementString("ChannelCode", "phone");
                this.WriteDimensionElement(writer, "UseCode", SeldaDex.CommunicationUseCodes, "Mobile (Office)");
                writer.WriteElementString("DialNumber", this.FormatValue(mobile));
                writer.WriteEndElement();
            }

            if (fax != null && fax.Length > 0)
            {
                communications++;
                writer.WriteStartElement("Communication");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(communications));
                writer.WriteElementString("ChannelCode", "phone");
                this.WriteDimensionElement(writer, "UseCode", SeldaDex.CommunicationUseCodes, "fax");
                writer.WriteElementString("DialNumber", this.FormatValue(fax));
                writer.WriteEndElement();
            }

            if (email != null && email.Length > 0)
            {
                communications++;
                writer.WriteStartElement("Communication");
                writer.WriteAttributeString("sequence", DataRow.ConvertToString(communications));
                writer.WriteElementString("ChannelCode", "email");
                this.WriteDimensionElement(writer, "UseCode", SeldaDex.CommunicationUseCodes, "email");
                writer.WriteElementString("URI", this.FormatValue(email));
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Description and name elements carry the current language through
        /// WriteLanguageSpecificElement.
        /// </summary>
        public void WriteDescriptionElement(XmlWriter writer, string value)
        {
            this.WriteLanguageSpecificElement(writer, "Description", value);
        }

        public void WriteNameElement(XmlWriter writer, string value)
        {
            this.WriteLanguageSpecificElement(writer, "Name", value);
        }

        /// <summary>
        /// Unlike the other name writer, this one throws on an empty value.
        /// </summary>
        [Obsolete]
        public void WriteNameElement(XmlWriter writer, string elementName, string value)
        {
            if (value == null || value.Length == 0)
            {
                throw new System.ArgumentNullException("value");
            }
            if (elementName == null || elementName.Length == 0)
            {
                elementName = "Name";
            }

            this.WriteLanguageSpecificElement(writer, elementName, value);
        }

        /// <summary>
        /// Writes an element with a languageID attribute and formatted text; an empty element name
        /// throws.
        /// </summary>
        public void WriteLanguageSpecificElement(XmlWriter writer, string elementName, string value)
        {
            if (elementName == null || elementName.Length == 0)
            {
                throw new System.ArgumentNullException("elementName");
            }

            writer.WriteStartElement(elementName);

            string languageID = this.LanguageID;

            if (languageID != null && languageID.Length > 0)
            {
                writer.WriteAttributeString("languageID", languageID);
            }

            // The value passes through FormatValue twice, here and inside WriteValue, so a
            // TranslateValue override sees it twice.
            this.WriteValue(writer, this.FormatValue(value));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a reference to another document's ID, with a logical ID for SOR nouns and scope
        /// attributes by granularity. An empty noun writes nothing, not even the element.
        /// </summary>
        public void WriteReferenceIDElement(XmlWriter writer, string elementName, string noun, string schemeName, string schemeAgencyID, string accountingEntity, object documentID)
        {
            if (elementName == null || elementName.Length == 0)
            {
                elementName = "ID";
            }

            if (noun == null || noun.Length == 0)
            {
                return;
            }

            string location = null;
            string logicalID = this.LogicalID;

            // Supplier is treated as Vendor for the SOR check, the ID map lookup and the
            // granularity.
            if (noun == "Supplier")
            {
                noun = "Vendor";
            }

            writer.WriteStartElement(elementName);

            if (this.GetNounIsSOR(noun))
            {
                // For another SOR noun, the entity, location and logical ID come from its
                // SOA_ID_MAP entry, matched by noun and key only; non-empty columns override, and
                // with several rows the last one wins.
                if (noun != this.Noun)
                {
                    #region Query for Other Noun SOR

                    using (Query query = this.DataObject.NewQuery())
                    {
                        query.Prepare("select SOR_KEY_ID, SOR_ENTITY_ID, SOR_LOC_ID, SOR_LID from SHARED.SOA_ID_MAP where NOUN_ID = ? and SYS_KEY_ID = ?");
                        query.Parameters[0] = noun;
                        query.Parameters[1] = documentID;
                        query.Execute();

                        while (query.Read())
                        {
                            if (query.ToString("SOR_ENTITY_ID").Length > 0)
                            {
                                accountingEntity = query.ToString("SOR_ENTITY_ID");
                            }

                            if (query.ToString("SOR_LOC_ID").Length > 0)
                            {
                                location = query.ToString("SOR_LOC_ID");
                            }

                            if (query.ToString("SOR_LID").Length > 0)
                            {
                                logicalID = query.ToString("SOR_LID");
                            }
                        }

                        query.CloseReader();
                    }

                    #endregion
                }

                writer.WriteAttributeString("lid", (logicalID != null && logicalID.StartsWith("lid://")) ? logicalID : "lid://" + logicalID);
            }

            // An entity found in the ID map, or passed in, takes precedence; otherwise the current
            // accounting entity is used. The same holds for the location below.
            if (this.GetNounGranularity(noun) == SeldaDexNounGranularity.Entity || this.GetNounGranularity(noun) == SeldaDexNounGranularity.Location)
            {
                if (accountingEntity == null || accountingEntity.Length == 0)
                {
                    
                    accountingEntity = this.AccountingEntityID ;

                }

                writer.WriteAttributeString("accountingEntity", accountingEntity);
            }

            if (this.GetNounGranularity(noun) == SeldaDexNounGranularity.Location)
            {
                if (location == null || location.Length == 0)
                {
                    location = this.LocationID;
                }

                writer.WriteAttributeString("location", location);
            }

            writer.WriteString(this.FormatValue(documentID));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the whole BOD in a fixed order of hooks. The root, DataArea and noun elements
        /// opened by their start hooks stay open until the matching end hooks, while the comment,
        /// ApplicationArea and Verb hooks close their own elements; subclasses must keep this
        /// pairing.
        /// </summary>
        protected virtual void WriteXmlHelper(DataSet dataSet, XmlWriter writer)
        {
            try
            {
                // The event is raised before the document starts, with the current noun.
                this.OnSeldaDexCreateBod(new SeldaDexCreateBodEventArgs(this.Noun));

                this.OnWriteStartDocument(dataSet, writer);

                if (this.includeComment)
                {
                    this.OnWriteComment(dataSet, writer);
                }

                this.OnWriteStartBod(dataSet, writer);
                this.OnWriteApplicationArea(dataSet, writer);
                this.OnWriteStartDataArea(dataSet, writer);
                this.OnWriteVerb(dataSet, writer);
                this.OnWriteStartNoun(dataSet, writer);
                this.OnWriteBodContent(dataSet, writer);
                this.OnWriteEndNoun(dataSet, writer);
                this.OnWriteEndDataArea(dataSet, writer);
                this.OnWriteEndBod(dataSet, writer);
                this.OnWriteEndDocument(dataSet, writer);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Turns a value into text: null and DBNull give an empty string, booleans give "true" or
        /// "false", and DateTime values are converted to UTC. Everything else passes through
        /// TranslateValue and Convert.ToString.
        /// </summary>
        protected string FormatValue(object value)
        {
            string result = string.Empty;

            if (value == null || DataRow.IsDBNull(value))
            {
                return result;
            }

            switch (System.Type.GetTypeCode(value.GetType()))
            {
                case System.TypeCode.Boolean:
                    result = ((bool) value) ? "true" : "false";
                    break;
                case System.TypeCode.DateTime:
                    DateTime dateTime = (DateTime) value;
                    // A local 14:30 in a zone two hours ahead of UTC is written as 12:30 with a
                    // trailing Z; an unspecified kind is treated as local by ToUniversalTime.
                    dateTime = dateTime.ToUniversalTime();
                    result = dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
                    break;
                default:
                    result = System.Convert.ToString(this.TranslateValue(value));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Throws when the column is missing from the row's table.
        /// </summary>
        protected string FormatValue(DataRow dataRow, string columnName)
        {
            DataColumn dataColumn= (DataColumn) dataRow.Table.Columns[columnName];

            if (dataColumn == null)
            {
                throw new System.Exception(string.Format("FormatValue: Cannot find dataColumn {0} in datarow.", columnName));
            }

            return this.FormatValue(dataColumn , dataRow[columnName] );
        }

        /// <summary>
        /// Formats by the column's declared data type instead of the value's runtime type, so Date
        /// columns lose their time part and Datetime columns are converted to UTC.
        /// </summary>
        protected string FormatValue(DataColumn dataColumn, object value)
        {
            string result = string.Empty;

            if (value == null || DataRow.IsDBNull(value))
            {
                return result;
            }

            switch (dataColumn.ColumnDataType)
            {
                case DataType.Boolean:
                    result = ((bool) value) ? "true" : "false";
                    break;
                case DataType.Date:
                    DateTime date = (DateTime) value;
                    // The date is written as stored, without a shift to UTC, so a local midnight
                    // keeps its own day.
                    date = date.Date;
                    result = date.ToString("yyyy'-'MM'-'dd");
                    break;
                case DataType.Datetime:
                    DateTime dateTime = (DateTime) value;
                    dateTime = dateTime.ToUniversalTime();
                    result = dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
                    break;
                default:
                    // Other types go through the table and column overload of TranslateValue,
                    // which by default ignores the names.
                    result = DataRow.ConvertToString(this.TranslateValue(dataColumn.Table.TableName, dataColumn.ColumnName, value));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Override point for mapping values before they are written; the base returns the value
        /// unchanged.
        /// </summary>
        protected virtual object TranslateValue(object value)
        {
            return value;
        }

        protected virtual object TranslateValue(string tableName, string columnName, object value)
        {
            return this.TranslateValue(value);
        }

        /// <summary>
        /// Empty hooks for subclasses; the Create pair runs only when Create gets past its active
        /// check, the WriteDocument pair around every XML write.
        /// </summary>
        protected virtual void OnBeforeCreate(DataSet dataSet)
        {
        }

        protected virtual void OnAfterCreate(DataSet dataSet)
        {
        }

        protected virtual void OnBeforeWriteDocument(DataSet dataSet, XmlWriter writer)
        {
        }

        protected virtual void OnAfterWriteDocument(DataSet dataSet, XmlWriter writer)
        {
        }

        #endregion

        #region BOD XML

        /// <summary>
        /// Writes the XML declaration with the writer's encoding.
        /// </summary>
        protected virtual void OnWriteStartDocument(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteStartDocument();
        }

        /// <summary>
        /// Runs only when IncludeComment is set; the second comment includes the current year.
        /// </summary>
        protected virtual void OnWriteComment(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteComment("  \r\n  \r\n  ** OAGIS®; Revision: 9.1  **\r\n  ** Date: 11 May 2007 **\r\n  ** Copyright 1997-2007, All Rights Reserved **\r\n  \r\n  This is an OAGIS® BOD XML Schema (XSD) Definition.\r\n  \r\n  License information for this file is provided in the file **OAGi License Agreement.txt** that is provided \r\n  with this download package.\r\n  \r\n  For support, more information, or to report implementation bugs, please contact the Open Applications Group \r\n  at xml@openapplications.org.\r\n  \r\n  XML Schema \r\n  \r\n  ");
            writer.WriteComment("  \r\n  © Copyright " + DateTime.Today.Year.ToString() + " Dorveren Global Solutions Technology GmbH \r\n  and/or its affiliates and subsidiaries. All rights reserved. The word and design marks set forth herein are \r\n  trademarks and/or registered trademarks of Dorveren Global Solutions Technology GmbH and/or its affiliates and \r\n  subsidiaries. All rights reserved. All other trademarks listed herein are the property of their respective owners.\r\n  \r\n  ");
        }
        
        /// <summary>
        /// The root element is named verb plus noun, such as SyncItemMaster, and its schemaLocation
        /// points to an .xsd of the same name under SchemaLocation. It is left open until
        /// OnWriteEndBod.
        /// </summary>
        protected virtual void OnWriteStartBod(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteStartElement(this.Verb + this.Noun);
            writer.WriteAttributeString("xmlns", "http://schema.dorveren.com/DorverenOAGIS/2");
            writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xsi:schemaLocation", "http://schema.dorveren.com/DorverenOAGIS/2 " + this.SchemaLocation + "/DorverenOAGIS/BODs/" + this.Verb + this.Noun + ".xsd");
            writer.WriteAttributeString("languageCode", this.LanguageID);
            writer.WriteAttributeString("versionID", "2.9.0");
            writer.WriteAttributeString("releaseID", "9.2");
            writer.WriteAttributeString("systemEnvironmentCode", "Production");
        }

        /// <summary>
        /// Writes the sender with the prefixed logical ID, the creation time in UTC and the BODID,
        /// which is computed here from GetBodID.
        /// </summary>
        protected virtual void OnWriteApplicationArea(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteStartElement("ApplicationArea");
            writer.WriteStartElement("Sender");
            writer.WriteElementString("LogicalID", "lid://"+this.LogicalID);
            writer.WriteElementString("ComponentID", this.ComponentID);
            writer.WriteElementString("ConfirmationCode", this.ConfirmationCode);
            writer.WriteEndElement();
            writer.WriteElementString("CreationDateTime", this.FormatValue(System.DateTime.Now));
            writer.WriteStartElement("BODID");

            if( this.MyDayVersion == "1.1.1" )
            {
                writer.WriteAttributeString("schemeName", "System");
                writer.WriteAttributeString("schemeAgencyID", this.LogicalID);
            }

            // Only Location-granularity nouns with a non-empty accounting entity get the location
            // attribute, and its value is the accounting entity ID.
            if (this.AccountingEntityID != null && this.AccountingEntityID.Length > 0 && this.nounGranularity == SeldaDexNounGranularity.Location)
            {
                writer.WriteAttributeString("location", this.AccountingEntityID);
            }

            writer.WriteAttributeString("schemeAgencyName", "Visual");

            writer.WriteString(this.FormatValue(this.GetBodID(dataSet)));
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        protected virtual void OnWriteStartDataArea(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteStartElement("DataArea");
        }

        /// <summary>
        /// Opens the verb element, writes tenant, entity and location by granularity, then the
        /// action criteria; it closes all three elements it opens, including the verb element.
        /// </summary>
        protected virtual void OnWriteVerb(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteStartElement(this.Verb.ToString());
            writer.WriteElementString("TenantID", this.TenantID);

            if (this.nounGranularity == SeldaDexNounGranularity.Entity || this.nounGranularity == SeldaDexNounGranularity.Location)
            {
                writer.WriteElementString("AccountingEntityID", this.AccountingEntityID);
            }

            if (this.nounGranularity == SeldaDexNounGranularity.Location)
            {
                writer.WriteElementString("LocationID", this.LocationID);
            }

            // Show and Acknowledge use the Response element names; every other verb uses the
            // Action names.
            if (this.Verb == SeldaDexVerbType.Show || this.Verb == SeldaDexVerbType.Acknowledge)
            {
                writer.WriteStartElement("ResponseCriteria");
            }
            else
            {
                writer.WriteStartElement("ActionCriteria");
            }

            if (this.Verb == SeldaDexVerbType.Show || this.Verb == SeldaDexVerbType.Acknowledge)
            {
                writer.WriteStartElement("ResponseExpression");
            }
            else
            {
                writer.WriteStartElement("ActionExpression");
            }

            writer.WriteAttributeString("actionCode", this.Action.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Left open for OnWriteBodContent and closed by OnWriteEndNoun.
        /// </summary>
        protected virtual void OnWriteStartNoun(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteStartElement(this.Noun);
        }

        /// <summary>
        /// Writes the document ID element, defaulting its name to "DocumentID". For Sync and Show
        /// it writes a full NID element, which uses the DocumentID property and bumps the SOR
        /// variation; other verbs write a plain ID from the explicit or primary-key document ID.
        /// </summary>
        protected virtual void OnWriteDocumentID(DataSet dataSet, XmlWriter writer, string elementName, string agencyRole)
        {
            string documentID = this.documentID;

            if (documentID == null || documentID.Length == 0)
            {
                documentID = this.GetDocumentID(dataSet);
            }

            if (elementName == null || elementName.Length == 0)
            {
                elementName = "DocumentID";
            }

            writer.WriteStartElement(elementName);

            if (agencyRole != null && agencyRole.Length > 0)
            {
                writer.WriteAttributeString("agencyRole", agencyRole);
            }

            if (this.Verb == SeldaDexVerbType.Sync || this.Verb == SeldaDexVerbType.Show)
            {
                this.WriteNIDElement(writer);
            }
            else
            {
                this.WriteIDElement(writer, documentID);

            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the document ID as raw text without formatting, falling back to the dataset's
        /// primary key when no DocumentID is set.
        /// </summary>
        protected virtual void OnWriteAlternateDocumentID(DataSet dataSet, XmlWriter writer, string agencyRole)
        {
            string documentID = this.documentID;

            if (documentID == null || documentID.Length == 0)
            {
                documentID = this.GetDocumentID(dataSet);
            }

            writer.WriteStartElement("AlternateDocumentID");

            if (agencyRole != null && agencyRole.Length > 0)
            {
                writer.WriteAttributeString("agencyRole", agencyRole);
            }

            writer.WriteStartElement("ID");
            writer.WriteString(documentID);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Wraps a reference ID in the given element and a DocumentID element; an empty noun or
        /// document ID throws ArgumentNullException.
        /// </summary>
        protected virtual void OnWriteDocumentIDReference(DataSet dataSet, XmlWriter writer, string noun, string referenceElementName, string agencyRole, string accountingEntityID, string logicalID, string location, object documentID)
        {
            if (noun == null || noun.Length == 0)
            {
                throw new System.ArgumentNullException("noun");
            }

            if (documentID == null || DataRow.ConvertToString(documentID).Length == 0)
            {
                throw new System.ArgumentNullException("documentID");
            }

            writer.WriteStartElement(referenceElementName);
            writer.WriteStartElement("DocumentID");

            if (agencyRole != null && agencyRole.Length > 0)
            {
                writer.WriteAttributeString("agencyRole", agencyRole);
            }

            this.WriteReferenceIDElement(writer, "ID", noun, null, null, accountingEntityID, documentID);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Empty by default; subclasses write the noun's content here while the noun element is
        /// open.
        /// </summary>
        protected virtual void OnWriteBodContent(DataSet dataSet, XmlWriter writer)
        {
        }

        /// <summary>
        /// Each end hook closes one element opened by its start hook: the noun, DataArea and root
        /// elements in turn.
        /// </summary>
        protected virtual void OnWriteEndNoun(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        protected virtual void OnWriteEndDataArea(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        protected virtual void OnWriteEndBod(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        protected virtual void OnWriteEndDocument(DataSet dataSet, XmlWriter writer)
        {
            writer.WriteEndDocument();
        }

        #endregion
    }
}
