/*
 * Opens a connection by probing the COM registry for connector ProgIDs from V85 down to V81,
 * creating the first registered version and storing the object its Connect returns. Dispose then
 * releases the connection and whichever connector was created. Dispose must also run after a
 * failed Open, because the connector field is already set when Connect throws.
 */
using System;
using Connector.Interfaces;
using OneSConnector;

namespace OneSx86Connector
{
    class OneSx86Connection : IOneSConnection
    {
        /// <summary>
        /// Open assigns one of these per call. Dispose checks all four, so it needs no record of
        /// which version was chosen.
        /// </summary>
        private Interop86.V85.COMConnector connector_v85 = null;
        private Interop86.V83.COMConnector connector_v83 = null;
        private Interop86.V82.COMConnector connector_v82 = null;
        private Interop86.V81.COMConnector connector_v81 = null;

        /// <summary>
        /// Holds the IDispatch object from Connect as dynamic, so callers make late-bound calls on
        /// it.
        /// </summary>
        public dynamic Connection { get; private set; }

        public void Open(string connectionString)
        {
            // Newest version first: when both V85 and V83 are registered, only V85 is created and
            // V83 is never checked.
            if(OneSCom.ComRegistry.GetTypeFromProgID("V85.COMConnector") != null)
            {
                connector_v85 = new Interop86.V85.COMConnector();
                Connection = connector_v85.Connect(connectionString);
                return;
            }

            if(OneSCom.ComRegistry.GetTypeFromProgID("V83.COMConnector") != null)
            {
                connector_v83 = new Interop86.V83.COMConnector();
                Connection = connector_v83.Connect(connectionString);
                return;
            }

            if (OneSCom.ComRegistry.GetTypeFromProgID("V82.COMConnector") != null)
            {
                connector_v82 = new Interop86.V82.COMConnector();
                Connection = connector_v82.Connect(connectionString);
                return;
            }

            if (OneSCom.ComRegistry.GetTypeFromProgID("V81.COMConnector") != null)
            {
                connector_v81 = new Interop86.V81.COMConnector();
                Connection = connector_v81.Connect(connectionString);
                return;
            }

           // Reached only when none of the four ProgIDs resolves to a type.
           throw new OneSException(OneSError.NotFoundOneSInstance, "not found compatible version of 1C", false);
        }

        public void Dispose()
        {
            // The connection is released before the connector that produced it.
            if (Connection != null)
            {
                // IsComObject guards ReleaseComObject, which throws ArgumentException for objects
                // that are not COM objects.
                if (System.Runtime.InteropServices.Marshal.IsComObject(Connection)) System.Runtime.InteropServices.Marshal.ReleaseComObject(Connection);
                Connection = null;
            }

            if(connector_v85 != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(connector_v85)) System.Runtime.InteropServices.Marshal.ReleaseComObject(connector_v85);
                connector_v85 = null;
            }

            if (connector_v83 != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(connector_v83)) System.Runtime.InteropServices.Marshal.ReleaseComObject(connector_v83);
                connector_v83 = null;
            }
            if (connector_v82 != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(connector_v82)) System.Runtime.InteropServices.Marshal.ReleaseComObject(connector_v82);
                connector_v82 = null;
            }
            if (connector_v81 != null)
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(connector_v81)) System.Runtime.InteropServices.Marshal.ReleaseComObject(connector_v81);
                connector_v81 = null;
            }

            // Forces a collection and waits for finalizers, so that COM wrappers not released
            // explicitly are cleaned up before Dispose returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
