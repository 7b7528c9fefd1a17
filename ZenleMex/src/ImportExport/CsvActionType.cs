/*
 * Internal two-value enum naming a CSV step: write a field, or end the record.
 */
using System.Linq.Expressions;
using CsvHelper;
using CsvHelper.TypeConversion;
using CsvHelper.Expressions;
using CsvHelper.Configuration;

namespace ZenleMex.ImportExport
{
	enum CsvActionType
	{
		WriteField,
		NextRecord
	}
}
