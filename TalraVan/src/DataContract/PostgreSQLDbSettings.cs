/*
 * Uses the shared SQL import settings unchanged, adding no members of its own.
 */
using System.Runtime.Serialization;
using TalraVan.Exceptions;

namespace TalraVan.DataContract
{
    [DataContract]
    public class PostgreSQLDbSettings : FormSQLImportSettings
    {

    }
}
