using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Connector.Data;

namespace Connector.Interfaces
{
    /// <summary>
    /// Базовый класс результата выполнения запросов к QB.  
    /// </summary>
    public abstract class QBResultBase
    {
        /// <summary>
        /// Был ли произошел ошибка при выполнении запроса
        /// </summary>
        public QBProcessorError? Error { get; set; }

        /// <summary>
        /// Описание ошибки
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Файл компании, с которым выполнялась операция 
        /// </summary>
        public string CompanyFile { get; set; }

        /// <summary>
        /// Файл компании был открыт
        /// </summary>
        public bool CompanyFileOpened { get; set; }

        /// <summary>
        /// This property has no initialiser and stays null unless it is assigned, so check it
        /// before iterating.
        /// </summary>
        public string[] CapturedScreenFiles { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции открытия файла компании
    /// </summary>
    public class OpenCompanyFileResult : QBResultBase
    {
        
    }

    /// <summary>
    /// Результат выполнения операции закрытия файла компании
    /// </summary>
    public class CloseCompanyFileResult : QBResultBase
    {
        
    }

    /// <summary>
    /// Результат выполнения операции закрытия программы QB
    /// </summary>
    public class CloseQuickBooksAppResult : QBResultBase
    {
        
    }

    /// <summary>
    /// Результат выполнения операции загрузки сведений из справочника
    /// </summary>
    public class LoadCatalogResult : QBResultBase
    {
        /// <summary>
        /// This property has no initialiser and stays null until the loader assigns it.
        /// </summary>
        public ServerDataTable Data { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции импорта заказа на покупку из QB  
    /// </summary>
    public class ImportPurchaseOrderResult : QBResultBase
    {
        /// <summary>
        /// Заказ на покупку не был найден
        /// </summary>
        public bool PurchaseOrderNotFound { get; set; }

        /// <summary>
        /// Заказ на покупку
        /// </summary>
        public QBPurchaseOrder PurchaseOrder { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции добавления заказа на покупку в QB  
    /// </summary>
    public class PurchaseOrderAddResult : QBResultBase
    {
        /// <summary>
        /// TxnNumber созданного в QB заказа на покупку
        /// </summary>
        public string TxnNumber { get; set; }

        /// <summary>
        /// RefNumber созданного в QB заказа на покупку
        /// </summary>
        public string RefNumber { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции добавления счета в QB  
    /// </summary>
    public class BillAddResult : QBResultBase
    {
        /// <summary>
        /// RefNumber созданного в QB счета
        /// </summary>
        public string RefNumber { get; set; }

        /// <summary>
        /// TxnID созданного в QB счета
        /// </summary>
        public string TxnID { get; set; }

        /// <summary>
        /// TxnNumber созданного в QB счета
        /// </summary>
        public string TxnNumber { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции проверки на дублирование 
    /// </summary>
    public class CheckDuplicateResult : QBResultBase
    {
        /// <summary>
        /// В QB найден дубликат
        /// </summary>
        public bool DuplicateFound { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции получения информации об оплате счетов в QB 
    /// </summary>
    public class CheckBillPaidStatusResult : QBResultBase
    {
        /// <summary>
        /// Информация об оплате счетов
        /// </summary>
        public CheckBillPaidStatus[] BillPaidStatuses { get; set; }
    }

    /// <summary>
    /// Информация об оплате счетов
    /// </summary>
    public class CheckBillPaidStatus
    {
        /// <summary>
        /// Уникальный идентификатор запроса
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Найдено несколько счетов, удовлетворяющих отбору 
        /// </summary>
        public bool IsMultipleBillsFound { get; set; }

        /// <summary>
        /// Число найденных счетов, удовлетворяющих отбору 
        /// </summary>
        public int? MultipleBillsCount { get; set; }

        /// <summary>
        /// Счет оплачен
        /// </summary>
        public bool? IsPaid { get; set; }

        /// <summary>
        /// Величина задолженности
        /// </summary>
        public decimal? AmountDue { get; set; }

        /// <summary>
        /// Информация об оплатах, привязанных к счету
        /// </summary>
        public List<BillLinkedPaymentInfo> Payments { get; set; }

        /// <summary>
        /// Логи выполения запроса
        /// </summary>
        public string[] LogDetails { get; set; }
    }

    /// <summary>
    /// Информация об оплатах, привязанные к счету
    /// </summary>
    public class BillLinkedPaymentInfo
    {
        /// <summary>
        /// Тип оплаты: Оплата, Кредит.
        /// </summary>
        public string PaymentType { get; set; }

        /// <summary>
        /// Дата оплаты
        /// </summary>
        public DateTime? PaymentDate { get; set; }

        /// <summary>
        /// Номер оплаты
        /// </summary>
        public string RefNumber { get; set; }

        /// <summary>
        /// Сумма оплаты
        /// </summary>
        public decimal? Amount { get; set; }
    }

    /// <summary>
    /// Параметры проверки счета
    /// </summary>
    [DataContract]
    public class ValidateBillOptions
    {
        /// <summary>
        /// DataContract serialisation is opt-in. Only members marked DataMember are sent, so a new
        /// option needs this attribute too.
        /// </summary>
        [DataMember]
        public bool SkipCheckAvailableQuantity { get; set; }
    }

    /// <summary>
    /// Результат выполнения операции проверки счета в QB
    /// </summary>
    public class ValidateBillResult : QBResultBase
    {
        /// <summary>
        /// Описание ошибки валидации
        /// </summary>
        public string ValidateErrorMessage { get; set; }
    }

    /// <summary>
    /// Unlike BillAddResult, this result has no TxnID or TxnNumber. It carries dates and terms
    /// alongside RefNumber.
    /// </summary>
    public class InvoiceAddResult : QBResultBase
    {
        /// <summary>
        /// RefNumber созданного в QB счета
        /// </summary>
        public string RefNumber { get; set; }
        
        /// <summary>
        /// дата
        /// </summary>
        public DateTime? TxnDate { get; set; }

        /// <summary>
        /// Срок оплаты
        /// </summary>
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Условия оплаты
        /// </summary>
        public string TermsFullName { get; set; }
    }
    
    /// <summary>
    /// Заказ на покупку в QB 
    /// </summary>
    [DataContract]
    public class QBPurchaseOrder
    {
        /// <summary>
        /// Only members marked DataMember cross the DataContract boundary. A property added without
        /// the attribute is silently dropped in transit.
        /// </summary>
        [DataMember]
        public DateTime? TimeCreated { get; set; }

        [DataMember]
        public DateTime? TimeModified { get; set; }

        [DataMember]
        public string VendorID { get; set; }

        [DataMember]
        public string VendorName { get; set; }

        [DataMember]
        public DateTime? DueDate { get; set; }

        [DataMember]
        public DateTime? ExpectedDate { get; set; }

        [DataMember]
        public decimal? TotalAmount { get; set; }

        [DataMember]
        public string Memo { get; set; }

        [DataMember]
        public string Transaction { get; set; }

        [DataMember]
        public string VendorMessage { get; set; }

        #region Ship to address

        [DataMember]
        public string ShipToAddress { get; set; }

        [DataMember]
        public string ShipToAddress2 { get; set; }

        [DataMember]
        public string ShipToAddress3 { get; set; }

        [DataMember]
        public string ShipToCity { get; set; }

        [DataMember]
        public string ShipToState { get; set; }

        [DataMember]
        public string ShipToPostalCode { get; set; }

        [DataMember]
        public string ShipToCountry { get; set; }

        [DataMember]
        public string ShipToNote { get; set; }

        #endregion

        #region Purchased from address

        [DataMember] 
        public string VendorAddress { get; set; }

        [DataMember]
        public string VendorAddress2 { get; set; }

        [DataMember]
        public string VendorAddress3 { get; set; }

        [DataMember]
        public string VendorCity { get; set; }

        [DataMember]
        public string VendorState { get; set; }

        [DataMember]
        public string VendorPostalCode { get; set; }

        [DataMember]
        public string VendorCountry { get; set; }

        [DataMember]
        public string VendorNote { get; set; }

        #endregion
        
        [DataMember]
        public decimal? LinesTotalAmount { get; set; }

        [DataMember]
        public string DropShipToId { get; set; }

        [DataMember]
        public string DropShipToName { get; set; }

        [DataMember]
        public string ClassName { get; set; }

        #region Элементы заказа

        [DataMember]
        public List<QBPurchaseOrderItem> Items { get; set; }

        #endregion

        #region Дополнительная информация

        [DataMember]
        public DateTime? TxnDate { get; set; }

		[DataMember]
        public string RefNumber { get; set; }

		[DataMember]
        public string TermsID { get; set; }

		[DataMember]
        public string TermsName { get; set; }

		[DataMember]
        public string FOB { get; set; }

		[DataMember]
        public bool? IsTaxIncluded { get; set; }

		[DataMember]
        public string SalesTaxCodeName { get; set; }

		[DataMember]
        public string Other1 { get; set; }

		[DataMember]
        public string Other2 { get; set; }

		[DataMember]
        public string ShipMethodName { get; set; }

        #endregion
        
        /// <summary>
        /// Orders built in code start with an empty Items list. DataContractSerializer does not run
        /// constructors, so a deserialised order whose payload lacks Items has null here.
        /// </summary>
        public QBPurchaseOrder()
        {
            Items = new List<QBPurchaseOrderItem>();
        }
    }

    /// <summary>
    /// Элемент заказа на покупку в QB
    /// </summary>
    [DataContract]
    public class QBPurchaseOrderItem
    {
        #region Основная информация

        [DataMember]
        public string LineID { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public decimal? Rate { get; set; }

        [DataMember]
        public decimal? Amount { get; set; }

        [DataMember]
        public decimal? Quantity { get; set; }

        [DataMember]
        public decimal? ReceivedQuantity { get; set; }

        #endregion

        #region Дополнительная информация

        [DataMember]
        public string CustomerID { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string ClassID { get; set; }

        [DataMember]
        public string ClassName { get; set; }

        [DataMember]
        public string UnitOfMeasure { get; set; }

        [DataMember]
        public string ManufacturerPartNumber { get; set; }

        [DataMember]
        public DateTime? ServiceDate { get; set; }

        [DataMember]
        public string SalesTaxCodeName { get; set; }

        [DataMember]
        public decimal? UnbilledQuantity { get; set; }

        [DataMember]
        public string Other1 { get; set; }

        [DataMember]
        public string Other2 { get; set; }

        [DataMember]
        public string InventorySiteLocationName { get; set; }

        [DataMember]
        public bool? IsBilled { get; set; }

        [DataMember]
        public string OverrideUOMSetName { get; set; }

        #endregion

        /// <summary>
        /// Строка является пустой
        /// </summary>
        public bool IsEmpty()
        {
            // A line is empty only when every data member is null or empty. A whitespace string,
            // or a value of 0 (HasValue is true), makes it non-empty. A member added to this class
            // must also be added here, or a line holding only that member will count as empty.
            return string.IsNullOrEmpty(LineID) 
                && string.IsNullOrEmpty(ID) 
                && string.IsNullOrEmpty(Name)
                && string.IsNullOrEmpty(Description) 
                && !Rate.HasValue 
                && !Amount.HasValue 
                && !Quantity.HasValue
                && !ReceivedQuantity.HasValue 
                && string.IsNullOrEmpty(CustomerID) 
                && string.IsNullOrEmpty(CustomerName) 
                && string.IsNullOrEmpty(ClassID) 
                && string.IsNullOrEmpty(ClassName) 
                && string.IsNullOrEmpty(UnitOfMeasure) 
                && string.IsNullOrEmpty(ManufacturerPartNumber) 
                && !ServiceDate.HasValue 
                && string.IsNullOrEmpty(SalesTaxCodeName) 
                && !UnbilledQuantity.HasValue 
                && string.IsNullOrEmpty(Other1) 
                && string.IsNullOrEmpty(Other2) 
                && string.IsNullOrEmpty(InventorySiteLocationName) 
                && !IsBilled.HasValue
                && string.IsNullOrEmpty(OverrideUOMSetName);
        }
    }

    /// <summary>
    /// Счет на оплату в QB (BillAdd)
    /// </summary>
    [DataContract]
    public class QBBillAdd
    {
        #region Header

        /// <summary>
        /// The header amounts and flags are nullable, so an unset value can be told apart from zero
        /// or false.
        /// </summary>
        [DataMember]
        public string VendorId { get; set; }

        [DataMember]
        public string VendorName { get; set; }

        [DataMember]
        public string APAccountId { get; set; }

        [DataMember]
        public string APAccountName { get; set; }

        [DataMember]
        public DateTime? Date { get; set; }

        [DataMember]
        public DateTime? DueDate { get; set; }

        [DataMember]
        public string RefNumber { get; set; }

        [DataMember]
        public string Terms { get; set; }

        [DataMember]
        public string Memo { get; set; }

        [DataMember]
        public bool? IsTaxIncluded { get; set; }

        [DataMember]
        public string POTransactionReference { get; set; }

        [DataMember]
        public string SalesTaxCode { get; set; }

        /// <summary>
        /// When set, its sign alone decides IsCreditMemo, whatever the expense and item lines add
        /// up to.
        /// </summary>
        [DataMember]
        public decimal? TotalAmount { get; set; }

        [DataMember]
        public string TxnID { get; set; }

        #endregion

        #region Expenses

        [DataMember]
        public List<QBBillExpenseLine> Expenses { get; set; }

        #endregion

        #region Items

        [DataMember]
        public List<QBBillItemLine> Items { get; set; }

        #endregion

        /// <summary>
        /// Bills built in code start with both lists empty. A deserialised bill skips this
        /// constructor and can have null lists, which IsCreditMemo handles with ?.
        /// </summary>
        public QBBillAdd()
        {
            Expenses = new List<QBBillExpenseLine>();
            Items = new List<QBBillItemLine>();
        }

        /// <summary>
        /// Является ли объект кредит-нотой
        /// </summary>
        public bool IsCreditMemo()
        {
            // An explicit total wins, and the lines are not looked at. A total of exactly 0 is not
            // a credit memo.
            if (this.TotalAmount.HasValue)
            {
                return this.TotalAmount.Value < 0;
            }
            // Missing expense amounts count as 0, and a null Expenses list sums to 0. For example,
            // expenses of -50 and 20 give -30, which makes the bill a credit memo.
            var totalExpenses = this.Expenses?.Sum(m => m.Amount ?? 0) ?? 0;
            // A negative expense total settles it. Items are summed only when expenses come to
            // zero or more.
            if (totalExpenses < 0)
            {
                return true;
            }
            // Each item uses Amount, or else Cost × Quantity, or else null. For example, Cost 10
            // with Quantity -3 gives -30. Sum over decimal? skips nulls and gives 0 when every
            // value is null. A null Items list gives null.
            var totalItems = this.Items?.Sum(m => m.Amount ?? (m.Cost.HasValue && m.Quantity.HasValue ? m.Cost.Value * m.Quantity.Value : (decimal?)null));
            // The lifted comparison null < 0 is false, so a null item total never marks a credit
            // memo. The two totals are never added together: expenses of 30 with items of -5 still
            // count as a credit memo.
            return totalItems < 0;
        }
    }
}
