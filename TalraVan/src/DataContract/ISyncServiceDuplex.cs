using System.ServiceModel;

namespace TalraVan.DataContract
{
    /// <summary>
    /// ISyncService over a duplex channel: the same operations (they keep ISyncService's actions, so
    /// the plain and the duplex endpoints serve one service), with ICallbackContract for calls back.
    /// </summary>
    [ServiceContract(Namespace = "http://TalraVan.DataContract", CallbackContract = typeof(ICallbackContract))]
    public interface ISyncServiceDuplex : ISyncService
    {
    }
}
