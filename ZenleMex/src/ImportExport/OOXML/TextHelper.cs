/*
 * Strips characters that XML does not allow from text, keeping surrogate pairs intact, so the text
 * can be written into package parts.
 */
using System.Linq;
using System.Xml;

namespace ZenleMex.ImportExport.OOXML
{
    public static class TextHelper
    {
        public static string EscapeText(string text)
        {
            return RemoveInvalidXmlChars(text);
        }

        private static string RemoveInvalidXmlChars(string text)
        {
            // Surrogates survive only as pairs: a high surrogate is kept when a low one follows, a
            // low one when a high one precedes, so a lone half is dropped.
            var validXmlChars = text.Where((c, i) => XmlConvert.IsXmlChar(c)
                || (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                || (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(text[i - 1]))).ToArray();
            return new string(validXmlChars);
        }
    }
}
