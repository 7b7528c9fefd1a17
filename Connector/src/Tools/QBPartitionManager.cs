using System.Linq;

namespace Connector.Tools
{
	/// <summary>
	/// Keys of partitioned QuickBooks catalogs (one partition per company file): the QuickBooks id followed by a
	/// suffix made from the company name, so the same ListID read from two company files stays two catalog rows.
	/// The suffix keeps only the letters and digits of the name, upper-cased: names that differ only in
	/// punctuation, spaces or case give the same suffix (the service refuses such company files together).
	/// </summary>
	public static class QBPartitionManager
	{
		public const string PartitionSeparator = "@";

		public static string BuildCatalogKeyPartitionSuffix(string partitionName)
		{
			return PartitionSeparator + new string((partitionName ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
		}

		public static string BuildCatalogKeyForPartition(string id, string partitionName)
		{
			return id + BuildCatalogKeyPartitionSuffix(partitionName);
		}
	}
}
