/*
 * Writes a multipart Content-Disposition header for an uploaded file, with the field name fixed to
 * files and the file name sent as raw UTF-8 bytes.
 */
using System;
using System.Net.Http.Headers;
using System.Text;

namespace ZenleMex.Api
{
	public class ContentDispositionHeaderHack : ContentDispositionHeaderValue
	{
		private readonly string _fileName;

		public ContentDispositionHeaderHack(string dispositionType, string fileName)
			: base(dispositionType)
		{
			_fileName = fileName;
		}

		public override string ToString()
		{
			var content = string.Format("form-data; name=\"files\"; filename=\"{0}\"", _fileName);
			// Each UTF-8 byte becomes one char from 0 to 255, so é (bytes C3 A9) turns into two
			// chars while ASCII names pass unchanged; the base disposition type is ignored.
			var utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(content));
			var builder = new StringBuilder();
			foreach (var b in utf8Bytes)
				builder.Append((char)b);

			return builder.ToString();
		}
	}
}
