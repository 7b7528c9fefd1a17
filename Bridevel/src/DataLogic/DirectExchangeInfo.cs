using System.ComponentModel;

namespace Bridevel.DataLogic
{
    /// <summary>
    /// This class is used by direct exchanges to receive information about the data 
    /// exchange command for the direct exchange object
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DirectExchangeInfo
    {
        #region constructors

        /// <summary>
        /// The object's constructor
        /// </summary>
        public DirectExchangeInfo()
        {
        }
        #endregion constructors

        #region properties
        /// <summary>
        /// Gets/Sets the SyncCommand
        /// </summary>
        public string SyncCommand
        {
            get
            {
                // SyncCommand is the only property whose backing field starts as null; every other
                // string property starts as an empty string.
                return this.syncCommand;
            }
            set
            {
                this.syncCommand = value;
            }
        }
        /// <summary>
        /// Gets/Sets the ExchangeDocumentID
        /// </summary>
        public string ExchangeDocumentID
        {
            get
            {
                // Plain pass-through property: no trimming or validation, so whatever the exchange
                // command supplies is returned unchanged.
                return this.exchangeDocumentID;
            }
            set
            {
                this.exchangeDocumentID = value;
            }
        }
        /// <summary>
        /// Gets/Sets the TableName
        /// </summary>
        public string TableName
        {
            get
            {
                return this.tableName;
            }
            set
            {
                this.tableName = value;
            }
        }
        /// <summary>
        /// Gets/Sets the DataIdentity
        /// </summary>
        public string DataIdentity
        {
            get
            {
                return this.dataIdentity;
            }
            set
            {
                this.dataIdentity = value;
            }
        }
        /// <summary>
        /// Gets/Sets the KeyColumns
        /// </summary>
        public string KeyColumns
        {
            get
            {
                // KeyColumns and KeyData are kept as single strings; this class does not split
                // them or check that the two agree.
                return this.keyColumns;
            }
            set
            {
                this.keyColumns = value;
            }
        }
        /// <summary>
        /// Gets/Sets the KeyData
        /// </summary>
        public string KeyData
        {
            get
            {
                // Unset keys read back as an empty string, never null.
                return this.keyData;
            }
            set
            {
                this.keyData = value;
            }
        }
        #endregion properties
        #region fields
        ///<summary> The keyData field</summary> 
        private string keyData = string.Empty;
        ///<summary> The dataIdentity field</summary>  
        private string dataIdentity = string.Empty;
        ///<summary> The keyColumns field</summary> 
        private string keyColumns = string.Empty;
        ///<summary> The tableName field</summary> 
        private string tableName = string.Empty;
        ///<summary> The syncCommand field</summary> 
        private string syncCommand;
        ///<summary> The exchangeDocumentID field</summary> 
        private string exchangeDocumentID = string.Empty;

        #endregion fields
    }
}
