/*
 * Kinds of data source object, numbered from 1, so 0 names no member.
 */
namespace TalraVan.DataContract
{
    public enum DataSourceObjectType
    {
        Query = 1,
        Table = 2
    }
}
