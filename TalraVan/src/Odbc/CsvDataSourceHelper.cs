/*
 * Reads CSV files for import: it checks a CSV connection string and the file it names, then reads
 * either the header row or the data rows. ParseFileName and ValidateFileForImport are chained by
 * CheckConnectionString, which turns any failure into false. ReadColumns and ReadData both go
 * through ProcessWithReader. That method opens the file and sets up a comma-delimited reader whose
 * first record is the header. ParseQueryColumns pulls the bracketed column names out of a SELECT
 * text, and these can then be passed to ReadData as the columns to keep.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;
using CsvHelper.Configuration;
using TalraVan.Models.Import;
using TalraVan.Resources;
using TalraVan.Utils;

namespace TalraVan.Odbc
{
	public class CsvDataSourceException : Exception
	{
		public CsvDataSourceException(string message)
			: base(message)
		{
		}
	}

	public class DataSourceProviderException : Exception
	{
		public DataSourceProviderException(string message)
			: base(message)
		{
		}
	}

	public static class CsvDataSourceHelper
	{
		public static string ParseFileName(string connectionString)
		{
			var conData = Util.ParseConnectionDescription(connectionString);
			if (conData == null || conData.Driver != OdbcDriver.CSV)
				throw new CsvDataSourceException(SyncText.CsvInvalidConnectionString);

			if (string.IsNullOrWhiteSpace(conData.CsvFileName))
				throw new CsvDataSourceException(SyncText.CsvFileNotSpecified);

			// folder + name
			return Path.Combine(conData.CsvFolderName ?? string.Empty, conData.CsvFileName);
		}

		public static string[] ParseQueryColumns(string sqlQuery)
		{
			if (sqlQuery == null) throw new ArgumentNullException(nameof(sqlQuery));

			// needs for CSV driver
			var matchResult = Regex.Match(sqlQuery, @"select\s+(.*?)\s+from", RegexOptions.IgnoreCase);
			if (!matchResult.Success || matchResult.Groups.Count < 2)
				return null;
			var columnsString = matchResult.Groups[1].Value;
			var columns = Regex.Matches(columnsString, @"\[([^]]+)\]")
				.Cast<Match>()
				.Where(m => m.Success)
				.Select(m => m.Groups[1].Value)
				.ToArray();
			return columns;
		}

		public static void ValidateFileForImport(string fileName)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(fileName))
					throw new CsvDataSourceException(SyncText.OdbcFileNameIsEmpty);

				if (!File.Exists(fileName))
					throw new CsvDataSourceException(String.Format(SyncText.OdbcFileNotExists, fileName));

				if (Path.GetExtension(fileName).ToLowerInvariant() != ".csv")
					throw new CsvDataSourceException(SyncText.CsvInvalidFileExtension);

				var attr = new FileInfo(fileName).Attributes;
				if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
					throw new CsvDataSourceException(SyncText.CsvPathIsDirectory);

				// Opening for read with FileShare.Read fails if another process holds the file for
				// writing. The IOException that follows is reported below as the file being busy.
				using (var file = new FileInfo(fileName).Open(FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					file.Close();
				}
			}
			catch (CsvDataSourceException)
			{
				throw;
			}
			catch (UnauthorizedAccessException)
			{
				throw new CsvDataSourceException(SyncText.CsvNoFileAccess);
			}
			catch (IOException ex)
			{
				throw new CsvDataSourceException(string.Format(SyncText.CsvFileIsBusy, ex.Message));
			}
			catch (Exception ex)
			{
				throw new CsvDataSourceException(string.Format(SyncText.CsvFileAccessError, ex.Message));
			}
		}

		public static bool CheckConnectionString(string connectionString)
		{
			try
			{
				ValidateFileForImport(ParseFileName(connectionString));
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static string[] ReadColumns(string fileName) =>
			ProcessWithReader(fileName, reader =>
			{
				// Returns null for an empty file. Otherwise the first record is the header, and
				// its fields are returned as the column names.
				if (!reader.Read()) return null;
				reader.ReadHeader();
				return reader.Parser.Record;
			});

		public static ServerDataTable ReadData(string fileName, string[] columns, int? maxRowCount = null)
		{
			if (columns == null) throw new ArgumentNullException(nameof(columns));

			return ProcessWithReader(fileName, reader =>
			{
				if (!reader.Read()) return null;
				reader.ReadHeader();

				// Header names map to their field positions with case-insensitive matching. Two
				// headers that differ only by case make ToDictionary throw.
				var csvColumns = reader.Parser.Record?.Select((name, index) => new { name, index }).ToDictionary(
					m => m.name,
					m => m.index,
					StringComparer.OrdinalIgnoreCase);

				var table = new ServerDataTable
				{
					Columns = columns.Select(m => new ServerDataTableColumn
					{
						Name = m,
						DataType = typeof(string).ToString(),
					}).ToArray()
				};

				var rows = new List<object[]>();

				// Every requested column becomes a string column in the requested order. A column
				// that is missing from the header is filled with empty strings, so rows always
				// have columns.Length cells. With maxRowCount 2 the loop stops once two rows are
				// collected.
				while (reader.Read() && (!maxRowCount.HasValue || rows.Count < maxRowCount))
				{
					var row = new object[columns.Length];
					for (var i = 0; i < columns.Length; i++)
					{
						if (csvColumns != null && csvColumns.TryGetValue(columns[i], out var index)) 
							row[i] = reader[index] ?? string.Empty;
						else
							row[i] = string.Empty;
					}

					rows.Add(row);
				}

				table.Rows = rows.ToArray();
				return table;
			});
		}

		private static T ProcessWithReader<T>(string fileName, Func<CsvReaderEx, T> action)
			where T : class
		{
			if (string.IsNullOrEmpty(fileName)) throw new ArgumentNullException(nameof(fileName));

			using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			using (var streamReader = new StreamReader(file, Encoding.UTF8, true))
			{
				// MissingFieldFound set to null lets rows that are shorter than the header be read
				// without an error. StreamReader checks for a byte-order mark and falls back to
				// UTF-8.
				var config = new CsvConfiguration(CultureInfo.InvariantCulture)
				{
					Delimiter = ",",
					HasHeaderRecord = true,
					MissingFieldFound = null
				};

				using (var reader = new CsvReaderEx(streamReader, config))
				{
					return action?.Invoke(reader);
				}
			}
		}
	}
}
