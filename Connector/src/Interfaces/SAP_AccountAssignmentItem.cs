namespace Connector.Interfaces
{
    /// <summary>
    /// Account assignment line in PO/Invoice document
    /// </summary>
    public class SAP_AccountAssignmentItem
    {
        /// <summary>
        /// Gets or sets the serial number
        /// </summary>
        public string SerialNo { get; set; }

        /// <summary>
        /// Gets or sets the account assignment value
        /// </summary>
        public decimal AccountAssignmentValue { get; set; }
    }
}
