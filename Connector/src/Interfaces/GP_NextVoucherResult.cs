namespace Connector.Interfaces
{
    /// <summary>
    /// Summary description for GP_NextVoucherResult
    /// </summary>
    public class GP_NextVoucherResult : GP_ProviderResult
    {
        /// <summary>
        /// Carries the voucher number along with the inherited error, exception and result XML.
        /// </summary>
        public string VoucherNumber { get; set; }
    }
}
