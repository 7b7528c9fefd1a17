/*
 * Declares a one-method contract for handing a text message to a connector worker.
 */
namespace Connector.Server
{
    public interface IConnectorWorker
    {
        void WriteMessage(string message);
    }
}
