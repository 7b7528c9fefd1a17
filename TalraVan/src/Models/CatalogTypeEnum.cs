/*
 * Kinds of catalog, set up for both DataContract serialization and Json.NET through
 * SafeEnumConverter. Values count up from 0 in declaration order, so Vendor is 4, Class 9,
 * Contractor 14, Currencies 21 and OtherNames 22.
 */
using Newtonsoft.Json;
using TalraVan.Utils;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    /// <summary>
    /// Only members marked with EnumMember belong to the data contract. The aliases have no
    /// EnumMember, but each shares a value with one that does.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum CatalogTypeEnum
    {
        [EnumMember]
        Default,
        [EnumMember]
        Salesforce,
        [EnumMember]
        AmoCRM,
        [EnumMember]
        GLCode,
        [EnumMember]
        Vendor,
        [EnumMember]
        Hierarchical,
        [EnumMember]
        Customer,
        [EnumMember]
        Terms,
        [EnumMember]
        CustomerMessage,
        [EnumMember]
        Class,
        [EnumMember]
        SalesTaxCode,
        [EnumMember]
        SalesRep,
        [EnumMember]
        Items,
        [EnumMember]
        Project,
        [EnumMember]
        Contractor,
        [EnumMember]
        Organization,
        [EnumMember]
        DiadocCounteragents,
        [EnumMember]
        Employee,
        [EnumMember]
        PayrollItemWage,
        [EnumMember]
        ItemService,
        [EnumMember]
        UnitOfMeasure,
        // QuickBooks catalogs that CatalogManager reads; appended, so earlier numbers stay.
        [EnumMember]
        Currencies,
        [EnumMember]
        OtherNames,
        // Other names callers use for the same values.
        Classes = Class,
        /// <summary>
        /// Contractors and ExternalContractors both equal Contractor, 14. Each alias here is a
        /// plural or other name for one attributed member.
        /// </summary>
        Contractors = Contractor,
        ExternalContractors = Contractor,
        Customers = Customer,
        Employees = Employee,
        GLCodes = GLCode,
        InventoryItems = Items,
        ItemServices = ItemService,
        PayrollItemWages = PayrollItemWage,
        Projects = Project,
        SalesReps = SalesRep,
        TaxCodes = SalesTaxCode,
        Vendors = Vendor,
    }
}
