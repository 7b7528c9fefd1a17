/*
 * Holds a time of day as separate UTC hour and minute integers.
 */
namespace TalraVan.Models.LorlerexApi
{
    public class Time
    {
        public int UtcHour { get; set; }

        public int UtcMinute { get; set; }
    }
}
