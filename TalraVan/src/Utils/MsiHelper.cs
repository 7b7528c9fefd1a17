/*
 * Reads the ProductVersion property from an MSI installer database through native msi.dll calls
 * and returns it as text. GetMsiVersion opens the database, queries its Property table, fetches
 * the result row and copies field 1 into a buffer. The finally block then closes the handles
 * whatever happened.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalraVan.Utils
{
    public static class MsiHelper
    {
        /// <summary>
        /// For documenatation on the DLLs used in these examples, see http://msdn2.microsoft.com/en-us/library/aa370354.aspx
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        private static extern UInt32 MsiOpenDatabase
        (string szDatabasePath, IntPtr phPersist, out IntPtr phDatabase);

        /// <summary>
        /// The wide-character entry point with Unicode marshalling takes the query as a UTF-16
        /// string.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiDatabaseOpenViewW
            (IntPtr hDatabase, [MarshalAs(UnmanagedType.LPWStr)] string szQuery, out IntPtr phView);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiViewExecute
            (IntPtr hView, IntPtr hRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 MsiViewFetch(IntPtr hView, out IntPtr hRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiRecordGetString
            (IntPtr hRecord, int iField, [Out] StringBuilder szValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern IntPtr MsiCreateRecord(uint cParams);

        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern UInt32 MsiCloseHandle(IntPtr hAny);

        public static string GetMsiVersion(string fileName)
        {
            IntPtr databaseHandle = IntPtr.Zero;
            IntPtr viewHandle = IntPtr.Zero;
            IntPtr hRecord = IntPtr.Zero;

            // The buffer capacity and bufferSize must agree. bufferSize is passed by reference as
            // the capacity in characters, and the call writes back the length it used.
            StringBuilder versionBuffer = new StringBuilder(255);
            int bufferSize = 255;

            try
            {
                // Each step uses the handle produced by the step before it, so these calls must
                // stay in this order.
                MsiOpenDatabase(fileName, IntPtr.Zero, out databaseHandle);
                hRecord = MsiCreateRecord(1);
                MsiDatabaseOpenViewW(databaseHandle, "SELECT Value FROM Property WHERE Property = 'ProductVersion'", out viewHandle);
                MsiViewExecute(viewHandle, hRecord);
                // The fetch writes the result row into hRecord, replacing the handle from
                // MsiCreateRecord. Field 1 of that row is the selected Value column.
                MsiViewFetch(viewHandle, out hRecord);
                MsiRecordGetString(hRecord, 1, versionBuffer, ref bufferSize);
            }
            finally
            {
                // These close calls run even when a native call throws, whichever handles were
                // actually opened.
                MsiCloseHandle(databaseHandle);
                MsiCloseHandle(viewHandle);
                MsiCloseHandle(hRecord);
            }
            return versionBuffer.ToString();
        }
    }
}
