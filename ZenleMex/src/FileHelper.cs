/*
 * Turns an arbitrary string into one usable as a file name by replacing each character the
 * platform forbids in file names with an underscore.
 */
using System.Data;
using System.IO;
using System.Text;
using Connector.Client;
using Connector.Interfaces;
using Microsoft.Win32;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Resources;
using ZenleMex.Sync;
using DataColumn = System.Data.DataColumn;

namespace ZenleMex
{
    public static class FileHelper
    {
        public static string SafeFileName(string fileName)
        {
            if (fileName == null)
                return null;

            // The length never changes, since each forbidden character is swapped one for one; on
            // Windows "a:b?.txt" becomes "a_b_.txt". A null input returns null.
            var filteredFileName = new StringBuilder(fileName);
            foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
            {
                filteredFileName.Replace(invalidFileNameChar, '_');
            }

            return filteredFileName.ToString();
        }
    }
}
