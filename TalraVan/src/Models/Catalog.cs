/*
 * Describes a catalog as a data contract: connection settings, one optional settings object per
 * driver kind, sync options and state, plus the row types exchanged when its entries are synced.
 * The Driver getter reports OneS for every Contractor catalog, and IsConfigured and IsGP read that
 * reported driver together with the matching settings object. CatalogItem builds a hash string
 * from its values through the MD5 and ToHexString extensions.
 */
using Newtonsoft.Json;
using TalraVan.DataContract;
using TalraVan.Odbc;
using TalraVan.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace TalraVan.Models
{
	/// <summary>
	/// Members marked EmitDefaultValue = false are left out of serialized output while they hold
	/// their type's default, such as a null Id, zero Entries or false flags.
	/// </summary>
	[DataContract]
	public class Catalog
	{
		[DataMember(EmitDefaultValue = false)]
		public int? Id { get; set; }

		/// <summary>
		/// Static and excluded from both serializers, so it is never stored inside a catalog's
		/// JSON; CatalogSettingsItemContainer copies it into new containers and into every item it
		/// writes.
		/// </summary>
		[IgnoreDataMember]
		[JsonIgnore]
		public static int SchemeVersion = 1;

		/// <summary>
		/// Serialized under the name "Descriptor", so stored data must use that key, not the
		/// property name.
		/// </summary>
		[DataMember(Name = "Descriptor", EmitDefaultValue = false)]
		public string SyncDescriptor { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string[] Columns { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int Entries { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Name { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public DateTime LastSync { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int[] WorkflowColumnIds { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool SkipWorkflowColumns { get; set; }

		/// <summary>
		/// Holds whatever was set, even for Contractor catalogs, whose getter ignores it.
		/// </summary>
		private OdbcDriver _driver;

		[DataMember(EmitDefaultValue = false)]
		public OdbcDriver Driver
		{
			// For CatalogType Contractor the getter returns OneS whatever was assigned; if
			// CatalogType later changes, the stored _driver shows through again, e.g. SAP set
			// earlier becomes visible.
			get => CatalogType == CatalogTypeEnum.Contractor
					? OdbcDriver.OneS
					: _driver;
			set => _driver = value;
		}

		[DataMember(EmitDefaultValue = false)]
		public string Platform { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string ConnectionString { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Query { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool AutoSync { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Info { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string HelpUrl { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public MessageType MessageType { get; set; }

		/// <summary>
		///     Описание подключения.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public ConnectionDescription ConnectionDescription { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public CatalogTypeEnum CatalogType { get; set; }

		/// <summary>
		///     Настройки справочников Great Plains.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public GPCatalogConfig GPConfig { get; set; }

		/// <summary>
		///     Настройки справочников QuickBooks.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public QBCatalogConfig QBConfig { get; set; }

		/// <summary>
		/// JsonIgnore keeps this out of Json.NET output, including the settings JSON, while
		/// DataMember keeps it in data-contract output.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[JsonIgnore]
		public bool ConnectionStatus { get; set; }

		/// <summary>
		/// Ignored by both serializers, so this and LastSuccessConnectionTime exist only in memory
		/// and come back null after a JSON round trip.
		/// </summary>
		[JsonIgnore]
		[IgnoreDataMember]
		public DateTime? LastSyncRunTime { get; set; }

		[JsonIgnore]
		[IgnoreDataMember]
		public DateTime? LastSuccessConnectionTime { get; set; }


		[DataMember(EmitDefaultValue = false)]
		public string SkipFilterExpression { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public SAPConnectionSettings SAPConfig { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public SAPB1ConnectionSettings SAPB1Config { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public OneSCatalogConfig OneSConfig { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public DorraRioConnectionSettings DorraRioConfig { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public DynSLConnectionSettings SLConfig { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public InfVCatalogConfig InfVConfig { get; set; }

		/// <summary>
		/// A non-blank ConnectionString is enough on its own; otherwise only the settings object
		/// for the reported driver counts, because &amp;&amp; binds tighter than ||. Example:
		/// Driver SAP with only GPConfig set gives false, and a Contractor catalog with OneSConfig
		/// gives true since Driver reads OneS.
		/// </summary>
		public bool IsConfigured()
		{
			return !string.IsNullOrWhiteSpace(ConnectionString) ||
				  Driver == OdbcDriver.GP && GPConfig != null ||
				  Driver == OdbcDriver.QuickBooks && QBConfig != null ||
				  Driver == OdbcDriver.SAP && SAPConfig != null ||
				  Driver == OdbcDriver.SAPB1 && SAPB1Config != null ||
				  Driver == OdbcDriver.DorraRio && DorraRioConfig != null ||
				  Driver == OdbcDriver.SL && SLConfig != null ||
				  Driver == OdbcDriver.InfV && InfVConfig != null ||
				  Driver == OdbcDriver.OneS && OneSConfig != null;
		}

		/// <summary>
		/// Same test as the GP clause of IsConfigured, but a connection string alone does not make
		/// it true.
		/// </summary>
		[JsonIgnore]
		[IgnoreDataMember]
		public bool IsGP => Driver == OdbcDriver.GP && GPConfig != null;

		/// <summary>
		/// A null Id prints as an empty string, giving a leading space before Name.
		/// </summary>
		public override string ToString() => $"{Id} {Name}";
	}

	/// <summary>
	///     Настройки справочников Great Plains.
	/// </summary>
	[DataContract]
	public class GPCatalogConfig
	{
		[DataMember(EmitDefaultValue = false)]
		public string Server { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Database { get; set; }
	}

	/// <summary>
	///     Настройки справочников QuickBooks.
	/// </summary>
	[DataContract]
	public class QBCatalogConfig
	{
		[DataMember(EmitDefaultValue = false)]
		public string CompanyFileName { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string DataSourceId { get; set; }
	}

	/// <summary>
	///     Настройки справочников 1С.
	/// </summary>
	[DataContract]
	public class OneSCatalogConfig
	{
		[DataMember(EmitDefaultValue = false)]
		public string DataSourceId { get; set; }
	}

	[DataContract]
	public class InfVCatalogConfig
	{
		[DataMember(EmitDefaultValue = false)]
		public string DataSourceId { get; set; }
	}

	/// <summary>
	/// Pairs a catalog id with the rows that belong to it.
	/// </summary>
	public class CatalogData
	{
		public int CatalogId { get; set; }
		public CatalogItem[] Data { get; set; }
	}

	public class CatalogItem
	{
		/// <summary>
		/// Every item, including one built by Json.NET through this constructor, starts with
		/// Deleted true, and the flag is never serialized, so code must clear it explicitly for
		/// rows it keeps.
		/// </summary>
		public CatalogItem()
		{
			Deleted = true;
		}

		public long Id { get; set; }
		public string Key { get; set; }
		public string Hash { get; set; }
		public string[] Values { get; set; }

		[JsonIgnore]
		public bool Deleted { get; set; }

		/// <summary>
		/// For each value the 4-byte index from BitConverter is written before its UTF-8 text, so
		/// splitting text differently changes the bytes: ["ab","c"] and ["a","bc"] place the index
		/// 1 at different offsets.
		/// </summary>
		public string CalculateHash()
		{
			var bytes = new List<byte>();
			// The null check in the loop condition makes a null Values array hash the same as an
			// empty one, an empty byte list.
			for (var i = 0; Values != null && i < Values.Length; i++)
			{
				bytes.AddRange(BitConverter.GetBytes(i));
				bytes.AddRange(Encoding.UTF8.GetBytes(Values[i]));
			}

			return bytes.ToArray().MD5().ToHexString(false);
		}
	}

	public class SyncCatalogItemAction
	{
		public long Id { get; set; }
		public string[] Values { get; set; }
		public string Hash { get; set; }
	}
}
