/*
 * Reasons a credentials change fails; Failure is 0, so an unset value reads as Failure.
 */
using Newtonsoft.Json;
using TalraVan.Utils;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum ChangeCredentialsErrorCode
    {
        [EnumMember]
        Failure,
        [EnumMember]
        EmptyCredentials,
        [EnumMember]
        ServerFailure,
        [EnumMember]
        InvalidCredentials,
        // Other names callers use for the same values.
        NoAnswerFromServer = ServerFailure,
        /// <summary>
        /// ServerNotFound equals Failure, 0, not ServerFailure, 2.
        /// </summary>
        ServerNotFound = Failure,
    }
}
