/*
 * Result type that adds a receipt number string to the base provider result.
 */
namespace Connector.Interfaces
{
    public class GP_NextReceiptResult : GP_ProviderResult
    {
        public string ReceiptNumber { get; set; }
    }
}
