/*
 * Exposes the running assembly's version as strings, the short form formatted with four fields.
 */
using System.Reflection;

namespace TalraVan.Utils
{
    public class Versions
    {
        public static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static string CurrentVersionShort => Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
    }
}
