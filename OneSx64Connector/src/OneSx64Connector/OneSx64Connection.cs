/*
 * Opens a connection through whichever of two registered COM connectors is found first, trying V85
 * before V83, and exposes the result as the dynamic Connection. Open must run before Connection is
 * used. The connector object it creates is kept in a field so that Dispose can release it together
 * with the connection and then force a collection.
 */
using Connector.Interfaces;
using OneSConnector;
using System;
using System.Runtime.InteropServices;

namespace OneSx64Connector
{
    class OneSx64Connection: IOneSConnection
    {
        /// <summary>
        /// Only the field for the branch Open took is set, and the other stays null for Dispose to
        /// skip.
        /// </summary>
        Interop64.V85.COMConnector connector_v85;
        Interop64.V83.COMConnector connector_v83;

        public dynamic Connection { get; private set; }

        public OneSx64Connection()
        {
            
        }
        
        public void Open(string connectionString)
        {
            // The ProgID lookup only tests registration, and the instance is then created from a
            // fixed CLSID.
            if (OneSCom.ComRegistry.GetTypeFromProgID("V85.COMConnector") != null)
            {
                connector_v85 = (Interop64.V85.COMConnector)Activator.CreateInstance(OneSCom.ComRegistry.GetTypeFromCLSID(new Guid("BBAB44B3-6C80-43B1-AFEC-3094B12122BE")));
                Connection = connector_v85.Connect(connectionString);
                return;
            }

            if (OneSCom.ComRegistry.GetTypeFromProgID("V83.COMConnector") != null)
            {
                connector_v83 = (Interop64.V83.COMConnector)Activator.CreateInstance(OneSCom.ComRegistry.GetTypeFromCLSID(new Guid("181E893D-73A4-4722-B61D-D604B3D67D47")));
                Connection = connector_v83.Connect(connectionString);
                return;
            }

            // This is reached when neither ProgID is registered, so no connector was created.
            throw new OneSException(Connector.Interfaces.OneSError.NotFoundCOMConnector, "not found compatible version of 1C", false);
        }

        public void Dispose()
        {
            // Освободившиеся RCW обертки теперь можно собирать GC-сборщиком
            if (Connection != null)
            {
                if (Marshal.IsComObject(Connection)) Marshal.ReleaseComObject(Connection);
                Connection = null;
            }
            if (connector_v85 is object)
            {
                if (Marshal.IsComObject(connector_v85)) Marshal.ReleaseComObject(connector_v85);
                connector_v85 = null;
            }
            if (connector_v83 is object)
            {
                if (Marshal.IsComObject(connector_v83)) Marshal.ReleaseComObject(connector_v83);
                connector_v83 = null;
            }
            // Collecting and then waiting for finalizers lets the released wrappers be finalized
            // before Dispose returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
