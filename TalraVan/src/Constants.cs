/*
 * Database command timeouts in seconds: 30 by default, and 300 when extended.
 */
namespace TalraVan
{
    public static class Constants
    {
        public const int DefaultDbCommandTimeoutSeconds = 30;
        public const int ExtendedDbCommandTimeoutSeconds = 5 * 60;
    }
}
