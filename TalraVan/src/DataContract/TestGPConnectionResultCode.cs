/*
 * Result codes of a GP connection test, with explicit numbers: OK 0, Failed 1, LoginFailed 2,
 * eConnectFailed 3, ConnectFailed 4.
 */
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public enum TestGPConnectionResultCode
    {
        [EnumMember]
        OK = 0,
        [EnumMember]
        Failed = 1,
        [EnumMember]
        ConnectFailed = 4,
        [EnumMember]
        LoginFailed = 2,
        [EnumMember]
        eConnectFailed = 3,
        // Other names callers use for the same values.
        Success = OK,
        /// <summary>
        /// Unknown and WrongSetting both equal Failed (1), so neither can be told apart from a
        /// plain failure.
        /// </summary>
        WrongSetting = Failed,
        ConnectionError = ConnectFailed,
        ConnectionRefused = ConnectFailed,
        DatabaseMismatch = LoginFailed,
        ResultTypeMismatch = eConnectFailed,
        Unknown = Failed,
    }
}
