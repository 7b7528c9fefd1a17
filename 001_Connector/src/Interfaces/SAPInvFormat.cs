using System;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    /// <summary>
    /// DataContractSerializer writes these members by name, so renaming one breaks data already
    /// exchanged.
    /// </summary>
    [DataContract]
    public enum InfVConnectionProvider
    {
        [EnumMember]
        DatabaseConfig = 0,
        [EnumMember]
        SqlServer = 1,
        [EnumMember]
        Oracle = 2
    }

    public enum OneSDataFileType
    {
        File = 0,
        Server = 1
    }

    public enum InfVInvoicePayStatus
    {
        Hold = 0,
        Pay = 1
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
        Part = 4
    }

    #region Enum

    /// <summary>
    /// OK is 0, so a default-initialized OneSError reads as success.
    /// </summary>
    public enum OneSError
    {
        OK = 0,
        NotInstalled = 1,
        CannotConnect = 2,
        SEHException = 3,
        Error = 4
    }

    public enum MergeOperation
    {
        Unknown = 0,
        Insert = 1,
        Update = 2
    }
    #endregion
}
