/*
 * Data contracts for processing requests and their results. QBProcessingRequest holds what every
 * task shares (task and form ids, file, company, an XML payload and step settings).
 * QBExportRequest adds an export type, one optional payload property per transaction kind and
 * nullable Result...FieldId ids, and QBPOImportRequest and QBEstimateImportRequest add an
 * ExternalSourceMapping array. QBExportResult returns the export request together with the outcome
 * and transaction values. Because the classes are marked [DataContract], only [DataMember] members
 * are serialized, and with no Name given the property names are the wire names, so renaming one
 * breaks the format the other side expects.
 */
using Connector;
using Connector.Interfaces;
using TalraVan.DataContract;
using System;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    /// <summary>
    /// Derived contracts serialize these base members before their own. Nullable ints such as
    /// StepFieldValue and ReturnStepOnError let an absent value stay distinct from 0.
    /// </summary>
    [DataContract]
    public class QBProcessingRequest
    {
        [DataMember]
        public int TaskId { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string CompanyName { get; set; }

        [DataMember]
        public string Xml { get; set; }

        [DataMember]
        public bool CloseAfterExport { get; set; }

        [DataMember]
        public bool ApproveAfterExport { get; set; }

        [DataMember]
        public int? StepFieldValue { get; set; }

        [DataMember]
        public int? ErrorApprovalPerson { get; set; }

        [DataMember]
        public int? ReturnStepOnError { get; set; }

        [DataMember]
        public bool SkipOtherStepsRerequest { get; set; }
        [DataMember]
        public int FormId { get; set; }
        [DataMember]
        public string FormName { get; set; }
        [DataMember]
        public string SyncId { get; set; }
    }

    /// <summary>
    /// Each transaction kind has its own payload property, so one serialized request can carry any
    /// mix of them. The Result...FieldId properties are nullable, so an id that was never set stays
    /// null rather than 0.
    /// </summary>
    [DataContract]
    public class QBExportRequest : QBProcessingRequest
    {
        [DataMember]
        public QBExportType ExportType { get; set; }

        [DataMember]
        public int? ResultARInvoiceNumberFieldId { get; set; }
        [DataMember]
        public int? ResultGnCMemoFieldId { get; set; }
        [DataMember]
        public string ResultGnCMemoTemplate { get; set; }
        [DataMember]
        public int? ResultARInvoiceTxnDateFieldId { get; set; }
        [DataMember]
        public int? ResultARInvoiceDueDateFieldId { get; set; }
        [DataMember]
        public int? ResultARInvoiceTermsFieldId { get; set; }

        /// <summary>
        /// Used for Bill, Invoice
        /// </summary>
        [DataMember]
        public bool IsCheckDuplicate { get; set; }
        /// <summary>
        /// IsCheckDuplicate is a plain bool that defaults to false when not sent, while this date
        /// stays null unless given.
        /// </summary>
        [DataMember]
        public DateTime? CheckDuplicateSinceModifiedDate { get; set; }

        /// <summary>
        /// Used for Bill
        /// </summary>
        [DataMember]
        public bool IsBillValidate { get; set; }
        [DataMember]
        public ValidateBillOptions ValidateBillOptions { get; set; }
        [DataMember]
        public QBBillAdd Bill { get; set; }

        /// <summary>
        /// Used for Invoice
        /// </summary>
        [DataMember]
        public QBInvoiceAdd Invoice { get; set; }

        /// <summary>
        /// Used for PO
        /// </summary>
        [DataMember]
        public QBPurchaseOrder PurchaseOrder { get; set; }

        /// <summary>
        /// Used for Bill Check paid
        /// </summary>
        [DataMember]
        public QBBillPaidStatusTask[] BillPaidStatusTasks { get; set; }

        /// <summary>
        /// Used for Timesheets Import
        /// </summary>
        [DataMember]
        public QBTimesheetAdd[] Timesheets { get; set; }

        /// <summary>
        /// Used for Sales Order Import
        /// </summary>
        [DataMember]
        public QBSalesOrderAdd SalesOrder { get; set; }

        /// <summary>
        /// Used for Estimate Import
        /// </summary>
        [DataMember]
        public QBEstimateAdd Estimate { get; set; }

        /// <summary>
        /// Used for Estimate Modify
        /// </summary>
        [DataMember]
        public QBEstimateMod EstimateMod { get; set; }

        /// <summary>
        /// Used for Sales Order Modify
        /// </summary>
        [DataMember]
        public QBSalesOrderMod SalesOrderMod { get; set; }

        /// <summary>
        /// Used for PO Modify
        /// </summary>
        [DataMember]
        public QBPurchaseOrderMod PurchaseOrderMod { get; set; }

        [DataMember]
        public int? ResultCheckboxFieldId { get; set; }
        [DataMember]
        public int? ResultTxnIDFieldId { get; set; }
        [DataMember]
        public int? ResultRefNumberFieldId { get; set; }
        [DataMember]
        public int? ResultPaymentDateFieldId { get; set; }
        [DataMember]
        public int? ResultPaymentInfoFieldId { get; set; }
        [DataMember]
        public int? ResultRemainingAmountFieldId { get; set; }
        [DataMember]
        public int? ResultPaidAmountFieldId { get; set; }

        [DataMember]
        public bool IsRealTime { get; set; }
    }
    
    /// <summary>
    /// A standalone contract, not derived from QBProcessingRequest. Every member is a reference or
    /// nullable, so any criterion can be left null.
    /// </summary>
    [DataContract]
    public class CheckDuplicateInfo
    {
        [DataMember]
        public string VendorName { get; set; } // Bill
        [DataMember]
        public DateTime? TxnDate { get; set; }
        [DataMember]
        public string RefNumber { get; set; } // both
        [DataMember]
        public decimal? TotalAmount { get; set; }
        [DataMember]
        public DateTime? SinceModifiedDate { get; set; }
    }

    /// <summary>
    /// Adds a PO number and a mapping array to the shared request fields. The estimate import
    /// request below has the same Mapping property, with a customer id and an optional date
    /// instead.
    /// </summary>
    [DataContract]
    public class QBPOImportRequest : QBProcessingRequest
    {
        [DataMember]
        public string PONumber { get; set; }

        [DataMember]
        public ExternalSourceMapping[] Mapping { get; set; }
    }

    [DataContract]
    public class QBEstimateImportRequest : QBProcessingRequest
    {
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public DateTime? TxnDate { get; set; }
        [DataMember]
        public ExternalSourceMapping[] Mapping { get; set; }
    }

    /// <summary>
    /// Request is typed QBExportRequest, so results for the two import requests cannot carry their
    /// request here. ErrorCode and DuplicateFound are nullable, so an unset value stays distinct
    /// from a default enum member or false.
    /// </summary>
    [DataContract]
    public class QBExportResult
    {
        [DataMember]
        public QBExportRequest Request { get; set; }

        [DataMember]
        public QBProcessorError? ErrorCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string[] CapturedScreenFiles { get; set; }

        [DataMember]
        public bool CompanyFileOpened { get; set; }
        [DataMember]
        public string RefNumber { get; set; }
        [DataMember]
        public string TxnNumber { get; set; }
        [DataMember]
        public string TxnID { get; set; }
        [DataMember]
        public DateTime? TxnDate { get; set; }
        [DataMember]
        public DateTime? DueDate { get; set; }
        [DataMember]
        public string TermsFullName { get; set; }
        [DataMember]
        public bool? DuplicateFound { get; set; }
        [DataMember]
        public string BillValidateErrorMessage { get; set; }
        [DataMember]
        public QBPaidStatus[] PaidStatuses { get; set; }
    }
}
