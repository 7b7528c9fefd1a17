/*
 * Token check outcomes; Success is 0, so it is the enum default.
 */
namespace ZenleMex.Api.Requests
{
	public enum CheckTokenErrorCode
	{
		Success = 0,
		ServerFailure = 1,
		InvalidCredentials = 2
	}
}
