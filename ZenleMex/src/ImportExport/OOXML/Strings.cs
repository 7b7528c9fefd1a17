/*
 * Streams the shared string table to its part as strings arrive, returning each item's zero-based
 * index as text for use as a cell value. The first append creates the part and writes an sst start
 * tag with placeholder counts plus a padding comment. Dispose closes the file and then overwrites
 * that tag in place with the real counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
	public class Strings : IDisposable
	{
		private readonly Package _package;
		/// <summary>
		/// Both counters rise once per added item; _stringsCount supplies the next index and _count
		/// the final count.
		/// </summary>
		private int _stringsCount;
		private Stream _stream;
		private XmlWriter _xmlWriter;
		private bool _disposed;
		private int _count;
		/// <summary>
		/// Its bytes, together with the start tag, form the room that FixCountAttribute overwrites,
		/// so longer count digits still fit.
		/// </summary>
		private const string Comments = "More, more, more comments";

		internal Strings(Package package)
		{
			if (package == null || !package.PartExists(Constants.WorkbookUri))
				throw new Exception("Please add a workbook before instantiating Stylesheet");
			_package = package;
		}

		public string AddString(string value)
		{
			if (value == null) return null;
			var xe = new XElement(Constants.MainXNamespace + "si",
				new XElement(Constants.MainXNamespace + "t", TextHelper.EscapeText(value),
					new XAttribute(XNamespace.Xml + "space", "preserve")));
			// The index is taken before the increment, so the first string gets "0".
			var index = _stringsCount++;
			AppendString(xe);
			return index.ToString(CultureInfo.InvariantCulture);
		}

		public string AddString(XElement value)
		{
			if (value == null) return null;
			var index = _stringsCount++;
			AppendString(value);
			return index.ToString(CultureInfo.InvariantCulture);
		}

		public void Save()
		{
			if (_xmlWriter != null)
			{
				_xmlWriter.WriteEndElement();
				_xmlWriter.WriteEndDocument();
			}

			Dispose();
		}

		private void AppendString(XElement s)
		{
			if (_stream == null)
			{
				// The part and the workbook's relationship to it are made on first use only, so a
				// document with no strings gets no sharedStrings part.
				var sst = _package.CreatePart(Constants.SharedStringsUri,
					"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml");
				var wb = _package.GetPart(Constants.WorkbookUri);
				wb.CreateRelationship(Constants.SharedStringsUri, Constants.RelationshipXNamespace.NamespaceName + "/sharedStrings");
				_stream = sst.GetStream(FileMode.Create, FileAccess.Write);
				_xmlWriter = XmlWriter.Create(_stream);
				_xmlWriter.WriteStartDocument(true);
				_xmlWriter.WriteStartElement("sst", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
				_xmlWriter.WriteAttributeString("count",
					0.ToString(CultureInfo.InvariantCulture));
				_xmlWriter.WriteAttributeString("uniqueCount",
					0.ToString(CultureInfo.InvariantCulture));
				_xmlWriter.WriteComment(Comments);
			}

			s.WriteTo(_xmlWriter);
			_count++;
		}

		private void FixCountAttribute()
		{
			var xmlHeaderPrefix = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>");
			// The extra 3 bytes are the UTF-8 byte order mark that the default XmlWriter settings
			// write before the header.
			var pos = xmlHeaderPrefix.Length + 3;
			var size = Encoding.UTF8.GetByteCount(string.Format(
				"<sst count=\"0\" uniqueCount=\"0\" xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><!--{0}-->",
				Comments));
			var newValue = new List<byte>(Encoding.UTF8.GetBytes(string.Format(
				"<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" count=\"{0}\" uniqueCount=\"{0}\">",
				_count)));
			var diff = size - newValue.Count;
			// Spaces pad the new tag to the old tag-plus-comment length; 12 strings means two more
			// digits than 5 strings, so two fewer spaces are added.
			for (var i = 0; i < diff; i++) newValue.Add((byte) 0x20);
			var sst = _package.GetPart(Constants.SharedStringsUri);
			if (sst == null) return;
			using (var ms = sst.GetStream(FileMode.Open, FileAccess.ReadWrite))
			{
				if (ms == null) return;
				ms.Seek(pos, SeekOrigin.Begin);
				ms.Write(newValue.ToArray(), 0, newValue.Count);
			}
		}


		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			// The writer is closed before the stream so buffered output is flushed, and both are
			// closed before FixCountAttribute reopens the file.
			if (_xmlWriter != null) _xmlWriter.Close();
			_xmlWriter = null;
			if (_stream != null) _stream.Dispose();
			_stream = null;
			FixCountAttribute();
		}
	}
}
