/*
 * Error payload holding a code and a message; the constants are authorization error codes that
 * Code can be compared against.
 */
namespace TalraVan.Models
{
    public class ApiExceptionModel
    {
        public const string InvalidLoginOrPasswordErrorCode = "AuthorizationErrorInvalidLoginOrPassword";
        public const string InvalidLoginOrSecurityKeyErrorCode = "AuthorizationErrorInvalidLoginOrSecurityKey";
        public const string InvalidClientIdErrorCode = "AuthorizationErrorInvalidClientId";
        public const string RevokedTokenErrorCode = "AuthorizationErrorRevokedToken";
        public const string InvalidTokenErrorCode = "AuthorizationErrorInvalidToken";
        public const string ExpiredTokenErrorCode = "AuthorizationErrorExpiredToken";
        public const string TokenNotSpecifiedErrorCode = "AuthorizationErrorTokenNotSpecified";

        public string Code { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Puts the code in brackets before the message, so Code "AuthorizationErrorExpiredToken"
        /// gives "[AuthorizationErrorExpiredToken] " followed by Message; a null part concatenates
        /// as empty.
        /// </summary>
        public override string ToString() { return "[" + Code + "] " + Message; }
    }
}
