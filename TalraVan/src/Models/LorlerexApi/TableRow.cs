/*
 * Exposes a table row id to data-contract serialization, emitting it even when it is zero.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace TalraVan.Models.LorlerexApi
{
    [DataContract]
    public class TableRow 
    {
        [DataMember(EmitDefaultValue = true)]
        public int Id { get; set; }
    }
}
