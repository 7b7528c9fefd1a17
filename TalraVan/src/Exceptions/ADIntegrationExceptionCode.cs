/*
 * Error codes for Active Directory integration, numbered 0 to 13, with None as 0. The aliases add
 * names but no values, so there are only fourteen distinct codes.
 */
namespace TalraVan.Exceptions
{
    public enum ADIntegrationExceptionCode
    {
        None = 0,
        Error = 1,
        FailGetSettings = 2,
        NotLogged = 3,
        NoRights = 4,
        NotConfigured = 5,
        NotMapped = 6,
        InProgress = 7,
        NotInDomain = 8,
        NotADAccount = 9,
        FailGetOrgMembers = 10,
        FailADScan = 11,
        SyncGroupNotFound = 12,
        FailGetOrgRoles = 13,
        // Other names callers use for the same values.
        NoError = None,
        UnexpectedError = Error,
        /// <summary>
        /// ConnectionError maps to FailGetSettings, 2.
        /// </summary>
        ConnectionError = FailGetSettings,
        NotConnected = NotLogged,
        MappingIsNotSet = NotMapped,
        NotActiveDirectory = NotADAccount,
        NotActiveDirectoryDomain = NotInDomain,
        GetOrgMembersFailed = FailGetOrgMembers,
        /// <summary>
        /// ADScanFailed and FailedGetUsersFromDomain both equal FailADScan, 11.
        /// </summary>
        ADScanFailed = FailADScan,
        FailedGetUsersFromDomain = FailADScan,
        SomeOfSelectedGroupsNotFound = SyncGroupNotFound,
        FailedGetRolesFromLorlerex = FailGetOrgRoles,
    }
}
