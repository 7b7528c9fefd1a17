using System;
using System.Collections;

namespace Bridevel.Data
{
	/// <summary>
	/// Catalog data types. The second group are other names the callers use for the same types.
	/// </summary>
	public enum DataType
	{
		Character,
		Decimal,
		Boolean,
		Datetime,
		Date,
		Time,
		Integer,
		Smallint,
		Bigint,
		Text,
		Binary,
		Enumerated,
		NVarchar,
		NText,

		String = Character,
		VarChar = Character,
		Int = Integer,
		Int32 = Integer,
		Bool = Boolean,
		Logical = Boolean,
		Flag = Boolean,
		CheckBox = Boolean,
		Double = Decimal,
	}

	/// <summary>
	/// The kind of database an instance is connected to; the Legacy members are connections to
	/// a database without the Bridevel catalog (data source given as "server/database").
	/// </summary>
	public enum DbmsType
	{
		Unknown,
		SqlServer,
		SqlServerLegacy,
		Oracle,
		OracleLegacy,
		SqlBase,
		SqlBaseLegacy,
		IbmAs400Legacy,
		IbmUdb,
		Ascend,
	}

	/// <summary>Rights a role holds on a catalog object.</summary>
	[Flags]
	public enum Authority
	{
		None = 0,
		Select = 1,
		Insert = 2,
		Update = 4,
		Delete = 8,
		All = Select | Insert | Update | Delete,
	}

	/// <summary>State of a schema item compared with the catalog of the database.</summary>
	public enum SchemaItemState
	{
		Unchanged,
		Added,
		Modified,
		Dropped,
		CatalogModified,
	}

	public delegate void SchemaGeneratorEventHandler(object sender, SchemaGeneratorEventArgs e);

	/// <summary>Client machine and user of the running session.</summary>
	public static class SessionInfo
	{
		/// <summary>The client machine; under terminal services the CLIENTNAME of the session.</summary>
		public static string ClientName
		{
			get
			{
				string clientName = Environment.GetEnvironmentVariable("CLIENTNAME");
				return (clientName != null && clientName.Length > 0) ? clientName : Environment.MachineName;
			}
		}

		public static string UserName
		{
			get { return Environment.UserName; }
		}
	}

	/// <summary>
	/// The settings of an instance (BRIDEVEL_SETTINGS or SETTINGS), by name.
	/// </summary>
	public class Settings : IEnumerable
	{
		private Instance instance;
		private SortedList settings = new SortedList(StringComparer.OrdinalIgnoreCase);

		public Settings(Instance instance)
		{
			this.instance = instance;
		}

		public Setting Add(string name, string value)
		{
			Setting setting = new Setting(instance, name, value);
			settings[name] = setting;
			return setting;
		}

		/// <summary>The setting of that name, or null when the instance has none.</summary>
		public Setting this[string name]
		{
			get { return (Setting)settings[name]; }
		}

		public int Count
		{
			get { return settings.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return settings.Values.GetEnumerator();
		}
	}
}
