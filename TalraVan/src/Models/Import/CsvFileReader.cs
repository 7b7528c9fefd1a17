/*
 * Buffers CSV rows handed in one at a time, then walks them like a cursor. A caller first calls
 * ReadNextLine for each record of a CsvHelper reader (the first call captures the headers), may
 * then reorder the rows with SortLinesBy, and finally calls NextLineAsync before reading
 * CurrentLine or GetField. OpenAsync does no work.
 */
using CsvHelper;
using Serilog;
using TalraVan.Models.Import.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Logging;

namespace TalraVan.Models.Import
{
	public class CsvFileReader : IImportDataReader
	{
		private string[] _headers;
		private readonly string _source;
		/// <summary>
		/// -1 means before the first row, so CurrentLine throws until NextLineAsync has returned
		/// true.
		/// </summary>
		private int _currentLine = -1;
		private readonly List<CsvLine> _lines = new List<CsvLine>();

		/// <summary>
		/// Initializes an instance of <see cref="CsvFileReader"/> class.
		/// </summary>
		/// <param name="filePath">CSV file</param>
		public CsvFileReader(string filePath)
		{
			_source = filePath;
		}
		
		public Task OpenAsync()
		{
			return Task.CompletedTask;
		}
		
		public string[] Headers => _headers;

		public int LineCount => _lines.Count;

		public CsvLine CurrentLine
		{
			get
			{
				if (_currentLine < 0 || _currentLine >= _lines.Count)
					throw new IndexOutOfRangeException(nameof(CurrentLine));

				return _lines[_currentLine];
			}
		}

		public string Source => _source;


		public int? GetProcessed()
		{
			return null;
		}

		public void ReadNextLine(CsvReader reader)
		{
			if (_headers == null)
			{
				_headers = reader.HeaderRecord.ToArray();
			}

			_lines.Add(new CsvLine(_lines.Count + 2, _headers, reader));
		}

		public Task<bool> NextLineAsync()
		{
			// At the end the position is left unchanged, so CurrentLine still returns the last
			// row.
			if (_currentLine + 1 >= _lines.Count) return Task.FromResult(false);
			_currentLine++;
			return Task.FromResult(true);
		}
		
		public void SortLinesBy(string[] primaryKeyNames)
		{
			if (!_lines.Any() || primaryKeyNames == null) return;

			var keys = primaryKeyNames
				.Select(FindHeader)
				.ToArray();

			// Rows are ordered by the hash of their key values, not by key text, and the file line
			// number breaks ties, so rows with equal keys end up together in file order. An
			// unknown key name throws from FindHeader.
			_lines.Sort(CsvLine.GetComparer(keys));
		}

		public string GetField(string fieldName)
		{
			var fieldIndex = FindHeader(fieldName);
			// A row shorter than the headers throws ArgumentOutOfRangeException, and an unknown
			// column throws IndexOutOfRangeException from FindHeader; CsvLine.GetValue returns ""
			// in both cases instead.
			if (fieldIndex >= CurrentLine.Values.Length)
				throw new ArgumentOutOfRangeException($"Column '{fieldName}' not found in line {CurrentLine.LineNo}");

			return CurrentLine.Values[fieldIndex];
		}

		private int FindHeader(string csvColumnName)
		{
			for (var i = 0; i < _headers.Length; i++)
			{
				if (_headers[i] == csvColumnName)
					return i;
			}

			throw new IndexOutOfRangeException($"Column '{csvColumnName}' not found");
		}
	}

	public class CsvLine
	{
		private int? _hashCode;
		private readonly string[] _headers;

		public int LineNo { get; }

		public string[] Values { get; }

		public string[] Headers => _headers;

		public CsvLine(int lineNo, string[] headers, string[] values)
		{
			LineNo = lineNo;
			Values = values;
			_headers = headers;
		}

		public CsvLine(int lineNo, string[] headers, CsvReader reader) : this(lineNo, headers, reader.Parser.Record)
		{}

		public int GetPrimaryKeyHash(int[] indexes)
		{
			// Computed from the indexes of the first call and then cached; later calls return that
			// value whatever indexes they pass. Values are joined with commas, so ["a,b","c"] and
			// ["a","b,c"] hash alike.
			if (!_hashCode.HasValue)
				_hashCode = string.Join(",", indexes.Select(x => Values[x])).GetHashCode();

			return _hashCode.Value;
		}
		
		public static IComparer<CsvLine> GetComparer(int[] primaryKeys)
		{
			return new CsvLineComparer(primaryKeys);
		}

		public string GetValue(string csvColumnName)
		{
			for (var i = 0; i < _headers.Length; i++)
			{
				if (_headers[i] == csvColumnName)
					return (Values != null && i < Values.Length)
						? Values[i]
						: "";	
			}

			return "";
		}
	}

	public class CsvLineComparer : IComparer<CsvLine>
	{
		private readonly int[] _primaryKeys;

		public CsvLineComparer(int[] primaryKeys)
		{
			_primaryKeys = primaryKeys;
		}

		public int Compare(CsvLine x, CsvLine y)
		{
			var result = x.GetPrimaryKeyHash(_primaryKeys).CompareTo(y.GetPrimaryKeyHash(_primaryKeys));
			return result != 0 
				? result 
				: x.LineNo.CompareTo(y.LineNo);
		}
	}
}
