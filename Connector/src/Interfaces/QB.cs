/*
 * Defines QuickBooks-side enums and numeric precision constants for the connector interfaces. In
 * enums marked DataContract, only EnumMember members belong to the serialized contract, while the
 * extra alias members reuse existing values so other spellings compare equal to the marked ones.
 * An alias and its target are one constant, so a switch cannot list both as cases, and
 * Enum.ToString on such a value may return either name.
 */
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    #region Common
    /// <summary>
    /// Not a data contract; WebTaskLink and InvoiceNumberTextField equal LorlerexLink and
    /// InvoiceNumber, so there are only three distinct values, 0 to 2.
    /// </summary>
    public enum QBBuildMemoType
    {
        LorlerexLink = 0,
        InvoiceNumber = 1,
        None = 2,
        WebTaskLink = LorlerexLink,
        InvoiceNumberTextField = InvoiceNumber
    }

    [DataContract]
    public enum QBCatalogType
    {
        [EnumMember]
        Vendor = 0,
        [EnumMember]
        Account = 1,
        [EnumMember]
        Customer = 2,
        [EnumMember]
        Project = 3,
        [EnumMember]
        Terms = 4,
        [EnumMember]
        CustomerMessage = 5,
        [EnumMember]
        Class = 6,
        [EnumMember]
        SalesTaxCode = 7,
        [EnumMember]
        SalesRep = 8,
        [EnumMember]
        Items = 9,
        [EnumMember]
        ItemSalesTax = 10,
        [EnumMember]
        Employee = 11,
        [EnumMember]
        PayrollItemWage = 12,
        [EnumMember]
        ItemService = 13,
        [EnumMember]
        UnitOfMeasure = 14,
        [EnumMember]
        Currency = 15,
        [EnumMember]
        OtherName = 16,

        // Other spellings read by callers (same values, outside the data contract).
        Term = Terms,
        Item = Items,
        SalesTax = ItemSalesTax
    }
    #endregion

    #region QBFC Base
    /// <summary>
    /// NoError is 12 rather than 0, so a default or unset field of this type reads as Error, not as
    /// success.
    /// </summary>
    [DataContract]
    public enum QBProcessorError
    {
        [EnumMember]
        Error = 0,
        [EnumMember]
        CannotConnect = 1,
        [EnumMember]
        FileNotOpen = 2,
        [EnumMember]
        MultipleInstancesRunning = 3,
        [EnumMember]
        NoAccess = 4,
        [EnumMember]
        CompanyFileAlreadyOpen = 5,
        [EnumMember]
        ShowModalDialog = 6,
        [EnumMember]
        FileOpenTimeout = 7,
        [EnumMember]
        ProcessRequestError = 8,
        [EnumMember]
        AccessRerequested = 9,
        [EnumMember]
        TooBusy = 10,
        [EnumMember]
        CompanyFileInSingleUserMode = 11,
        [EnumMember]
        NoError = 12,
        [EnumMember]
        InvalidXML = 13,
        [EnumMember]
        InvalidAppID = 14,
        [EnumMember]
        InvalidTicket = 15,
        [EnumMember]
        QBVersionMismatch = 16,
        [EnumMember]
        BufferSizeExceeded = 17,
        [EnumMember]
        UnknownUserWhileAutoLogin = 18,
        [EnumMember]
        PasswordProtectedCompanyFile = 19,
        [EnumMember]
        PortIsBusy = 20,
        [EnumMember]
        OperationTimedOut = 21,
        [EnumMember]
        DocumentAlreadyExists = 22,
        [EnumMember]
        InvalidNetworkObject = 23,
        [EnumMember]
        ConnectorOutOfDate = 24,

        // Other spellings read by the connector (QBx86Connector), the service and its client (ZenleMex,
        // TalraVan, TalroRio); same values, so a code sent by the connector reads as the same condition
        // (outside the data contract).
        Unknown = Error,
        QuickBooks = Error,
        QBGeneralError = Error,
        NoConnection = CannotConnect,
        QBNotRunning = CannotConnect,
        ConnectionError = CannotConnect,
        CompanyFileNotOpen = FileNotOpen,
        AnotherQuickBooksRunning = MultipleInstancesRunning,
        PermissionDenied = NoAccess,
        NoPermissionToQBFile = NoAccess,
        QBApprovalDenied = NoAccess,
        WrongFileNameOrDesktopEditionRunning = CompanyFileAlreadyOpen,
        ModalDialog = ShowModalDialog,
        NoAccessToCompanyFile = FileOpenTimeout,
        TimeoutCompanyFileOpening = FileOpenTimeout,
        ExceptionWithMessage = ProcessRequestError,
        ProcessorError = ProcessRequestError,
        /// <summary>
        /// This alias maps to NoAccess (4), not to AccessRerequested (9), so a comparison with
        /// AccessRerequested does not match it.
        /// </summary>
        QBAccessRevokedOrServerImosedOnTheConnection = NoAccess,
        QuickBooksBusy = TooBusy,
        ConnectorProcessIsBusy = TooBusy,
        SingleUserMode = CompanyFileInSingleUserMode
    }

    /// <summary>
    /// Digit counts for the QuickBooks numeric field kinds; only amounts use fewer than five
    /// digits.
    /// </summary>
    public static class QBTypesDecimals
    {
        /// <summary>
        /// The number of decimal digit to use in amount. QuickBooks format is up to 5 decimal digits, but we will output as up to 2 decimal digits.
        /// </summary>
        public const int AmtTypeDecimals = 2;
        /// <summary>
        /// Price, percent and quantity keep five digits, so 1.234567 rounded to this many places is
        /// 1.23457, while rounding to AmtTypeDecimals gives 1.23.
        /// </summary>
        public const int PriceTypeDecimals = 5;
        public const int PercentTypeDecimals = 5;
        public const int QuanTypeDecimals = 5;
    }
    #endregion 
}
