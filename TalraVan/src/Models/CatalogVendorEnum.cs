/*
 * Source systems a catalog comes from, numbered 0 to 7 in order; Default is 0 and None is its
 * alias.
 */
using Newtonsoft.Json;
using TalraVan.Utils;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum CatalogVendorEnum
    {
        [EnumMember]
        Default,
        [EnumMember]
        Salesforce,
        [EnumMember]
        AmoCRM,
        [EnumMember]
        GreatPlains,
        [EnumMember]
        QuickBooks,
        [EnumMember]
        SAP,
        [EnumMember]
        OneS,
        [EnumMember]
        SAPB1,
        // Other names callers use for the same values.
        None = Default,
        /// <summary>
        /// Each alias adds "Catalog" to one vendor; for example, GPCatalog equals GreatPlains, 3.
        /// </summary>
        GPCatalog = GreatPlains,
        QuickBooksCatalog = QuickBooks,
        SAPCatalog = SAP,
        OneSCatalog = OneS,
        SAPB1Catalog = SAPB1,
    }
}
