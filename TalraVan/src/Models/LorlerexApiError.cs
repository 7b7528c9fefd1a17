/*
 * Error payload with a code and a message, plus constant codes for token failures and for an HTML
 * body received where JSON was expected.
 */
namespace TalraVan.Models
{
    public class LorlerexApiError
    {
        public const string RevokedTokenErrorCode = "AuthorizationErrorRevokedToken";
        public const string InvalidTokenErrorCode = "AuthorizationErrorInvalidToken";
        public const string ExpiredTokenErrorCode = "AuthorizationErrorExpiredToken";
        public const string TokenNotSpecifiedErrorCode = "AuthorizationErrorTokenNotSpecified";
        public const string HtmlInsteadOfJsonErrorCode = "HtmlReceivedInsteadOfJson";

        public string Code { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Null parts become empty, so Code null with Message "x" gives "[] x".
        /// </summary>
        public override string ToString()
        {
            return "[" + Code + "] " + Message;
        }
    }
}
