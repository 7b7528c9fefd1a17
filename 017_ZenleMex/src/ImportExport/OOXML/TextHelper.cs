using System.Linq;
using System.Xml;

namespace ZenleMex.ImportExport.OOXML
{
    public static class TextHelper
    {
        /// <summary>
        /// Drops characters XML cannot hold, such as most control characters. A null text throws
        /// ArgumentNullException.
        /// </summary>
        public static string EscapeText(string text)
        {
            return RemoveInvalidXmlChars(text);
        }

        private static string RemoveInvalidXmlChars(string text)
        {
            var validXmlChars = text.Where(XmlConvert.IsXmlChar).ToArray();
            return new string(validXmlChars);
        }
    }
}
