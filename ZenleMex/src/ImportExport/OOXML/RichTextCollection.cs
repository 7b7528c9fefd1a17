/*
 * Keeps the ordered runs of one rich string: Text joins each run's ToString result, and Element
 * wraps each run's element in one si element.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ZenleMex.ImportExport.OOXML
{
	public class RichTextCollection
	{
		private readonly List<RichText> _texts = new List<RichText>();

		public int Count => _texts.Count;

		public string Text
		{
			get
			{
				// An empty collection yields null, not an empty string; Element behaves the same.
				if (_texts.Count == 0) return null;
				var st = new StringBuilder(200);
				foreach (var t in _texts) st.Append(t);
				return st.ToString();
			}
		}

		public XElement Element
		{
			get
			{
				if (_texts.Count == 0) return null;
				var si = new XElement(Constants.MainXNamespace + "si");
				foreach (var t in _texts) si.Add(t.Element);
				return si;
			}
		}

		public RichText this[int index] => _texts[index];

		public RichText Add(string text)
		{
			// Text is escaped once here, and each new run starts black and regular.
			var t = new RichText {Text = TextHelper.EscapeText(text), Color = Color.Black, FontStyles = FontStyles.Regular};
			_texts.Add(t);
			return t;
		}

		public void Clear()
		{
			_texts.Clear();
		}

		public void Remove(RichText item)
		{
			_texts.Remove(item);
		}

		public void RemoveAt(int index)
		{
			_texts.RemoveAt(index);
		}
	}
}
