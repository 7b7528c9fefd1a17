/*
 * Hour and minute of a day, with conversion to and from "HH:MM" text; zero values are omitted when
 * serialized.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract()]
    public class Time
    {
        [DataMember(EmitDefaultValue = false)]
        public int Hours { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int Minutes { get; set; }
    }

    public static class TimeExt
    {
        public static string AsString(this Time time)
        {
            if (time == null)
                return "";
            // Zero-pads both parts, so 7 and 5 give "07:05"; a null Time gives an empty string.
            return string.Format("{0:00}:{1:00}", time.Hours, time.Minutes);
        }

        public static Time FromString(string str)
        {
            if (str.Length != 5)
                return null;

            if (str[2] != ':')
                return null;

            if (!short.TryParse(str.Substring(0, 2), out var h))
                return null;
            if (!short.TryParse(str.Substring(3, 2), out var m))
                return null;

            // Only hours 0 to 23 and minutes 0 to 59 pass; "-1:30" has its colon at index 2 and
            // parses h as -1, so it is rejected here, as is "24:00".
            if (h >= 0 && h < 24 && m >= 0 && m < 60)
                return new Time {Hours = h, Minutes = m};
            return null;
        }
    }
}
