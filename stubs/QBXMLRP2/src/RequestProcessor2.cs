// Stand-in for the QuickBooks SDK request processor (QBXMLRP2Lib), for builds and tests here: the members the
// QuickBooks helper calls. A session opens the company file at the given path (it must exist, as QuickBooks
// refuses a missing file) and each qbXML request is answered from that company (see QBCompany).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QBXMLRP2Lib
{
    public enum QBXMLRPConnectionType
    {
        unknown = 0,
        localQBD = 1,
        remoteQBD = 2,
        localQBDLaunchUI = 3,
        remoteQBOE = 4
    }

    public enum QBFileMode
    {
        qbFileOpenSingleUser = 0,
        qbFileOpenMultiUser = 1,
        qbFileOpenDoNotCare = 2
    }

    public interface RequestProcessor2
    {
        void OpenConnection2(string appID, string appName, QBXMLRPConnectionType connPref);
        string BeginSession(string qbFileName, QBFileMode reqFileMode);
        string ProcessRequest(string ticket, string inputRequest);
        void EndSession(string ticket);
        void CloseConnection();
        string GetCurrentCompanyFileName(string ticket);
    }

    public class RequestProcessor2Class : RequestProcessor2
    {
        // HRESULTs as the helper reads them (QBProcessor's map).
        const int NoConnection = unchecked((int)0x80040408);
        const int InvalidXml = unchecked((int)0x80040417);
        const int InvalidTicket = unchecked((int)0x80040418);
        const int FileError = unchecked((int)0x80040400);

        string appName;
        string ticket;
        QBCompany company;

        /// <summary>
        /// The application ID and connection preference are ignored in this stub, while the
        /// QuickBooks SDK uses the preference to choose a local or a remote connection.
        /// </summary>
        public void OpenConnection2(string appID, string appName, QBXMLRPConnectionType connPref)
        {
            if (string.IsNullOrEmpty(appName))
                throw new COMException("An application name is required to open a connection.", FileError);
            this.appName = appName;
        }

        /// <summary>
        /// The file mode is ignored here, and an empty file name fails instead of taking the
        /// company file that is currently open in QuickBooks, as the SDK does.
        /// </summary>
        public string BeginSession(string qbFileName, QBFileMode reqFileMode)
        {
            if (appName == null)
                throw new COMException("The connection to QuickBooks is not open.", NoConnection);
            if (ticket != null)
                throw new COMException("A session is already open.", FileError);
            if (string.IsNullOrEmpty(qbFileName))
                throw new COMException("No company file is open in QuickBooks.", FileError);
            if (!File.Exists(qbFileName))
                throw new COMException($"Could not find the QuickBooks company data file '{qbFileName}'.", FileError);
            company = QBCompany.Open(Path.GetFullPath(qbFileName));
            ticket = Guid.NewGuid().ToString("B");
            return ticket;
        }

        public string ProcessRequest(string ticket, string inputRequest)
        {
            CheckTicket(ticket);
            try
            {
                return company.Process(inputRequest);
            }
            catch (System.Xml.XmlException ex)
            {
                throw new COMException("The request is not well-formed qbXML: " + ex.Message, InvalidXml);
            }
        }

        public void EndSession(string ticket)
        {
            CheckTicket(ticket);
            this.ticket = null;
            company = null;
        }

        public void CloseConnection()
        {
            if (appName == null)
                throw new COMException("The connection to QuickBooks is not open.", NoConnection);
            ticket = null;
            company = null;
            appName = null;
        }

        public string GetCurrentCompanyFileName(string ticket)
        {
            CheckTicket(ticket);
            return company.FileName;
        }

        void CheckTicket(string ticket)
        {
            if (appName == null)
                throw new COMException("The connection to QuickBooks is not open.", NoConnection);
            if (this.ticket == null || ticket != this.ticket)
                throw new COMException("The ticket parameter is invalid.", InvalidTicket);
        }
    }
}
