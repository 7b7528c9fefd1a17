/*
 * Flat property bag for one distribution line, carrying vendor and voucher identifiers, an
 * account, and separate debit and credit amounts; it has no logic, and its short and int code
 * fields (type, sequence, index) are not interpreted anywhere here.
 */
using Connector.Data;

namespace Connector.Interfaces
{
    public class GP_PMDistribution_ItemsTaPMDistribution
    {
        public string USRDEFND3 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND1 { get; set; }
        public short RequesterTrx { get; set; }
        public decimal CRDTAMNT { get; set; }
        public decimal DEBITAMT { get; set; }
        public string USRDEFND4 { get; set; }
        public string ACTNUMST { get; set; }
        public string DistRef { get; set; }
        public short DISTTYPE { get; set; }
        public int DSTSQNUM { get; set; }
        public string VENDORID { get; set; }
        public string VCHRNMBR { get; set; }
        public short DOCTYPE { get; set; }
        public int ACTINDX { get; set; }
        public string USRDEFND5 { get; set; }
    }
}
