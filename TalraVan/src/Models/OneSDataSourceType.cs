using System.Runtime.Serialization;

namespace TalraVan.Models
{
    /// <summary>
    /// Whether the data source is reached through a path or through a server.
    /// </summary>
    public enum OneSDataSourceType
    {
        [EnumMember]
        Path,
        [EnumMember]
        Server,
        // Other names callers use for the same values.
        DatabaseFile = Path,
        DatabaseServer = Server,
    }
}
