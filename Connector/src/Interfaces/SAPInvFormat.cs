/*
 * Declares enums for invoice-format connection providers, OneS data file types, pay status,
 * catalog kinds, OneS errors and merge operations. Several carry alias members that share a value
 * with a canonical member, so either spelling converts to the same number.
 */
using System;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public enum InfVConnectionProvider
    {
        [EnumMember]
        DatabaseConfig = 0,
        [EnumMember]
        SqlServer = 1,
        [EnumMember]
        Oracle = 2,

        // Other spellings read by callers (same values, outside the data contract).
        Config = DatabaseConfig,
        Registered = DatabaseConfig,
        DbOleDB = DatabaseConfig,
        SQLServer = SqlServer,
        MsSql = SqlServer
    }

    public enum OneSDataFileType
    {
        File = 0,
        Server = 1,
        ClientServer = Server
    }

    /// <summary>
    /// Hold is 0, so a default status is Hold; Posted and PayerAccount share Pay's value 1 and
    /// cannot be told apart from it.
    /// </summary>
    public enum InfVInvoicePayStatus
    {
        Hold = 0,
        Pay = 1,

        // Other spellings read by callers (same values).
        onhold = Hold,
        readytobepaid = Pay,
        Posted = Pay,
        PayerAccount = Pay
    }

    [DataContract]
    public enum InfVCatalogType
    {
        [EnumMember]
        Vendor = 0,
        [EnumMember]
        Account = 1,
        [EnumMember]
        Terms = 2,
        [EnumMember]
        Site = 3,
        [EnumMember]
        Part = 4,
        [EnumMember]
        PaymentMethod = 5,

        // Other spellings read by callers (same values, outside the data contract).
        Vendors = Vendor,
        Accounts = Account,
        Sites = Site,
        Parts = Part
    }

    #region Enum

    /// <summary>
    /// OK is 0, so a default-initialised error reads as success; the aliases fold into six distinct
    /// codes, 0 to 5.
    /// </summary>
    public enum OneSError
    {
        OK = 0,
        NotInstalled = 1,
        CannotConnect = 2,
        SEHException = 3,
        Error = 4,
        ActAlreadyExists = 5,

        // Other spellings read by callers (same values).
        None = OK,
        NoError = OK,
        Ok = OK,
        Success = OK,
        NotFoundCOMConnector = NotInstalled,
        NotFoundOneSInstance = NotInstalled,
        ConnectorNotInstalledForLink = NotInstalled,
        ServerNotConnected = CannotConnect,
        ConnectionFailed = CannotConnect,
        InnerServerError = SEHException,
        UnknownError = Error
    }

    /// <summary>
    /// Unknown is 0, so an unset operation is neither Insert nor Update.
    /// </summary>
    public enum MergeOperation
    {
        Unknown = 0,
        Insert = 1,
        Update = 2
    }
    #endregion
}
