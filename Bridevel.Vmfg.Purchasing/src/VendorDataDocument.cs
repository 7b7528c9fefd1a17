/*
 * Defines the data document for a VMFG vendor. OnBeforeAll declares the VENDOR table with its
 * child and lookup tables, choosing them by dataspace version. OnAfterLoad sets column defaults
 * and fills the _REDACTED flags. A save runs in this order: OnBeforeSave loads the vendor's
 * contacts into the shared vendorContact field; OnSaveRow fills defaults, queues a VENDOR_SYNC
 * event and calls Helpers.CreateBod for each new or modified vendor row; OnAfterSave maintains the
 * VENDOR_ENTITY totals row and rebuilds the contact link tables. OnAfterSaveCommitted then
 * recreates contact email-document rows, but only for a dataset marked as synchronizing. Most
 * steps depend on applGlobal, so OnBeforeAll must run before any other hook.
 */
using System;
using Bridevel.Data;
using Bridevel.Vmfg.Shared;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
    public class VendorDataDocument : DataDocument
    {
        /// <summary>
        /// Kind of change that Sync derives from a row's state. Sync maps it to the VENDOR_SYNC
        /// TYPE codes "I", "U" and "D".
        /// </summary>
        public enum Action { Nothing, Insert, Update, Delete }
        /// <summary>
        /// Loaded in OnBeforeAll. Its DataspaceVersion drives every version branch, and
        /// FinalizeVendor reads the system currency and manufacturing entity defaults from it.
        /// </summary>
        private ApplGlobal applGlobal;
        /// <summary>
        /// Shared across the save hooks: loaded with an empty key in OnBeforeAll, reloaded for the
        /// saved vendor's ID in OnBeforeSave, and searched by contact name in OnAfterSaveCommitted.
        /// </summary>
        private VendorContact vendorContact;
        /// <summary>
        /// Used in OnSaveRow to finalize VENDOR_BINARY rows.
        /// </summary>
        private Utility utility = new Utility();
        private string vmfgCommandLine = string.Empty;

        /// <summary>
        /// Declares VENDOR keyed by ID at construction. OnBeforeAll declares it again to get back
        /// the definition that it then extends.
        /// </summary>
        public VendorDataDocument()
        {
            DeclareTable("VMFG", "VENDOR", new string[] { "ID" });
        }

        protected override void OnBeforeAll()
        {
            base.OnBeforeAll();
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            // Loaded with an empty key here. OnBeforeSave reloads it for the vendor actually being
            // saved.
            vendorContact = new VendorContact(DatabaseInstanceName); vendorContact.Load("");
            // Both business objects go into the disposables list, next to the document's other
            // resources.
            disposables.Add(applGlobal);
            disposables.Add(vendorContact);
            // Must run before the first CompareDataspaceVersions call below, because every branch
            // reads applGlobal.DataspaceVersion.
            applGlobal.Load();

            TableDefinition tableDef = DeclareTable("VMFG", "VENDOR", new string[] { "ID" });

            // Computed flag, not a stored column. OnAfterLoad fills it through RedactionCheck.
            tableDef.AddColumn("_REDACTED", DataType.Bool);
            tableDef.AddChildTable("VENDOR_ADDRESS", new string[] { "VENDOR_ID", "ADDR_NO" });
            tableDef.AddChildTable("VENDOR_REMIT_ADDR", new string[] { "VENDOR_ID", "ADDR_NO" });
            tableDef.AddChildTable("VENDOR_BINARY", new string[] { "VENDOR_ID", "TYPE" });
            // The contact child gets two computed columns. _CONTACT_ID links a vendor contact to a
            // CONTACT row and is set or read by UpdateContactTable and IsDuplicateContact.
            // _REDACTED is filled per contact row.
            TableDefinition vendorContactTableDef = tableDef.AddChildTable("VENDOR_CONTACT", new string[] { "VENDOR_ID", "CONTACT_NO" });
            vendorContactTableDef.AddColumn("_CONTACT_ID", typeof(string));
            vendorContactTableDef.AddColumn("_REDACTED", DataType.Bool);
            tableDef.AddChildTable("VENDOR_SERVICE", new string[] { "VENDOR_ID", "SERVICE_ID" });
            // Version ladder, checked from newest to oldest. From 9.0.0, email documents are also
            // keyed by SITE_ID. From 7.1.0, up to but not including 9.0.0, VENDOR_ENTITY is added
            // with a three-part email key. Older versions get only the email-document table.
            // Example: version "8.0.0" fails the first test and passes the second. VENDOR_ENTITY's
            // presence later decides whether OnAfterSave does anything.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "9.0.0") >= 0)
            {
                tableDef.AddChildTable("VENDOR_ENTITY", new string[] { "VENDOR_ID", "ENTITY_ID" });
                vendorContactTableDef.AddChildTable("VEND_CONT_EML_DOC", new string[] { "VENDOR_ID", "CONTACT_NO", "DOCUMENT_TYPE", "SITE_ID" });
            }
            else if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                tableDef.AddChildTable("VENDOR_ENTITY", new string[] { "VENDOR_ID", "ENTITY_ID" });
                vendorContactTableDef.AddChildTable("VEND_CONT_EML_DOC", new string[] { "VENDOR_ID", "CONTACT_NO", "DOCUMENT_TYPE" });
            }
            else {
                vendorContactTableDef.AddChildTable("VEND_CONT_EML_DOC", new string[] { "VENDOR_ID", "CONTACT_NO", "DOCUMENT_TYPE" });
            }

            // Tables referenced twice get their own aliases, such as NATURE1/NATURE2 and
            // CURRENCY1/CURRENCY2. Lookups used once pass null.
            tableDef.AddRelatedTable("NATURE1", "VMFG", "NATURE_OF_TRANS", "NATURE_OF_TRANS", "CODE").NotFoundErrorMessageName = "NatureOfTransCodeNotFound";
            // Tests for a result of exactly 1, unlike the >= 0 checks elsewhere. A result of 0 for
            // the same version therefore declares no RETURN_TRANS lookup.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.1.3") == 1)
            {
                tableDef.AddRelatedTable("NATURE2", "VMFG", "NATURE_OF_TRANS", "RETURN_TRANS", "CODE").NotFoundErrorMessageName = "ReturnTransCodeNotFound";
            }
            // Before 7.1.0 the vendor's ENTITY_ID is checked directly against ENTITY. From 7.1.0
            // the vendor points at SITE, which supplies ENTITY_ID and SITE_NAME, and the
            // accounting entity name is looked up from that ENTITY_ID.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") < 0)
            {
                tableDef.AddRelatedTable(null, "VMFG", "ENTITY", "ENTITY_ID", "ID").NotFoundErrorMessageName = "EntityNotFound";
            }
            else
            {
                tableDef.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[2] { "ENTITY_ID", "SITE_NAME" }).NotFoundErrorMessageName = "SiteNotFound";
                tableDef.AddColumn("ENTITY_ID", DataType.Decimal);
                // The _OPEN_* columns are not stored in VENDOR. OnAfterSave writes the amount and
                // count values into VENDOR_ENTITY.
                tableDef.AddColumn("_OPEN_ORDER_AMOUNT", DataType.Decimal);
                tableDef.AddColumn("_OPEN_ORDER_COUNT", DataType.Decimal);
                tableDef.AddColumn("_OPEN_PAYB_AMOUNT", DataType.Decimal);
                tableDef.AddColumn("_OPEN_PAYB_COUNT", DataType.Decimal);
                tableDef.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", new string[1] { "ENTITY_NAME" }).NotFoundErrorMessageName = "AccountingEntityNotFound";
            }

            tableDef.AddRelatedTable("CURRENCY1", "VMFG", "CURRENCY", "CURRENCY_ID", "ID").NotFoundErrorMessageName = "CurrencyNotFound";
            tableDef.AddRelatedTable("CURRENCY2", "VMFG", "CURRENCY", "DEF_TRANS_CURRENCY", "ID").NotFoundErrorMessageName = "VendorDefTransCurrencyNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "ACCOUNT", "DEF_EXP_GL_ACCT_ID", "ID").NotFoundErrorMessageName = "VendorDefaultExpAcctNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "PORT_OF_ARRIVAL", "ARRIVAL_CODE", "CODE").NotFoundErrorMessageName = "VendorArrivalCodeNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "PORT_OF_TRANS", "TRANS_CODE", "CODE").NotFoundErrorMessageName = "VendorPortOfTransNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "COUNTRY", "COUNTRY_ID", "ID").NotFoundErrorMessageName = "VendorCountryNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "MODE_OF_TRANSPORT", "MODE_OF_TRANSPORT", "CODE").NotFoundErrorMessageName = "VendorModeOfTransNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "WITHHOLDING", "WITHHOLDING_CODE", "CODE").NotFoundErrorMessageName = "VendorWithholdingCodeNotFound";
            tableDef.AddRelatedTable(null, "VMFG", "LABEL_FORMAT", "DEF_LBL_FORMAT_ID", "ID").NotFoundErrorMessageName = "VendorLabelFormatNotFound";

            // Bank rows exist from dataspace 6.5.1 on.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.1") >= 0)
            {
                tableDef.AddChildTable("VENDOR_BANK", new string[] { "VENDOR_ID", "BANK_ID" });
            }
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                // VEND_CONTACT links a vendor's CONTACT_NO to a CONTACT row by CONTACT_ID.
                // UpdateContactTable deletes and rewrites this table on every save from 7.1.0.
                TableDefinition tableRef = tableDef.AddChildTable("VEND_CONTACT", new string[] { "VENDOR_ID", "CONTACT_NO" });
                tableRef.AddRelatedTable("VEND_CONT", "VMFG", "CONTACT", "CONTACT_ID", "ID").NotFoundErrorMessageName = "ContactNotFound";
            }
        }

        protected override void OnAfterSaveCommitted(DataSet dataSet)
        {
            base.OnAfterSaveCommitted(dataSet);

            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") < 0)
            {
                return; //only in  TDC 7.1.0+
            }

            //only in syncronizing context
            bool synchronized = false;
            // A missing SYNCHRONIZING property reads as null and is not cast. Only a non-null true
            // lets the method continue past the check below.
            object isSynchronizing = dataSet.ExtendedProperties["SYNCHRONIZING"];
            if (isSynchronizing != null && (bool)isSynchronizing)
            {
                synchronized = true;
            }
            if (!synchronized)
            {
                return;
            }

            DataRow row = null;
            // A fresh business object collects all new email-document rows. It is saved once at
            // the end.
            VendorContact vendorContactBO = new VendorContact(DatabaseInstanceName);
            if (dataSet.Tables.Contains("VENDOR_CONTACT")
                && dataSet.Tables["VENDOR_CONTACT"].Rows.Count > 0)
            {
                // The vendor ID comes from the first VENDOR_CONTACT row of the saved dataset.
                vendorContactBO.Load(dataSet.Tables["VENDOR_CONTACT"].Rows[0]["VENDOR_ID"].ToString());

                foreach (DataRow venCon in vendorContactBO.Tables["VENDOR_CONTACT"].Rows)
                {
                    string vendorId = venCon.ToString("VENDOR_ID");
                    int contactNo = venCon.ToInt32("CONTACT_NO");
                    string contactId = string.Empty;
                    //get CONTACT_ID
                    foreach (DataRow vendCont in venCon.GetChildRows("VEND_CONTACT"))
                    {
                        contactId = vendCont.ToString("CONTACT_ID");
                    }

                    string fstName = venCon.ToString("CONTACT_FIRST_NAME");
                    string lstName = venCon.ToString("CONTACT_LAST_NAME");
                    string initial = venCon.ToString("CONTACT_INITIAL");
                    // Matches this contact by name against the contacts held in the vendorContact
                    // field, which was loaded in OnBeforeSave. Example: first "Ann", last "Lee",
                    // initial "" drops the initial condition, so every Ann Lee matches whatever
                    // her initial.
                    string expression = DataTable.FormatExpression("CONTACT_FIRST_NAME = '{0}' AND CONTACT_LAST_NAME = '{1}' AND CONTACT_INITIAL = '{2}' ", fstName, lstName, initial);
                    if (initial.Length == 0)
                    {
                        expression = DataTable.FormatExpression("CONTACT_FIRST_NAME = '{0}' AND CONTACT_LAST_NAME = '{1}' ", fstName, lstName);
                    }
                    // Email documents come from the vendorContact field, while the new rows go
                    // into vendorContactBO. The two objects are loaded in different hooks.
                    foreach (DataRow cont in vendorContact.Tables["VENDOR_CONTACT"].Select(expression))
                    {
                        foreach (DataRow emailDoc in cont.GetChildRows("VEND_CONT_EML_DOC"))
                        {
                            string docType = emailDoc.ToString("DOCUMENT_TYPE");
                            string email = emailDoc.ToString("CONTACT_EMAIL");
                            string siteId = null;
                            // SITE_ID exists only when OnBeforeAll declared the 9.0.0+ key.
                            // Otherwise siteId stays null and the three-key NewVendContEmlDocRow
                            // overload is used.
                            if (emailDoc.Table.Columns.Contains("SITE_ID"))
                            {
                                siteId = emailDoc.ToString("SITE_ID");
                            }
                            if (emailDoc.IsDeleted)
                            {
                                //no record with new values found so do nothing
                            }
                            else if (siteId == null)
                            {
                                row = vendorContactBO.NewVendContEmlDocRow(vendorId, contactNo, docType);
                                row["CONTACT_ID"] = contactId;
                                row["CONTACT_EMAIL"] = email;
                            }
                            else
                            {
                                row = vendorContactBO.NewVendContEmlDocRow(vendorId, contactNo, docType, siteId);
                                row["CONTACT_ID"] = contactId;
                                row["CONTACT_EMAIL"] = email;
                            }
                        } //foreach email-doc
                    } //foreach vendor-contact (VENDOR_CONTACT table)
                } //foreach vendor-contact (VENDOR.CONTACTS table)
            }
            vendorContactBO.Save();
        } //OnAfterSaveCommitted()

        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad(dataSet, keyValues);

            DataColumn column;

            // These defaults are the same values FinalizeVendor writes into null columns before
            // save, so a change to one belongs in both. ACTIVE_FLAG gets a default only here.
            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["REPORT_1099_MISC"];
            column.DefaultValue = "N";
            column.RangeList = "N,Y";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["MATCH_TYPE"];
            column.DefaultValue = "E";
            column.RangeList = "E,R,N";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["TERMS_NET_TYPE"];
            column.DefaultValue = "A";
            column.RangeList = "A,M,D,N,E";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["TERMS_DISC_TYPE"];
            column.DefaultValue = "A";
            column.RangeList = "A,M,D,N,E";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["PAYMENT_METHOD"];
            column.DefaultValue = "C";
            column.RangeList = "C,F,B";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["VAT_DISCOUNTED"];
            column.DefaultValue = "N";
            column.RangeList = "N,Y";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["VAT_ALWAYS_DISC"];
            column.DefaultValue = "N";
            column.RangeList = "N,Y";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["VAT_OVERRIDE_SEQ"];
            column.DefaultValue = "V";
            column.RangeList = "V,P";

            column = (DataColumn)dataSet.Tables["VENDOR"].Columns["ACTIVE_FLAG"];
            column.DefaultValue = "Y";
            column.RangeList = "N,Y";

            // Only the first VENDOR row decides the vendor branch. A new vendor is flagged false
            // without inspection, while a loaded one is checked by RedactionCheck over all VENDOR
            // rows. Contacts are checked whenever a vendor row exists.
            if (dataSet.Tables["VENDOR"].Rows.Count > 0)
            {
                DataRow row = (DataRow)dataSet.Tables["VENDOR"].Rows[0];
                if (row.IsNew) { row["_REDACTED"] = false; }
                else { RedactionCheck(dataSet); }

                RedactionCheck("VENDOR_CONTACT", dataSet);
            }
        } //OnAfterLoad

        /// <summary>
        /// Flags a vendor row true only when NAME, ADDR_1, ADDR_2, CITY, STATE and ZIPCODE each
        /// begin with Helpers.redactStr.Length copies of Helpers.redactChar. Characters after that
        /// prefix are not examined.
        /// </summary>
        private void RedactionCheck(DataSet dataSet)
        {
            bool isRedacted = false;

            foreach (DataRow venRow in dataSet.Tables["VENDOR"].Rows)
            {
                // Reset for each row, because the previous row may have left it false.
                isRedacted = true;

                // The loop body runs at most once; the final break always ends it. A field that is
                // too short breaks out of the whole loop. A mismatched character breaks only the
                // inner for, so isRedacted stays false while the later fields are still read
                // without effect.
                while (isRedacted == true)
                {
                    //NAME
                    string name = venRow.ToString("NAME");
                    // Checking the length first keeps the character loop below from indexing past
                    // the end of a short value. An empty NAME yields false here.
                    if (name.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                    else {

                        for (int i = 0; i < Helpers.redactStr.Length; i++)
                        {
                            if (name[i] != Helpers.redactChar)
                            {
                                isRedacted = false; break;
                            }
                        }
                    }

                    //ADDR_I
                    string addr1 = venRow.ToString("ADDR_1");
                    if (addr1.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                    else
                    {
                        for (int i = 0; i < Helpers.redactStr.Length; i++)
                        {
                            if (addr1[i] != Helpers.redactChar)
                            {
                                isRedacted = false; break;
                            }
                        }
                    }

                    //ADDR_2
                    string addr2 = venRow.ToString("ADDR_2");
                    if (addr2.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                    else
                    {
                        for (int i = 0; i < Helpers.redactStr.Length; i++)
                        {
                            if (addr2[i] != Helpers.redactChar)
                            {
                                isRedacted = false; break;
                            }
                        }
                    }

                    //CITY
                    string city = venRow.ToString("CITY");
                    if (city.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                    else
                    {
                        for (int i = 0; i < Helpers.redactStr.Length; i++)
                        {
                            if (city[i] != Helpers.redactChar)
                            {
                                isRedacted = false; break;
                            }
                        }
                    }

                    //STATE
                    string state = venRow.ToString("STATE");
                    if (state.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                    else
                    {
                        for (int i = 0; i < Helpers.redactStr.Length; i++)
                        {
                            if (state[i] != Helpers.redactChar)
                            {
                                isRedacted = false; break;
                            }
                        }
                    }

                    //ZIPCODE
                    string zipcode = venRow.ToString("ZIPCODE");
                    if (zipcode.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                    else
                    {
                        for (int i = 0; i < Helpers.redactStr.Length; i++)
                        {
                            if (zipcode[i] != Helpers.redactChar)
                            {
                                isRedacted = false; break;
                            }
                        }
                    }

                    break;
                }
                // Written for every VENDOR row, with the value left by the single pass above.
                venRow["_REDACTED"] = isRedacted;
            }
        }

        /// <summary>
        /// Contact counterpart of RedactionCheck. New rows are set false without inspection. Loaded
        /// rows must start with redaction characters in first name, last name, initial, honorific,
        /// phone, fax, mobile and email.
        /// </summary>
        private void RedactionCheck(string tableName, DataSet dataSet)
        {
            bool isRedacted = false;

            foreach (DataRow venConRow in dataSet.Tables[tableName].Rows)
            {
                if (venConRow.IsNew)
                    venConRow["_REDACTED"] = false;
                else
                {
                    // Starts true per contact row and is only ever lowered by the checks below.
                    isRedacted = true;

                    while (isRedacted == true)
                    {
                        //FNAME
                        string fname = venConRow.ToString("CONTACT_FIRST_NAME");
                        if (fname.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {

                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (fname[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //LNAME
                        string lname = venConRow.ToString("CONTACT_LAST_NAME");
                        if (lname.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (lname[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //INITIAL
                        string initial = venConRow.ToString("CONTACT_INITIAL");
                        // CONTACT_INITIAL is compared over a fixed two characters instead of
                        // redactStr.Length. Example: an initial of one character yields false.
                        if (initial.Length < 2) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < 2; i++)
                            {
                                if (initial[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //HON
                        string hon = venConRow.ToString("CONTACT_HONORIFIC");
                        if (hon.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (hon[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //PHONE
                        string phone = venConRow.ToString("CONTACT_PHONE");
                        if (phone.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (phone[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //FAX
                        string fax = venConRow.ToString("CONTACT_FAX");
                        if (fax.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (fax[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //MOBILE
                        string mobile = venConRow.ToString("CONTACT_MOBILE");
                        if (mobile.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (mobile[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        //EMAIL
                        string email = venConRow.ToString("CONTACT_EMAIL");
                        if (email.Length < Helpers.redactStr.Length) { isRedacted = false; break; }
                        else
                        {
                            for (int i = 0; i < Helpers.redactStr.Length; i++)
                            {
                                if (email[i] != Helpers.redactChar)
                                {
                                    isRedacted = false; break;
                                }
                            }
                        }

                        break;
                    }
                    // Set only on loaded rows. New rows got false before the loop body.
                    venConRow["_REDACTED"] = isRedacted;
                }
            }
        }

        /// <summary>
        /// Loads the contacts of the first VENDOR row's ID into the shared field, which
        /// OnAfterSaveCommitted searches later. Without a VENDOR row, the field keeps whatever it
        /// held before.
        /// </summary>
        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            if (dataSet.Tables.Contains("VENDOR") && dataSet.Tables["VENDOR"].Rows.Count > 0)
            {
                vendorContact.Load(dataSet.Tables["VENDOR"].Rows[0]["ID"].ToString());
            }
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);

            // Unchanged and deleted rows return here, so defaults, sync events and BODs are
            // produced only for inserts and edits.
            if (!dataRow.IsNewOrModified)
            {
                return;
            }

            if (tableName == "VENDOR")
            {
                // Fills null code columns before Sync queues the change event for this row.
                FinalizeVendor(dataRow);
                Sync(dataRow);
                // From 6.5.4, two BOD calls go out per vendor: SupplierPartyMaster and
                // SupplierBalance. Each is keyed by the vendor ID and uses "Add" for a new row and
                // "Replace" for a modified one.
                if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.5.4") >= 0)
                {
                    Helpers.CreateBod(DatabaseInstanceName,
                      "SupplierPartyMaster", "Vendor", dataRow.IsNew ? "Add" : "Replace",
                      new object[1] { dataRow.ToString("ID") });
                    Helpers.CreateBod(DatabaseInstanceName,
                      "SupplierBalance", "Vendor Balance", dataRow.IsNew ? "Add" : "Replace",
                      new object[1] { dataRow.ToString("ID") });
                }
            }
            else if (tableName == "VENDOR_BINARY")
            {
                utility.FinalizeBinary(dataRow);
            }
        }

        /// <summary>
        /// Use this as a trigger to handle updates
        /// </summary>
        /// <param name="dataSet">The Dataset with all the data in it</param>
        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            // VENDOR_ENTITY is declared only from 7.1.0, so older dataspaces skip both the totals
            // work and the contact rebuild.
            if (!dataSet.Tables.Contains("VENDOR_ENTITY"))
            {
                return;
            } 
            // Table 0 and its first row are read as the vendor being saved. A deleted vendor
            // returns before any VENDOR_ENTITY or contact work.
            if (dataSet.Tables[0].Rows[0].RowState == System.Data.DataRowState.Deleted)
            {
                return;
            }

            bool idFound = false;

            // We need to see if we are trying to update or insert
            // the new record.  All existing records will be updtated
            // dynamically when a transaction is added.
            Query query = NewQuery();
            try
            {
                // Checks whether a VENDOR_ENTITY row already exists for this vendor and entity
                // pair. The result picks update or insert below.
                query.Prepare("select VENDOR_ID from VMFG.VENDOR_ENTITY where ENTITY_ID = ? and VENDOR_ID = ?");
                query.Parameters[0] = dataSet.Tables[0].Rows[0]["ENTITY_ID"];
                query.Parameters[1] = dataSet.Tables[0].Rows[0]["ID"];
                query.Execute();
                if (query.Read()) { idFound = true; }
                query.CloseReader();
            }
            finally
            {
                if (query != null) { query.Dispose(); }
            }

            using (Updater updater = NewUpdater("VENDOR_ENTITY"))
            {
                // An existing pair gets the _OPEN_* amounts and counts of the first vendor row. A
                // new pair is inserted with zero totals and counts.
                if (idFound)
                {
                    try
                    {
                        string sql = "update VENDOR_ENTITY set TOTAL_OPEN_ORDERS = ?, "
                            + "TOTAL_OPEN_PAYB = ?, OPEN_ORDER_COUNT = ?, OPEN_PAYB_COUNT  = ? "
                            + "where ENTITY_ID = ? "
                            + " and VENDOR_ID = ? ";
                        updater.Prepare(sql);

                        // Based on the premise that the total numbers will be in the table
                        // < 6 we don't need to worry about the overflow.  if it is larger
                        // then > 999 million then we can do some statistically small error
                        decimal mynumber = Convert.ToDecimal(dataSet.Tables[0].Rows[0]["_OPEN_ORDER_AMOUNT"]);
                        // Amount to text, worked example in an en-US culture: 1234.5 formats as
                        // "$1,234.50", parses back to 1234.50, and prints as "1234.50". The last
                        // two characters give cents "50", and everything before the separator
                        // gives "1234", producing "1234.50". Because the separator is rebuilt as
                        // ".", a culture printing "1234,50" also yields "1234.50".
                        string spread = mynumber.ToString("C2");
                        spread = decimal.Parse(spread, System.Globalization.NumberStyles.Currency).ToString();
                        string cents = spread.Substring(spread.Length - 2, 2);
                        string dollars = spread.Substring(0, spread.Length - 3) + "." + cents;
                        updater.Parameters[0] = dollars;

                        mynumber = Convert.ToDecimal(dataSet.Tables[0].Rows[0]["_OPEN_PAYB_AMOUNT"]);
                        spread = mynumber.ToString("C2");
                        spread = decimal.Parse(spread, System.Globalization.NumberStyles.Currency).ToString();
                        cents = spread.Substring(spread.Length - 2, 2);
                        dollars = spread.Substring(0, spread.Length - 3) + "." + cents;
                        updater.Parameters[1] = dollars;
                        updater.Parameters[2] = dataSet.Tables[0].Rows[0]["_OPEN_ORDER_COUNT"];
                        updater.Parameters[3] = dataSet.Tables[0].Rows[0]["_OPEN_PAYB_COUNT"];
                        updater.Parameters[4] = dataSet.Tables[0].Rows[0]["ENTITY_ID"];
                        updater.Parameters[5] = dataSet.Tables[0].Rows[0]["ID"];
                        updater.Execute();
                    }
                    catch (Exception)
                    {
                        ;
                    }

                }
                else
                {
                    try
                    {
                        string sql = "insert into VENDOR_ENTITY (ENTITY_ID, VENDOR_ID, "
                            + "TOTAL_OPEN_ORDERS, TOTAL_OPEN_PAYB, OPEN_ORDER_COUNT, OPEN_PAYB_COUNT) "
                            + "values (?, ?, ?, ?, ?, ?)";
                        updater.Prepare(sql);
                        updater.Parameters[0] = dataSet.Tables[0].Rows[0]["ENTITY_ID"];
                        updater.Parameters[1] = dataSet.Tables[0].Rows[0]["ID"];
                        // A new pair starts with both totals and both counts at zero. The _OPEN_*
                        // values are not written on insert.
                        updater.Parameters[2] = 0;
                        updater.Parameters[3] = 0;
                        updater.Parameters[4] = 0;
                        updater.Parameters[5] = 0;
                        updater.Execute();
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }

            // The contact rebuild runs once for each VENDOR row, and only from 7.1.0.
            foreach (DataRow row in dataSet.Tables["VENDOR"].Rows)
            {
                if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") < 0)
                {
                    continue; //only in TDC 7.1.0+
                }
                else
                {
                    UpdateContactTable(row);
                }
            }
        }

        /// <summary>
        /// fills in the defaults of a vendor row
        /// </summary>
        /// <param name="dataRow">a data row of vendor table</param>
        private void FinalizeVendor(DataRow dataRow)
        {
            // Before 7.1.0, currency and entity also default from applGlobal. From 7.1.0,
            // ENTITY_ID comes through the SITE lookup declared in OnBeforeAll.
            if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") < 0)
            {
                if (dataRow.IsNull("CURRENCY_ID"))
                {
                    dataRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
                }
                if (dataRow.IsNull("ENTITY_ID"))
                {
                    dataRow["ENTITY_ID"] = applGlobal.MfgEntityID;
                }
            }
            // Only null columns are filled. A value already set, even an unusual one, is kept.
            if (dataRow.IsNull("REPORT_1099_MISC"))
            {
                dataRow["REPORT_1099_MISC"] = "N";
            }
            if (dataRow.IsNull("TERMS_NET_TYPE"))
            {
                dataRow["TERMS_NET_TYPE"] = "A";
            }
            if (dataRow.IsNull("TERMS_DISC_TYPE"))
            {
                dataRow["TERMS_DISC_TYPE"] = "A";
            }
            if (dataRow.IsNull("MATCH_TYPE"))
            {
                dataRow["MATCH_TYPE"] = "E";
            }
            if (dataRow.IsNull("VAT_DISCOUNTED"))
            {
                dataRow["VAT_DISCOUNTED"] = "N";
            }
            if (dataRow.IsNull("VAT_ALWAYS_DISC"))
            {
                dataRow["VAT_ALWAYS_DISC"] = "N";
            }
            if (dataRow.IsNull("VAT_OVERRIDE_SEQ"))
            {
                dataRow["VAT_OVERRIDE_SEQ"] = "V";
            }
        } //FinalizeVendor()

        /// <summary>
        /// only after VMFG 7.1.0
        /// </summary>
        /// <param name="dataRow"></param>
        private void UpdateContactTable(DataRow dataRow)
        {
            Updater updater = NewUpdater("VEND_CONTACT");
            Updater vendorContactUpd = NewUpdater("VENDOR_CONTACT");
            Query query = NewQuery();

            int newContactId = 0;
            int createdWithIdCount = 0;
            string primaryId = string.Empty;
            const string VendContact_INSERT_SQL = "" 
                + "insert into VEND_CONTACT (CONTACT_ID, VENDOR_ID, CONTACT_NO, "
                + "PRIMARY_CONTACT) values (?, ?, ?, ?)";
            const string VendContact_DELETE_ALL_CONTACTS_SQL =""
                + "delete from VEND_CONTACT where VENDOR_ID = ?";
            const string DELETE_VENDOR_CONTACTS_SQL = "" 
                + "delete from VENDOR_CONTACT where VENDOR_ID = ?";

            // primaryId is the CONTACT_ID of the first VEND_CONTACT child flagged 'Y'. It stays
            // empty when none is flagged and drives the primary rule during reinsertion.
            DataRow[] article = dataRow.GetChildRows("VEND_CONTACT", "PRIMARY_CONTACT = 'Y'");
            // Captured before any changes, so the reinsertion loops below walk the original child
            // rows.
            DataRow[] vendorContacts = dataRow.GetChildRows("VENDOR_CONTACT");
            DataRow[] vendContacts = dataRow.GetChildRows("VEND_CONTACT");

            Contact contact = new Contact(DatabaseInstanceName);
            Contact newContact = new Contact(DatabaseInstanceName);

            if (article.Length != 0)
            {
                primaryId = article[0]["CONTACT_ID"].ToString();
            }

            try
            {
                // VENDOR_CONTACT rows have a contact already, so update them.
                // It is important to get the modifications out of the way first
                // to avoid the 'original' checks.
                foreach (DataRow vmfgContact in dataRow.GetChildRows("VENDOR_CONTACT",
                  "_CONTACT_ID is not null"))
                {
                    if (!vmfgContact.IsDeleted)
                    {
                        contact.Load(vmfgContact.ToString("_CONTACT_ID"));
                        // Contacts whose CONTACT row is not found are left unchanged here. The
                        // next loop creates them.
                        if (contact.Tables["CONTACT"].Rows.Count > 0)
                        {
                            DataRow editRow = (DataRow)contact.Tables["CONTACT"].Rows[0];
                            CopyContactRow(editRow, vmfgContact, false);
                        }
                        contact.Save();
                    }
                }

                // Load the contact rows because we need to check for duplicates
                // first.  If we came from DMI then we need to make sure that she
                // doesn't already exist as a contact.  At the same time we need
                // to see if maybe he is already in the database.  If he is then
                // we have to update the vendor_contact row with the contactId.

                DataRow[] createVendors = dataRow.GetChildRows("VENDOR_CONTACT",
                  "_CONTACT_ID is not null");
                // Handles contacts that carry a _CONTACT_ID but have no CONTACT row. Unless
                // IsDuplicateContact finds a match, a CONTACT row is created with that ID.
                // createdWithIdCount counts these rows because they come first in newContact's
                // CONTACT table.
                foreach (DataRow vmfgContact in createVendors)
                {
                    if (!vmfgContact.IsDeleted)
                    {
                        contact.Load(vmfgContact.ToString("_CONTACT_ID"));
                        if (contact.Tables["CONTACT"].Rows.Count == 0)
                        {
                            if (!IsDuplicateContact(query, vmfgContact))
                            {
                                DataRow newRow = newContact.NewContactRow(vmfgContact.ToString("_CONTACT_ID"));
                                if (newRow != null)
                                {
                                    CopyContactRow(newRow, vmfgContact, true);
                                    createdWithIdCount++;
                                }
                                vmfgContact["_CONTACT_ID"] = vmfgContact.ToString("_CONTACT_ID");
                            }
                        }
                    }
                }

                // Contacts without an ID get placeholder keys "<0>", "<1>" and so on. A duplicate
                // match instead writes the existing contact's ID into _CONTACT_ID, so no CONTACT
                // row is created for it.
                createVendors = dataRow.GetChildRows("VENDOR_CONTACT",
                  "_CONTACT_ID is null");
                foreach (DataRow vmfgContact in createVendors)
                {
                    // if one was made and deleted then it doesn't have
                    // a contact row created in the contact table
                    if (!IsDuplicateContact(query, vmfgContact))
                    {
                        DataRow newRow = newContact.NewContactRow("<" +newContactId+++ ">");
                        if (newRow != null)
                            CopyContactRow(newRow, vmfgContact, true);
                    }
                }

                // A single save writes every new CONTACT row from both loops.
                newContact.Save();

                // Maps the saved IDs back by position. Example: 2 rows created with IDs and 3
                // without means CONTACT rows 2, 3 and 4 belong to the null-ID contacts in order.
                // Rows already given an ID by a duplicate match are passed over by the IsNull
                // test.
                int ii = 0;
                int nextId = createdWithIdCount;
                while (ii < createVendors.Length)
                {
                    if (createVendors[ii].IsNull("_CONTACT_ID"))
                    {
                        createVendors[ii]["_CONTACT_ID"] = newContact.Tables["CONTACT"].Rows[nextId++]["ID"];
                    }
                    ii++;
                }

                // Both link tables are cleared only after newContact.Save, so every vendor contact
                // has its final _CONTACT_ID before the links are rewritten.
                updater.Prepare(VendContact_DELETE_ALL_CONTACTS_SQL);
                updater.Parameters[0] = dataRow.ToString("ID");
                updater.Execute();

                vendorContactUpd.Prepare(DELETE_VENDOR_CONTACTS_SQL);
                vendorContactUpd.Parameters[0] = dataRow.ToString("ID");
                vendorContactUpd.Execute();

                // The insert statement is prepared once and reused for both loops below.
                updater.Prepare(VendContact_INSERT_SQL);

                foreach (DataRow row in vendorContacts)
                {
                    updater.Parameters[0] = row["_CONTACT_ID"];
                    updater.Parameters[1] = row["VENDOR_ID"];
                    updater.Parameters[2] = row["CONTACT_NO"];
                    // Primary rule: with no flagged primary, _PRIMARY_CONTACT = 'Y' wins.
                    // A flagged primary keeps its flag; with none, only CONTACT_NO 0 is primary.
                    if (primaryId == string.Empty && row["_PRIMARY_CONTACT"].ToString() == "Y")
                        updater.Parameters[3] = "Y";
                    else if (primaryId != string.Empty)
                        updater.Parameters[3] = row["_CONTACT_ID"].ToString() == primaryId ? "Y" : "N";
                    else
                        updater.Parameters[3] = row.ToInt32("CONTACT_NO") == 0 ? "Y" : "N";

                    updater.Execute();

                    // After its link row is inserted, a new vendor contact row is removed from the
                    // dataset.
                    if (row.IsNew)
                        row.Delete();
                }

                // VEND_CONTACT rows added directly in the dataset are inserted as well. A row is
                // primary when it carries _PRIMARY_CONTACT 'Y' and no primary was flagged, or when
                // its CONTACT_ID equals primaryId.
                foreach (DataRow row in vendContacts)
                {
                    if (row.IsNew)
                    {
                        updater.Parameters[0] = row["CONTACT_ID"];
                        updater.Parameters[1] = row["VENDOR_ID"];
                        updater.Parameters[2] = row["CONTACT_NO"];
                        if (primaryId == string.Empty && row["_PRIMARY_CONTACT"].ToString() == "Y")
                            updater.Parameters[3] = "Y";
                        else updater.Parameters[3] = row["CONTACT_ID"].ToString() == primaryId ? "Y" : "N";
                        updater.Execute();
                    }
                }
            }
            finally
            {
                // All five resources are released even when a step above throws.
                contact.Dispose();
                newContact.Dispose();
                query.Dispose();
                updater.Dispose();
                vendorContactUpd.Dispose();
            }
        } //UpdateContactTable()

        /// <summary>
        /// determines if this is a duplicate contact already in the contact
        /// (company) table.
        /// Only in TDC 7.1.0+
        /// </summary>
        /// <param name="query">holds the SQL statement</param>
        /// <param name="contactRow">a data row of vendor contact</param>
        /// <returns>boolean :- true if so, otherwise, false</returns>
        private bool IsDuplicateContact(Query query, DataRow contactRow)
        {
            // Builds one condition per field: IS NULL for a null vendor value, a ? placeholder
            // otherwise. Example: with CONTACT_INITIAL and CONTACT_FAX null, the statement has
            // seven placeholders, filled in order by jj. On a match, the lowest CONTACT ID is
            // written to _CONTACT_ID.
            string sql = "select ID from VMFG.CONTACT where ";
            string[] fields = new string[] { "FIRST_NAME", "LAST_NAME", "MIDDLE_INITIAL",
                "POSITION", "HONORIFIC", "FAX", "EMAIL", "MOBILE", "PHONE" };
            string[] vendorFields = new string[] { "CONTACT_FIRST_NAME", "CONTACT_LAST_NAME",
                "CONTACT_INITIAL", "CONTACT_POSITION", "CONTACT_HONORIFIC", "CONTACT_FAX",
                "CONTACT_EMAIL", "CONTACT_MOBILE", "CONTACT_PHONE" };

            for (int ii = 0; ii < fields.Length; ii++)
            {
                if (ii > 0)
                    sql += " and ";

                if (contactRow.IsNull(vendorFields[ii]))
                {
                    sql += fields[ii] + " is null ";
                    // vendorFields is a new array on every call. Blanking an entry marks it as
                    // having no placeholder and affects only this call.
                    vendorFields[ii] = string.Empty;
                }
                else
                    sql += fields[ii] + " = ? ";
            }

            sql += " order by ID";

            try
            {
                // The caller's Query is prepared again on each call, and the finally closes its
                // reader. This lets UpdateContactTable reuse one Query for every contact.
                query.Prepare(sql);

                for (int ii = 0, jj = 0; ii < fields.Length; ii++)
                {
                    if (vendorFields[ii] != string.Empty)
                        query.Parameters[jj++] = contactRow[vendorFields[ii]];
                }

                query.Execute();

                if (query.Read())
                {
                    contactRow["_CONTACT_ID"] = query.ToString("ID");
                    return true;
                }
                else
                    return false;
            }
            finally { query.CloseReader(); }
        }

        /// <summary>
        /// Only in TDC version 7.1.0+
        /// </summary>
        /// <param name="workRow">a data row of vendor ( work row )</param>
        /// <param name="contactRow">a data row of contact row</param>
        private void CopyContactRow(DataRow workRow, DataRow contactRow, bool newRow)
        {
            //only a new row needs these columns
            if (newRow)
            {
                workRow["FIRST_NAME"] = contactRow["CONTACT_FIRST_NAME"];
                workRow["LAST_NAME"] = contactRow["CONTACT_LAST_NAME"];
                workRow["ACTIVE_FLAG"] = "Y";
            }

            workRow["MIDDLE_INITIAL"] = contactRow["CONTACT_INITIAL"];
            workRow["POSITION"] = contactRow["CONTACT_POSITION"];
            workRow["HONORIFIC"] = contactRow["CONTACT_HONORIFIC"];
            workRow["FAX"] = contactRow["CONTACT_FAX"];
            workRow["EMAIL"] = contactRow["CONTACT_EMAIL"];
            workRow["MOBILE"] = contactRow["CONTACT_MOBILE"];
            workRow["PHONE"] = contactRow["CONTACT_PHONE"];
        }

        private void Sync(DataRow dataRow)
        {
            // We are going to write a sync event for this vendor
            // if the sync should happen.

            // If the last transaction for this vendor id was an
            // insert and the current one is an insert or an update
            // then we want to not create a sync transaction because
            // the sync process has alerady read the row and knows what
            // to do with it.

            // We'll assume that if there was an update previously and a
            // new transaction occurs then the value that is written to
            // the sync exception queue will be sent in the right order.

            string vendorId = "";
            // Falls back to "I" if the switch below matches nothing.
            string type = "I";

            Action action = Action.Nothing;

            // Inserts and edits use the current ID. A deleted row has only its original value,
            // read through ToOrigString.
            if (dataRow.IsNew)
            {
                action = Action.Insert;
                vendorId = dataRow.ToString("ID");
            }
            else if (dataRow.IsModified)
            {
                action = Action.Update;
                vendorId = dataRow.ToString("ID");
            }
            else if (dataRow.IsDeleted)
            {
                action = Action.Delete;
                vendorId = dataRow.ToOrigString("ID");
            }

            if (action == Action.Nothing)
            {
                return;
            }

            // Then we compare with a select the last transaction id
            // with the exception queue for this vendor and if they are
            // of the same type and the current transaction is an update
            // or insert then we will not do anything.

            Query query = NewQuery();
            DataSet ds = new DataSet();

            Utility util = new Utility(databaseInstanceName);
            // The event ID is drawn before the queue check, so a skipped update still consumes
            // one. A non-positive ID writes no event.
            int eventId = util.NextTransID("VENDOR_SYNC");

            if (eventId <= 0)
            {
                return;
            }

            try
            {
                // select all of the vendor from the sync queue and just get
                // the last transaction for this vendor
                query.Prepare("select VENDOR_ID, TYPE, EVENT_ID from "
                    + "VMFG.VENDOR_SYNC "
                    + " where VENDOR_ID = ? order by EVENT_ID desc");
                query.Parameters[0] = vendorId;
                // Ordered by EVENT_ID descending, so row 0 is this vendor's latest queued event.
                query.FillDataSet(ds, "VENDOR_SYNC");

                // Skips only an update whose latest queued event is also "U". Example: latest "I"
                // and current update writes a "U"; latest "U" and current update writes nothing.
                // Inserts are always written.
                if ((ds.Tables["VENDOR_SYNC"].Rows.Count > 0)
                    && (action == Action.Update)
                    && (((DataRow)ds.Tables["VENDOR_SYNC"].Rows[0]).ToString("TYPE") == "U"))
                {
                    ds.Dispose();
                    query.Dispose();
                    return;
                }
            }
            finally
            {
                if (query != null) { query.Dispose(); }
                if (ds != null) { ds.Dispose(); }
            }

            switch (action)
            {
                case Action.Insert:
                    type = "I";
                    break;
                case Action.Update:
                    type = "U";
                    break;
                case Action.Delete:
                    type = "D";
                    break;

            }

            // Then we write a new record for the sync queue for this vendor.

            Updater updater = Bridevel.Data.Dbms.Updater(databaseInstanceName, DataspaceName, "VENDOR_SYNC");
            // Appends the event with EXCEPTION set to "N", through an updater opened on this
            // document's dataspace.
            updater.Prepare("insert into  VENDOR_SYNC (EVENT_ID, TYPE, EXCEPTION, "
                + "VENDOR_ID) values (?, ?, ?, ?)");
            updater.Parameters[0] = eventId;
            updater.Parameters[1] = type;
            updater.Parameters[2] = "N";
            updater.Parameters[3] = vendorId;
            updater.Execute();

            ds.Dispose();
            query.Dispose();
            updater.Dispose();
        }
    }
}
