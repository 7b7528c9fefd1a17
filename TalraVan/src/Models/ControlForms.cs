/*
 * Holds static catalogs of ExtSourceField entries and serializable connection and organization
 * shapes. Each catalog entry is built from a group tag, either "" or "Item", then an identifier
 * and a human-readable label, with optional named linkMax and dataName arguments. The arrays are
 * created once, when their class is initialized. Within one catalog an identifier can repeat under
 * the other group tag, so the tag and identifier together tell entries apart. InfVDataSource
 * describes one database connection with a provider value and two user/password pairs, and IsEqual
 * compares two such descriptions by connection content only. Organization carries an id, a name
 * and an array of Person.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TalraVan.Models {
    /// <summary>
    /// Two catalogs with Russian labels: a sale-of-service document with header, agreement,
    /// contractor-creation and line entries, and a flat employee card.
    /// </summary>
    public static class OneSFields {
        /// <summary>
        /// Document-level entries have an empty tag, and the twelve tagged Item have labels
        /// beginning with "Строка:". The Item block sits near the end, and the final
        /// AgreementPrefix entry returns to document level; its label says several prefixes are
        /// separated by ';'. Identifiers with the DefAgreement. prefix hold agreement values, and
        /// later labels mark entries used when creating an agreement or a contractor.
        /// ExpenseAccount appears once in each group. linkMax: true is passed only for
        /// ContractorINN, IsFL and NeedCreateOrUpdateContactor.
        /// </summary>
        public static ExtSourceField[] SaleOfService_Fields = new ExtSourceField[] {
            new ExtSourceField("", "ContractorINN", "Контрагент: ИНН", linkMax: true),
            new ExtSourceField("", "Contractor", "Контрагент: Наименование"),
            new ExtSourceField("", "PostingDate", "Дата документа"),
            new ExtSourceField("", "IsFL", "Плательщик - физическое лицо", linkMax: true),
            new ExtSourceField("", "ContractorAccount", "Счет учета расчетов с контрагентом"),
            new ExtSourceField("", "ExpenseAccount", "Счет учета расчетов по авансам"),
            new ExtSourceField("", "CurrencyCode", "Валюта (цифровой код)"),
            new ExtSourceField("", "NDSIncluded", "Сумма включает НДС"),
            new ExtSourceField("", "InvoiceNo", "Номер счета"),
            new ExtSourceField("", "OrganizationID", "ИД организации"),
            new ExtSourceField("", "DefAgreement.Number", "Договор: номер"),
            new ExtSourceField("", "DefAgreement.Comment", "Договор: комментарий"),
            new ExtSourceField("", "DefAgreement.Date", "Договор: дата"),
            new ExtSourceField("", "DefAgreement.DocType", "Договор(создание): Документ реализации"),
            new ExtSourceField("", "DefAgreement.DocFillType", "Договор(создание): Способ выставления документов"),
            new ExtSourceField("", "DefAgreement.ContrSex", "Договор(создание): Представитель.Пол"),
            new ExtSourceField("", "DefAgreement.ContrFullName", "Договор(создание): Представитель.ФИО"),
            new ExtSourceField("", "DefAgreement.ContrPosition", "Договор(создание): Представитель.Должность"),
            new ExtSourceField("", "DefAgreement.ContrDocument", "Договор(создание): Представитель.Основание"),
            new ExtSourceField("", "DefAgreement.OrgFullName", "Договор(создание): Руководитель.ФИО"),
            new ExtSourceField("", "DefAgreement.OrgPostion", "Договор(создание): Руководитель.Должность"),
            new ExtSourceField("", "DefAgreement.OrgDocument", "Договор(создание): Руководитель.Основание"),
            new ExtSourceField("", "NeedCreateOrUpdateContactor", "Создавать и обновлять контрагентов из задачи", linkMax: true),
            new ExtSourceField("", "ContractorKPP", "Контрагент(создание): КПП"),
            new ExtSourceField("", "ContractorOGRN", "Контрагент(создание): ОРГН"),
            new ExtSourceField("", "ContractorName", "Контрагент(создание): Наименование (при создании)"),
            new ExtSourceField("", "ContractorFullName", "Контрагент(создание): Полное наименование"),
            new ExtSourceField("", "ContractorAccountNo", "Контрагент(создание): Рассчетный счет"),
            new ExtSourceField("", "ContractorBankBIK", "Контрагент(создание): БИК Банка"),
            new ExtSourceField("", "ContractorAddress", "Контрагент(создание): Адрес"),
            new ExtSourceField("", "ContractorGroup", "Контрагент(создание): Входит в группу"),
            new ExtSourceField("Item", "NomenclatureCode", "Строка: Номенклатура - код"),
            new ExtSourceField("Item", "NomenclatureName", "Строка: Номенклатура - наименование"),
            new ExtSourceField("Item", "Description", "Строка: Содержание"),
            new ExtSourceField("Item", "Quantity", "Строка: Количество"),
            new ExtSourceField("Item", "Price", "Строка: Цена"),
            new ExtSourceField("Item", "Total", "Строка: Сумма"),
            new ExtSourceField("Item", "NDSRate", "Строка: Ставка НДС"),
            new ExtSourceField("Item", "NDSTotal", "Строка: Сумма НДС"),
            new ExtSourceField("Item", "NomenclatureGroup", "Строка: Номенклатурные группы"),
            new ExtSourceField("Item", "IncomeAccount", "Строка: Счет доходов"),
            new ExtSourceField("Item", "ExpenseAccount", "Строка: Счет расходов"),
            new ExtSourceField("Item", "NDSAccount", "Строка: Счет НДС"),
            new ExtSourceField("", "AgreementPrefix", "Префиксы допустимых названий договоров, разделитель ';'")
        };

        /// <summary>
        /// All twelve entries are document-level, and their labels pair Russian text with an
        /// English gloss. Only SNILS gets linkMax: true.
        /// </summary>
        public static ExtSourceField[] HRMEmployeeCard_Fields = new ExtSourceField[] {
                new ExtSourceField("", "LastName", "Фамилия (Last name)"),
                new ExtSourceField("", "FirstName", "Имя (First name)"),
                new ExtSourceField("", "MiddleName", "Отчество (Middle name)"),
                new ExtSourceField("", "SNILS", "СНИЛС (NationalId)", linkMax: true),
                new ExtSourceField("", "JobTitle", "Должность (Job title)"),
                new ExtSourceField("", "Department", "Отдел (Department)"),
                new ExtSourceField("", "JobTitleWithDepartment", "Должность с отделом (Job title with Department)"),
                new ExtSourceField("", "RegAddress", "Адрес регистрации (Registration Address)"),
                new ExtSourceField("", "IdDocNumber", "Серия и номер паспорта (Passport No)"),
                new ExtSourceField("", "IdDocIssueDate", "Дата выдачи паспорта (Issue Date)"),
                new ExtSourceField("", "IdDocAuthority", "Кем выдан паспорт (Issue Authority)"),
                new ExtSourceField("", "IdDocAuthorityCode", "Код подразделения (Issue Authority Code)")
            };
    }

    /// <summary>
    /// Three catalogs with English labels; line-level labels start with "Item:" or "Receipt:".
    /// </summary>
    public static class InfVFields {
        /// <summary>
        /// No entry passes linkMax or dataName. The document-level block comes first and the Item
        /// block follows it to the end. SiteID, LastReceivedDate, TotalOrdered, TotalReceived and
        /// WarehouseID each appear once with an empty tag and once tagged Item, so telling them
        /// apart needs the tag as well as the identifier.
        /// </summary>
        public static ExtSourceField[] POImport_Fields = new ExtSourceField[] {
            new ExtSourceField("", "SiteID", "Site ID"),
            new ExtSourceField("", "OrderDate", "Order Date"),
            new ExtSourceField("", "OrderID", "Order ID"),
            new ExtSourceField("", "VendorID", "Vendor ID"),
            new ExtSourceField("", "CreateDate", "Create Date"),
            new ExtSourceField("", "DesiredRecvDate", "Desired Recv Date"),
            new ExtSourceField("", "PromiseDeliveryDate", "Promise Delivery Date"),
            new ExtSourceField("", "PromiseShipDate", "Promise Ship Date"),
            new ExtSourceField("", "WarehouseID", "Warehouse ID"),
            new ExtSourceField("", "CurrencyID", "Currency ID"),
            new ExtSourceField("", "VendorBankID", "Vendor Bank ID"),
            new ExtSourceField("",  "EnteredBy", "Entered By"),
            new ExtSourceField("", "TermID", "Term ID"),
            new ExtSourceField("", "TotalOrdered", "Total Ordered"),
            new ExtSourceField("", "TotalReceived", "Total Received"),
            new ExtSourceField("", "Status", "Status"),
            new ExtSourceField("", "LastReceivedDate", "Last Received Date"),

            new ExtSourceField("Item", "LineNo", "Item: Line No"),
            new ExtSourceField("Item", "LineStatus", "Item: Line Status"),
            new ExtSourceField("Item", "Qty", "Item: Qty"),
            new ExtSourceField("Item", "QtyReceived", "Item: Qty Received"),
            new ExtSourceField("Item", "QtyUserReceived", "Item: Qty User Received"),
            new ExtSourceField("Item", "LastReceivedDate", "Item: Last Received Date"),
            new ExtSourceField("Item", "PurchaseUM", "Item: Purchase UM"),
            new ExtSourceField("Item", "UnitPrice", "Item: Unit Price"),
            new ExtSourceField("Item", "SiteID", "Item: Site ID"),
            new ExtSourceField("Item", "TotalOrdered", "Item: Total Ordered"),
            new ExtSourceField("Item", "TotalReceived", "Item: Total Received"),
            new ExtSourceField("Item", "PartID", "Item: Part ID"),
            new ExtSourceField("Item", "PartDescription", "Item: Part Description"),
            new ExtSourceField("Item", "PartIDAndDescription", "Item: Part ID & Description"),
            new ExtSourceField("Item", "VendorPartID", "Item: Vendor Part ID"),
            new ExtSourceField("Item", "WarehouseID", "Item: Warehouse ID"),
            new ExtSourceField("Item", "GLExpenseAccountID", "Item: GL Expense Account ID")
        };

        /// <summary>
        /// Every entry is tagged Item. LineNo and Qty are the only entries with linkMax: true and
        /// the only ones without a prefix. The other ten identifiers embed a Receipt: prefix joined
        /// by a colon, not the dot used by the DefAgreement entries.
        /// </summary>
        public static ExtSourceField[] GRMatching_Fields = new ExtSourceField[] {

            new ExtSourceField("Item", "LineNo", "Item: Line No", linkMax: true),
            new ExtSourceField("Item", "Qty", "Item: Qty", linkMax:true),

            new ExtSourceField("Item", "Receipt:ReceiverID", "Receipt: Receiver ID"),
            new ExtSourceField("Item", "Receipt:LineNo", "Receipt: Line No"),
            new ExtSourceField("Item", "Receipt:LocationID", "Receipt: Location ID"),
            new ExtSourceField("Item", "Receipt:UnitPrice", "Receipt: Unit Price"),
            new ExtSourceField("Item", "Receipt:WarehouseID", "Receipt: Warehouse ID"),
            new ExtSourceField("Item", "Receipt:ReceivedQty", "Receipt: Qty Received"),
            new ExtSourceField("Item", "Receipt:UserReceivedQty", "Receipt: User Qty Received"),
            new ExtSourceField("Item", "Receipt:RejectedQty", "Receipt: Qty Rejected"),
            new ExtSourceField("Item", "Receipt:TransactionID", "Receipt: Transaction ID"),
            new ExtSourceField("Item", "Receipt:ReceivedDate", "Receipt: Received Date")
        };

        /// <summary>
        /// The only catalog here that passes dataName, which gives an entry a second text beside
        /// its label, such as "Vendor" for VendorID and "Item Total" for Amount; entries without it
        /// pass none. linkMax: true is set on VendorID, InvoiceID, PayableAccount, Amount and
        /// GLAccountID. These are named arguments, so InvoiceID passing linkMax before dataName has
        /// the same effect as the reverse order used by VendorID.
        /// </summary>
        public static ExtSourceField[] Invoice_Fields = new ExtSourceField[] {
            new ExtSourceField("", "SiteID", "Site ID"),
            new ExtSourceField("", "VoucherID", "Voucher ID"),
            new ExtSourceField("", "VendorID", "Vendor ID", dataName: "Vendor", linkMax: true),
            new ExtSourceField("", "InvoiceID", "Invoice ID", linkMax: true, dataName: "Invoice Number"),
            new ExtSourceField("", "InvoiceDate", "Invoice Date", dataName: "Invoice Date"),
            new ExtSourceField("", "PaymentDate", "Payment Date"),
            new ExtSourceField("", "PostingDate", "Posting Date"),
            new ExtSourceField("", "Total", "Total", dataName: "Invoice Total"),
            new ExtSourceField("", "DiscountTaken", "Discount Taken"),
            new ExtSourceField("", "CurrencyID", "Currency ID"),
            new ExtSourceField("", "TermID", "Term ID", dataName: "PaymentTerms"),
            new ExtSourceField("", "PayableAccount", "Payable Account", linkMax: true),
            new ExtSourceField("Item", "Reference", "Item: Reference", dataName: "Item Description"),
            new ExtSourceField("Item", "UnitPrice", "Item: Unit Price", dataName: "Item Price"),
            new ExtSourceField("Item", "Qty", "Item: Quantity", dataName: "Item Qty"),
            new ExtSourceField("Item", "Amount", "Item: Amount", dataName: "Item Total", linkMax: true),
            new ExtSourceField("Item", "GLAccountID", "Item: GL Account", dataName: "Item GL Code", linkMax: true),
            new ExtSourceField("Item", "DutyGLAccountID", "Item: Duty GL Account"),
            new ExtSourceField("Item", "FixedCharge", "Item: Fixed Charge"),
            new ExtSourceField("Item", "SalesDiscountAllowed", "Item: Sales Discount Allowed"),
            new ExtSourceField("Item", "PurchaseOrderID", "Item: Purchase Order ID"),
            new ExtSourceField("Item", "PurchaseOrderLineNo", "Item: Purchase Order Line No"),
            new ExtSourceField("Item", "ReceiverID", "Item: Receiver ID"),
            new ExtSourceField("Item", "ReceiverLineNo", "Item: Receiver Line No")
        };
    }

    #region MS_SQL

    /// <summary>
    /// Serializable container whose list starts empty when built with new.
    /// </summary>
    [DataContract]
    public class InfVDataSources {
        /// <summary>
        /// EmitDefaultValue = false drops the member only when the list is null; an empty list is
        /// still written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public List<InfVDataSource> DataSources { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors when reading, so with it a document
        /// that lacks this member leaves DataSources null.
        /// </summary>
        public InfVDataSources() {
            DataSources = new List<InfVDataSource>();
        }
    }

    /// <summary>
    /// Serializable description of one connection; IsEqual below defines when two of them match.
    /// </summary>
    [DataContract]
    public class InfVDataSource {
        [DataMember(EmitDefaultValue = false)]
        public String Id { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String Name { get; set; }
        /// <summary>
        /// EmitDefaultValue = true writes the provider even at the enum's default value, while the
        /// string members are dropped when null.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public Connector.Interfaces.InfVConnectionProvider Provider { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String Server { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String DatabaseName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String OwnerUser { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String OwnerPassword { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String LoginUser { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String LoginPassword { get; set; }

        /// <summary>
        /// Static, so either side may be null: two nulls are equal, and one null is not. Id and
        /// Name are left out, so entries named differently but with the same provider, server,
        /// database and credentials count as equal.
        /// </summary>
        public static bool IsEqual(InfVDataSource source1, InfVDataSource source2) {
            if (source1 == null && source2 == null)
                return true;
            if (source1 == null || source2 == null)
                return false;
            // Stops at the first difference. Example: DatabaseName null against "" passes through
            // PropCompare, but Server "SRV" against "srv" fails, since string == is ordinal and
            // case-sensitive.
            return PropCompare(source1.DatabaseName, source2.DatabaseName) &&
                source1.Provider == source2.Provider &&
                PropCompare(source1.Server, source2.Server) &&
                PropCompare(source1.OwnerUser, source2.OwnerUser) && PropCompare(source1.OwnerPassword, source2.OwnerPassword) &&
                PropCompare(source1.LoginUser, source2.LoginUser) && PropCompare(source1.LoginPassword, source2.LoginPassword);
        }

        /// <summary>
        /// Maps null to "" before comparing, so null and empty match; nothing is trimmed, so " "
        /// and "" differ.
        /// </summary>
        private static bool PropCompare(string value1, string value2) {
            return (value1 ?? "") == (value2 ?? "");
        }
    }

    #endregion

    #region CRM

    /// <summary>
    /// Serializable organization with an id, a name and its Person entries.
    /// </summary>
    [DataContract]
    public class Organization {

        /// <summary>
        /// With EmitDefaultValue = false, an Id of 0 is left out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>
        /// Omitted while null; an empty array is still written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Person[] Persons { get; set; }
    }

    #endregion CRM
}
