/*
 * Supplies the current UTC time through ITime, read fresh on each access.
 */
namespace ZenleMex
{
    public class SystemTime : ITime
    {
        public System.DateTime NowUtc => System.DateTime.UtcNow;
    }
}
