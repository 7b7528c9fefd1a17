namespace Connector.Interfaces
{
    /// <summary>
    /// Validate and vendor maintenance methods use this domain object to pass results to parent nodes
    /// </summary>
    public class GP_ProviderResult
    {
        /// <summary>
        /// Gets or sets the bapi returns the error message from SAP
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the exception received on a method invoke
        /// </summary>
        public string Exception { get; set; }

        /// <summary>
        /// Gets or sets the result XML from provider
        /// </summary>
        public string ResultXml { get; set; }
    }
}
