/*
 * Three outcomes of an access-token request: success, server failure, bad credentials.
 */
namespace ZenleMex.Api.Requests
{
    public enum GetAccessTokenResultCode
    {
        Success,
        ServerFailure,
        InvalidCredentials
    }
}
