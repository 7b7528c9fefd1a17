using System.Threading.Tasks;

namespace TalraVan.Models.Import.Interfaces
{
	/// <summary>
	/// Reads import rows one at a time. Call OpenAsync before Headers or NextLineAsync. CurrentLine
	/// refers to the row reached by the last NextLineAsync call that returned true.
	/// </summary>
	public interface IImportDataReader
	{
		Task OpenAsync();

		string[] Headers { get; }

		CsvLine CurrentLine { get; }

		Task<bool> NextLineAsync();

		/// <summary>
		/// Получает строковое значение текущей строки в указанной колонке.
		/// </summary>
		/// <param name="fieldName">Имя колонки.</param>
		/// <returns>Значение ячейки.</returns>
		string GetField(string fieldName);
		/// <summary>
		/// Nullable, so a reader may have no processed count to report.
		/// </summary>
		int? GetProcessed();

		string Source { get; }
	}
}
