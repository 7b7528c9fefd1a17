/*
 * Builds a CsvBuffWriter over a StreamWriter, either with a supplied CsvConfiguration or without
 * one.
 */
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

namespace ZenleMex.ImportExport
{
	public interface ICsvExportExporterFactory
	{
		CsvBuffWriter CreateCsvWriter(StreamWriter stream);
		CsvBuffWriter CreateCsvWriter(StreamWriter stream, CsvConfiguration configuration);
	}
}
