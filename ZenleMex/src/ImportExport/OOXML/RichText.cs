/*
 * Holds one run of text with optional font styles and color, and renders it in two ways: Element
 * builds an XElement in the main namespace, and ToString writes the run as a markup string. Both
 * write the rPr children in one fixed order: bold, italic, strike, color, then underline. A run
 * with no styles and no color still gets an empty rPr.
 */
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
	public class RichText
	{
		public string Text { get; set; }

		/// <summary>
		/// When null, no b, i, strike or u element is written.
		/// </summary>
		public FontStyles? FontStyles { get; set; }

		/// <summary>
		/// When set, this becomes a color element whose rgb attribute comes from
		/// Utilities.GetColorInHex.
		/// </summary>
		public Color? Color { get; set; }

		public XElement Element
		{
			get
			{
				// rPr is always emitted, even when it has no children.
				var t = new XElement(Constants.MainXNamespace + "r");
				var rPr = new XElement(Constants.MainXNamespace + "rPr");
				t.Add(rPr);

				if (FontStyles.HasValue)
				{
					var fontStyles = FontStyles.Value;

					if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Bold))
						rPr.Add(new XElement(Constants.MainXNamespace + "b"));

					if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Italic))
						rPr.Add(new XElement(Constants.MainXNamespace + "i"));

					if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Strikeout))
						rPr.Add(new XElement(Constants.MainXNamespace + "strike"));
				}

				if (Color.HasValue)
					rPr.Add(new XElement(Constants.MainXNamespace + "color",
						new XAttribute("rgb", Utilities.GetColorInHex(Color.Value))));

				// Underline is tested apart from the other flags so that u comes after color.
				if (FontStyles.HasValue && FontStyles.Value.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Underline))
					rPr.Add(new XElement(Constants.MainXNamespace + "u"));

				// xml:space="preserve" keeps leading and trailing spaces in the run.
				t.Add(new XElement(Constants.MainXNamespace + "t", Text,
					new XAttribute(XNamespace.Xml + "space", "preserve")));
				return t;
			}
		}

		public override string ToString()
		{
			// 100 is only the starting capacity, and the builder grows for longer text.
			var st = new StringBuilder(100);

			st.Append("<r><rPr>");

			// Read once and reused by both style blocks around the color.
			var notNull = FontStyles.HasValue;
			if (notNull)
			{
				var fontStyles = FontStyles.Value;

				if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Bold)) st.Append("<b />");
				if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Italic)) st.Append("<i />");
				if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Strikeout))
					st.Append("<strike />");
			}

			// Like Element, this writes underline after color.
			if (Color.HasValue) st.AppendFormat("<color rgb=\"{0}\" />", Utilities.GetColorInHex(Color.Value));
			if (notNull)
			{
				var fontStyles = FontStyles.Value;

				if (fontStyles.HasFlag(global::ZenleMex.ImportExport.OOXML.FontStyles.Underline)) st.Append("<u />");
			}

			st.Append("</rPr>");
			// RichTextCollection.Add only drops characters XML cannot hold, so the text is escaped
			// here as markup.
			st.AppendFormat("<t>{0}</t>", System.Security.SecurityElement.Escape(Text));
			st.Append("</r>");
			return st.ToString();
		}
	}
}
