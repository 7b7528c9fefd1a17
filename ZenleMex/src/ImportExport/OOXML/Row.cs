/*
 * Writes the opening row tag of a sheet row with its r, s and ht attributes; PostWrite closes it,
 * so cells are written between the two calls.
 */
using System;
using System.Globalization;
using System.Xml;

namespace ZenleMex.ImportExport.OOXML
{
	public class Row : DataWriter
	{
		internal Row(int reference)
		{
			// Negative references are rejected; zero passes.
			if (reference < 0) throw new ArgumentException("reference");
			Reference = reference;
		}

		public decimal? Height{get;set;}

		public int Reference { get; set; }

		public CellStyle Style { get; set; }

		internal override bool Write(XmlWriter writer)
		{
			writer.WriteStartElement("row", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
			writer.WriteAttributeString("r", Reference.ToString(CultureInfo.InvariantCulture));
			// A style with a negative index is left out; customFormat="1" makes the s style apply
			// to the row.
			if (Style != null && Style.Index >= 0)
			{
				writer.WriteAttributeString("s", Style.Index.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("customFormat", "1");
			}

			if (Height != null)
			{
				writer.WriteAttributeString("ht", Height.Value.ToString(CultureInfo.InvariantCulture));
			}

			return true;
		}

		internal override void PostWrite(XmlWriter writer)
		{
			writer.WriteEndElement();
		}
	}
}
