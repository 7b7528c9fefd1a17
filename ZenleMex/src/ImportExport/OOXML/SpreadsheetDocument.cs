/*
 * Builds an xlsx package in a temp folder. Workbook is constructed before Strings, whose
 * constructor throws unless the workbook part exists. Save flushes styles, sheets and shared
 * strings to their files before the folder is zipped, and Dispose removes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ZenleMex.ImportExport.OOXML
{
	public sealed class SpreadsheetDocument : Package, IDisposable
	{
		public SpreadsheetDocument()
		{
			Workbook = new Workbook(this);
			Stylesheet = new Stylesheet(this);
			Strings = new Strings(this);
			Worksheets = new Worksheets(this, Strings, Stylesheet);
		}

		public Workbook Workbook { get; set; }

		public Stylesheet Stylesheet { get; set; }

		public Worksheets Worksheets { get; set; }

		public Strings Strings { get; set; }

		public override void Save(Stream outputStream)
		{
			Stylesheet.Save();
			Worksheets.Save();
			Strings.Save();
			base.Save(outputStream);
		}

		public void Dispose()
		{
			Strings.Dispose();
			var files = SearchFiles(Folder);
			// Using & rather than && tries every file even after a failure; the folder is removed
			// only if all deletes succeed.
			var success = files.Aggregate(true, (current, file) => current & TryDeleteFile(Path.Combine(Folder, file)));
			if (success) Directory.Delete(Folder, true);
		}

		private static IEnumerable<string> SearchFiles(string path)
		{
			List<string> files = new List<string>();
			files.AddRange(Directory.GetFiles(path));
			foreach (var dir in Directory.GetDirectories(path)) files.AddRange(SearchFiles(dir));
			return files.ToArray();
		}

		/// <summary>
		/// Any exception counts as failure and is swallowed.
		/// </summary>
		public static bool TryDeleteFile(string path)
		{
			try
			{
				File.Delete(path);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
