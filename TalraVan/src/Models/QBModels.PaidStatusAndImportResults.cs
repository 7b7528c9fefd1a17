using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using Connector.Interfaces;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalraVan.Models
{
    /// <summary>
    /// Result of a bill payment lookup for one task; lookups for many tasks can be batched, so
    /// TaskId ties each result back to its request.
    /// </summary>
    [DataContract]
    public class QBPaidStatus
    {
        /// <summary>
        /// Чей статус оплаты мы запрашивали, потому что для многих заявок можно запрашивать сразу в одной пачке
        /// </summary>
        [DataMember]
        public int TaskId { get; set; }

        /// <summary>
        /// Найден ли один однозначный счёт
        /// </summary>
        [DataMember]
        public bool IsMultipleBillsFound { get; set; }

        /// <summary>
        /// Сколько было найдено ищвыбранного счёта,
        /// если равно 0, то значит счетов вообще не найдено,
        /// если равно 1, то найден только одно подходящий счёт
        /// если больше 1, тогда нужно предлагать выбор главному бухгалтеру
        /// если IsMultipleBillsFound равно false, тогда count всегда = 1
        /// </summary>
        [DataMember]
        public int? MultipleBillsCount { get; set; }

        /// <summary>
        /// Признак оплаты (если одно счёт найдет и если IsMultipleBillsFound равно false, тогда IsPaid = null)
        /// </summary>
        [DataMember]
        public bool? IsPaid { get; set; }

        /// <summary>
        /// Сколько к оплате.
        /// Если IsPaid = false, тогда будет сумма, которая к оплате
        /// Если IsPaid = true, тогда вернётся 0.00
        /// </summary>
        [DataMember]
        public decimal? AmountDue { get; set; }

        /// <summary>
        ///  Массив с данными оплаты (если несколько оплат, тогда будет их несколько)
        /// </summary>
        [DataMember]
        public QBBillLinkedPaymentInfo[] Payments { get; set; }

        /// <summary>
        /// Информация из лога
        /// </summary>
        [DataMember]
        public string[] LogDetails { get; set; }
    }

    /// <summary>
    /// One payment linked to a bill; a bill paid in several parts yields several of these in
    /// QBPaidStatus.Payments.
    /// </summary>
    [DataContract]
    public class QBBillLinkedPaymentInfo
    {
        /// <summary>
        /// Как проведена оплата
        /// </summary>
        [DataMember]
        public string PaymentType { get; set; }

        /// <summary>
        /// Когда проведена оплата
        /// </summary>
        [DataMember]
        public DateTime? PaymentDate { get; set; }

        /// <summary>
        /// Номер момента оплаты
        /// </summary>
        [DataMember]
        public string RefNumber { get; set; }

        /// <summary>
        /// Сколько оплачено
        /// </summary>
        [DataMember]
        public decimal? Amount { get; set; }
    }

    /// <summary>
    /// Describes which catalog to export and where to write the CSV; CatalogId and CatalogName are
    /// null unless a custom catalog is meant.
    /// </summary>
    [DataContract]
    public class QBCatalogImportRequest
    {
        /// <summary>
        /// File name to export catalog csv
        /// </summary>
        [DataMember]
        public string FileName { get; set; }
        /// <summary>
        /// Catalog to export
        /// </summary>
        [DataMember]
        public QBCatalogType CatalogType { get; set; }
        /// <summary>
        /// Quikbooks custom catalog id if exists, othetwise null
        /// </summary>
        [DataMember]
        public int? CatalogId { get; set; }
        /// <summary>
        /// Quikbooks custom catalog name if exists, othetwise null
        /// </summary>
        [DataMember]
        public string CatalogName { get; set; }
        /// <summary>
        /// Quikbooks company name
        /// </summary>
        [DataMember]
        public string CompanyName { get; set; }
    }

    /// <summary>
    /// Outcome of a catalog export; when ErrorCode has a value, Data may be absent, and
    /// CompanyFileOpened tells whether the company file was reached at all.
    /// </summary>
    [DataContract]
    public class QBCatalogImportResult
    {
        /// <summary>
        /// Request
        /// </summary>
        [DataMember]
        public QBCatalogImportRequest Request { get; set; }
        /// <summary>
        /// Error code
        /// </summary>
        [DataMember]
        public QBProcessorError? ErrorCode { get; set; }
        /// <summary>
        /// Error description
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Проверить была ли выполнена успешная авторизация 
        /// </summary>
        [DataMember]
        public bool CompanyFileOpened { get; set; }
        /// <summary>
        /// Exported catalog data
        /// </summary>
        [DataMember]
        public DataTable Data { get; set; }
    }

    /// <summary>
    /// Outcome of a purchase order export; PurchaseOrderNotFound separates "searched and absent"
    /// from a failure reported through ErrorCode.
    /// </summary>
    [DataContract]
    public class QBPOImportResult
    {
        /// <summary>
        /// Request
        /// </summary>
        [DataMember]
        public QBPOImportRequest Request { get; set; }
        /// <summary>
        /// Error code
        /// </summary>
        [DataMember]
        public QBProcessorError? ErrorCode { get; set; }
        /// <summary>
        /// Error description
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// path/filenames to captured screenshots
        /// </summary>
        [DataMember]
        public string[] CapturedScreenFiles { get; set; }
        /// <summary>
        /// Flag to prove that correct authentication in QBDesktop was performed
        /// </summary>
        [DataMember]
        public bool CompanyFileOpened { get; set; }
        /// <summary>
        /// Flag to prove that requested purchase order was not found in QBDesktop
        /// </summary>
        [DataMember]
        public bool PurchaseOrderNotFound { get; set; }
        /// <summary>
        /// Exported purchase order if found
        /// </summary>
        [DataMember]
        public QBPurchaseOrder PurchaseOrder { get; set; }

    } 
    
    /// <summary>
    /// Outcome of an estimate export; unlike the purchase order result it carries a list, since one
    /// request can match several estimates.
    /// </summary>
    [DataContract]
    public class QBEstimateImportResult
    {
        /// <summary>
        /// Request
        /// </summary>
        [DataMember]
        public QBEstimateImportRequest Request { get; set; }
        /// <summary>
        /// Error code
        /// </summary>
        [DataMember]
        public QBProcessorError? ErrorCode { get; set; }
        /// <summary>
        /// Error description
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }
        /// <summary>
        /// path/filenames to captured screenshots
        /// </summary>
        [DataMember]
        public string[] CapturedScreenFiles { get; set; }
        /// <summary>
        /// Flag to prove that correct authentication in QBDesktop was performed
        /// </summary>
        [DataMember]
        public bool CompanyFileOpened { get; set; }
        /// <summary>
        /// Flag to prove that requested estimate was not found in QBDesktop
        /// </summary>
        [DataMember]
        public bool EstimateNotFound { get; set; }
        /// <summary>
        /// Exported estimate if found
        /// </summary>
        [DataMember]
        public List<QBEstimate> Estimates { get; set; }
    } 
}
