/*
 * Plain settings and field-mapping classes for several import sources, filled from JSON; none has
 * any behaviour beyond its properties.
 */
using Connector.Client;

namespace TalraVan.Models.Import
{
	public class JsonSAPSettings
	{
		public string UserLogin { get; set; }

		public string UserPassword { get; set; }

		public string ClientId { get; set; }

		public string SystemId { get; set; }

		public string Server { get; set; }

		public string InstanceNo { get; set; }

		public string CompanyCode { get; set; }

		public string CostCenterId { get; set; }

		public bool RequestLogging { get; set; }
	}

	public class JsonSAPB1Settings
	{
		public string UserLogin { get; set; }

		public string UserPassword { get; set; }

		/// <summary>
		/// Nullable, so an omitted server type reads as null rather than 0.
		/// </summary>
		public int? ServerType { get; set; }

		public string Server { get; set; }

		public string CompanyDB { get; set; }

		public DataContract.SAPb1AppVesion AppVersion { get; set; }

		/// <summary>
		/// Not nullable, unlike PratformBitness in the SQL settings, so an omitted value leaves the
		/// enum's zero value.
		/// </summary>
		public PlatformBitness PlatformBitness { get; set; }
    }

	/// <summary>
	/// The mapping classes below each link a Lorlerex FieldId to a source table and column.
	/// Variants with ConstantValue can supply a fixed value instead.
	/// </summary>
	public class JsonSAPMapping
	{
		public int FieldId { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}

	public class JsonQBMapping
	{
		public int FieldId { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
		/// <summary>
		/// Of the mappings in this file, only this one and the XML, GO and generic field mappings
		/// carry ConstantValue; the others have only a table and a column.
		/// </summary>
		public string ConstantValue { get; set; }
	}

	public class JsonSAPB1Mapping
	{
		public int FieldId { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}

	public class JsonXMLMapping
	{
		public int FieldId { get; set; }

		public string ConstantValue { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}
	public class JsonGOMapping
	{
		public int FieldId { get; set; }

		public string ConstantValue { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}
	public class JsonFieldMapping
	{
		public int FieldId { get; set; }

		public string ConstantValue { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}
	/// <summary>
	/// Links an external field id to a Lorlerex field id.
	/// </summary>
	public class JsonCustomFieldMapping
    {
		/// <summary>
		/// The external id is a string while the target id is a non-nullable int, so a missing
		/// target id reads as 0.
		/// </summary>
		public string ExternalFieldId { get; set; }
		public int LorlerexFieldId { get; set; }
    }

}
