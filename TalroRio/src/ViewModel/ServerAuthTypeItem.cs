/*
 * Pairs a server authentication type with its display text.
 */
using TalraVan.DataContract;

namespace TalroRio.ViewModel
{
    internal class ServerAuthTypeItem
    {
        public DynSLServerAuthType AuthType { get; set; }
        public string Description { get; set; }
    }
}
