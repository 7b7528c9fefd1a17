/*
 * Static helpers used across the application: registry path lookup with token expansion, file
 * checks and error logging, merging and comparing XML trees, lookups of sites, entities and
 * instances in the BRIDEVEL database, creating per-instance-type objects through
 * Dbms.CreateObject, and small string, number-format and date conversions. The static constructor
 * runs first and sets the shared state: the startup directory (moved to Bin under IIS) and
 * whether, and to which file, WriteLogEntry appends errors. The XML methods share one static
 * XElement that collects unmatched elements across calls, so a caller clears it with SetXElement
 * before a run and reads it with GetXElement after. Most database lookups open a GeneralQuery on
 * the BRIDEVEL instance, bind positional parameters and return an empty string, zero or false when
 * no row comes back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;
using System.Collections.Generic;
using Bridevel.BusinessLogic;
using Microsoft.Win32;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using Bridevel.Data;
using Bridevel.DataLogic;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;


namespace AlviRio
{
    /// <summary>
    /// This class contains application wide Server helper methods and Data Manipulation routines.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Helpers
    {
        /// <summary>
        /// Holds the directory that GetStartupDirectory returns. It starts as the application base
        /// directory, and the static constructor may replace it with its Bin subfolder. Static
        /// field initializers run before the static constructor body, so the constructor sees this
        /// value.
        /// </summary>
        private static string g_startupDirectory = AppDomain.CurrentDomain.BaseDirectory;

        static Helpers()
        {
            // An app domain whose friendly name contains W3SVC is hosted by IIS, where assemblies
            // sit in a Bin folder below the base directory. The switch to Bin is made only when
            // that folder exists.
            if (AppDomain.CurrentDomain.FriendlyName.IndexOf("W3SVC") >= 0)
            {
                string binPath = Path.Combine(g_startupDirectory, "Bin");
                if (Directory.Exists(binPath))
                    g_startupDirectory = binPath;
            }

            try
            {
                // The file name is fixed once, when the type is initialized: the full month name
                // and four-digit year, then " error.log". A process that keeps running into a new
                // month goes on writing to the file named at start-up.
                string errorFileName = DateTime.Now.ToString("MMMM yyyy") + " error.log";

                // Logging is on only when the LogErrors value under the Bridevel key is exactly
                // the string "1". A missing key or value gives the default "0". A non-string
                // value, such as a DWORD, becomes null through the as-cast, so logging also stays
                // off.
                logError = ((GetRegistryValue("Bridevel", "LogErrors", "0") as string) == "1");
                if (logError)
                {
                    // The full path is built here once. WriteLogEntry only appends to it and never
                    // recomputes it.
                    logPath = Path.Combine(LogFilePaths.BRIDEVEL, errorFileName);
                }
            }
            catch (Exception)
            {
                // Any failure while reading the registry or building the path turns logging off.
                // The static constructor therefore does not throw, which would make every member
                // of Helpers unusable.
                logError = false;
                logPath = null;
            }
        }


        /// <summary>
        /// This method will put the string into Quotes.
        /// </summary>
        public static string PutIntoQuotes(string value)
        {
            // An empty value stays empty instead of becoming a pair of quotes, and a null value
            // throws NullReferenceException. Quotes inside the value are not escaped; DoubleQuote
            // does that.
            if (value.Length == 0)
                return String.Empty;
            else
                return "\"" + value + "\"";

        }

        /// <summary>
        /// This method will test if the passed string is a valid filename
        /// </summary>
        public static bool IsValidFilename(string testName)
        {
            // The check has two stages. First, a regex built from the platform's invalid file name
            // characters rejects any name that contains one of them. Then a real file is created
            // in the temp directory, to catch names the file system refuses for other reasons.
            // Regex.Escape keeps characters such as the backslash from being read as regex syntax
            // inside the character class.
            string strTheseAreInvalidFileNameChars = new string(Path.GetInvalidFileNameChars());
            Regex regInvalidFileName = new Regex("[" + Regex.Escape(strTheseAreInvalidFileNameChars) + "]");
            if (regInvalidFileName.IsMatch(testName))
                return false;

            string fullPath = Path.Combine(Path.GetTempPath(), testName);
            try
            {
                // FileMode.Create makes the file, or truncates an existing file of the same name.
                // Writing a short ASCII text means the probe covers writing as well as opening.
                // Close runs before Delete so the stream no longer holds the file when it is
                // removed.
                using (FileStream fs = new FileStream(fullPath, FileMode.Create))
                {
                    Byte[] buffer = null;
                    buffer = System.Text.Encoding.ASCII.GetBytes("FileStream Test");
                    fs.Write(buffer, 0, buffer.Length);
                    fs.Close();
                    File.Delete(fullPath);
                }

            }
            catch
            {
                // Any exception from creating, writing or deleting the file counts as an invalid
                // name. This includes failures that come from permissions or disk state rather
                // than from the name itself.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Merge Xml Elements
        /// </summary>
        public static void MergeXmlElements(XElement parentA, XElement parentB)
        {
            // Loops over the direct child elements only; deeper levels are handled by the
            // recursion.
            foreach (XElement elementB in parentB.Elements())
            {
                // Each child of parentB is tested against the children of parentA with the lenient
                // two-argument AreEquivalent. The first match wins and the pair is merged
                // recursively. Attributes of matched elements are never copied, only their
                // unmatched descendants.
                bool bFound = false;
                foreach (XElement elementA in parentA.Elements())
                {
                    if (AreEquivalent(elementA, elementB))
                    {
                        MergeXmlElements(elementA, elementB);
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    // When an added element already has a parent, LINQ to XML attaches a copy. So
                    // parentB keeps elementB, and parentA and newElement each receive their own
                    // clone. Example: A holds Item Name="x"; B holds Item Name="x" and Item
                    // Name="y". Only the y item is added to A and recorded. Because the copy joins
                    // parentA, a later child of B with the same Name matches it instead of being
                    // added again.
                    parentA.Add(elementB);
                    newElement.Add(elementB);
                }
            }
        }

        /// <summary>
        /// Compare Xml Elements
        /// </summary>
        public static void CompareXmlElements(XElement parentA, XElement parentB)
        {
            // Records what parentB has that parentA lacks, without changing either tree. Unmatched
            // children of parentB are added to newElement as copies, because they keep their
            // parent in B.
            foreach (XElement elementB in parentB.Elements())
            {
                bool bFound = false;
                foreach (XElement elementA in parentA.Elements())
                {
                    // A child named Sections or Section counts as found as soon as parentA has any
                    // child at all, and it is not searched further. These checks sit inside the
                    // inner loop, so when parentA has no children they never run and the element
                    // is recorded as new.
                    if (elementB.Name == "Sections")
                    {
                        bFound = true;
                        break;
                    }

                    if (elementB.Name == "Section")
                    {
                        bFound = true;
                        break;
                    }

                    // Other children use the lenient AreEquivalent, and a match recurses, so
                    // differences are collected at every depth below matched elements.
                    if (AreEquivalent(elementA, elementB))
                    {
                        CompareXmlElements(elementA, elementB);
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    newElement.Add(elementB);
                }
            }
        }

        /// <summary>
        /// Compare Xml Elements
        /// </summary>
        public static void CompareXmlElements(XElement parentA, XElement parentB, bool identicalMatch)
        {
            // Same walk as the two-argument overload, but with the strict AreEquivalent and no
            // special case for Sections or Section. Example: Field Name="a" Width="5" in B is
            // recorded as new against Field Name="a" Width="6" in A, although the lenient test
            // would match them.
            foreach (XElement elementB in parentB.Elements())
            {
                bool bFound = false;
                foreach (XElement elementA in parentA.Elements())
                {
                    if (AreEquivalent(elementA, elementB, identicalMatch))
                    {
                        CompareXmlElements(elementA, elementB, true);
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    newElement.Add(elementB);
                }
            }
        }

        /// <summary>
        /// Strict test: same name, same number of attributes, and each attribute of a has a
        /// same-named attribute in b with an equal value. Values are compared as exact,
        /// case-sensitive strings. Two elements with no attributes match on name alone. An element
        /// with attributes never matches one without. XML attribute names are unique within an
        /// element, so equal counts plus this check mean the two attribute sets are identical.
        /// </summary>
        private static bool AreEquivalent(XElement a, XElement b, bool identicalMatch)
        {
            if (a.Name != b.Name) return false;
            if (!a.HasAttributes && !b.HasAttributes) return true;
            if (!a.HasAttributes || !b.HasAttributes) return false;
            if (a.Attributes().Count() != b.Attributes().Count()) return false;

            return a.Attributes().All(
                attA =>
                    b.Attributes(attA.Name).Count(
                        attB => attB.Value == attA.Value) != 0);
        }

        /// <summary>
        /// Lenient test, used by MergeXmlElements and the two-argument CompareXmlElements. After
        /// the name and attribute-presence checks, the first Name attribute of each element
        /// decides: equal values match even when other attributes differ. If neither element has a
        /// Name attribute, both locals keep their initial value and compare equal, so the two match
        /// on tag name alone.
        /// </summary>
        private static bool AreEquivalent(XElement a, XElement b)
        {
            if (a.Name != b.Name) return false;
            if (!a.HasAttributes && !b.HasAttributes) return true;
            if (!a.HasAttributes || !b.HasAttributes) return false;

            string aVal = "";
            string bVal = "";

            foreach (XAttribute a2 in b.Attributes("Name"))
            {
                bVal = a2.Value;
                break;
            }
            foreach (XAttribute a1 in a.Attributes("Name"))
            {
                aVal = a1.Value;
                break;
            }
            if (bVal == aVal)
            {
                return true;
            }

            // This line is reached only when exactly one element has a Name attribute, and it
            // passes only if a lacks it. Attribute counts are not compared, so b may carry extra
            // attributes. Example: a Col Width="5" matches b Col Name="x" Width="5".
            return a.Attributes().All(attA => b.Attributes(attA.Name).Count(attB => attB.Value == attA.Value) != 0);
        }

        /// <summary>
        /// Converts a database column name to a user displayable column name by 
        /// splitting it into a list of words at the underscore symbol ("_"), then
        /// converting the first letter of each word to uppercase and remaining
        /// letters of each word to lowercase, then reassembling the words into 
        /// a single string with "_" replaced by " "(or " # " for "No").
        /// </summary>
        public static string ColumnNameToCaption(string columnName)
        {
            // Dots split words just as underscores do. Examples: ORDER_NO gives "Order #",
            // CUSTOMER.ID gives "Customer ID", LINE_ITEM_DESC gives "Line Item Desc". An empty
            // word, from an empty name or from doubled or trailing separators such as A__B, throws
            // IndexOutOfRangeException at word[0]. Case conversion uses the current culture.
            StringBuilder builder = new StringBuilder();
            char[] separators = { '_', '.' };

            foreach (string word in columnName.Split(separators))
            {
                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                if (word.ToLower() == "id")
                {
                    builder.Append("ID");
                }
                else if (word.ToLower() == "no")
                {
                    builder.Append("#");
                }
                else
                {
                    builder.Append(Char.ToUpper(word[0]) + word.Substring(1).ToLower());
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the text after the last dot. Example: Customer.Address.City gives City, and a
        /// name without dots comes back whole. A null name throws NullReferenceException.
        /// </summary>
        public static string ColumnNameFromMemberName(string memberName)
        {
            char[] separators = { '.' };
            string[] nameList = memberName.Split(separators);
            if (nameList.Length != 0)
            {
                return nameList[nameList.Length - 1];
            }
            return memberName;
        }

        /// <summary>
        /// This method will return the Bin directory below the registered Install directory if it exists,
        /// otherwise the registered Install directory
        /// </summary>
        public static string GetRegistryBinPath(string registryKeyName)
        {
            // Example: if InstallPath resolves to C:\App, the result is C:\App\Bin when that
            // folder exists and C:\App otherwise. With no registered path, Path.Combine gives just
            // Bin, which Directory.Exists checks against the current directory.
            string installPath = GetRegistryPath(registryKeyName, "InstallPath");
            string binPath = Path.Combine(installPath, "Bin");
            if (Directory.Exists(binPath))
                return binPath;
            return installPath;
        }

        /// <summary>
        /// This method will return the path to the registered Install directory from the registry
        /// </summary>
        public static string GetRegistryInstallPath(string registryKeyName)
        {
            // InstallPath, like the LogFilePath and LocalPath lookups below, goes through
            // GetRegistryPath, so any $ tokens in the stored value are expanded.
            return GetRegistryPath(registryKeyName, "InstallPath");
        }

        /// <summary>
        /// This method will return the path to the registered log file directory
        /// </summary>
        public static string GetRegistryLogFilePath(string registryKeyName)
        {
            return GetRegistryPath(registryKeyName, "LogFilePath");
        }


        /// <summary>
        /// Shared collector for the XML merge and compare methods. Each call appends copies of
        /// unmatched elements, and only SetXElement removes them. The field is static, so all
        /// callers and threads share it, and results of consecutive runs pile up unless SetXElement
        /// is called between them.
        /// </summary>
        private static XElement newElement = new XElement("new");
        public static XElement GetXElement()
        {
            // Returns the live element, not a snapshot. Later merges or comparisons keep changing
            // what the caller holds.
            return newElement;
        }

        public static void SetXElement()
        {
            if (newElement == null)
            {
                newElement = new XElement("new");
            }

            // RemoveAll drops every child node and attribute but keeps the same instance.
            // References obtained earlier from GetXElement therefore also see it emptied.
            newElement.RemoveAll();
        }

        /// <summary>
        /// This method will return the path to the registered Local directory
        /// </summary>
        public static string GetRegistryLocalPath(string registryKeyName)
        {
            return GetRegistryPath(registryKeyName, "LocalPath");
        }

        /// <summary>
        /// Gets the location of the base install directory
        /// </summary>
        /// <returns></returns>
        public static string GetStartupDirectory()
        {
            // The value is fixed by the static constructor: the base directory, or its Bin
            // subfolder under IIS.
            return g_startupDirectory;
        }

        /// <summary>
        /// Expands a stored path one field at a time. The value is split at backslashes and rebuilt
        /// with Path.Combine. The tokens $STARTUPPATH, $INSTALLPATH, $LOCALPATH and $DEVPATH,
        /// matched in any letter case, are replaced by their directories. $INSTALLPATH and
        /// $LOCALPATH are resolved by this same method under the same key, so their stored values
        /// may contain tokens too.
        /// </summary>
        public static string GetRegistryPath(string registryKeyName, string registryValueName)
        {
            // A missing key or value gives the empty default, which is returned unchanged.
            string registryPath = GetRegistryValue(registryKeyName, registryValueName, string.Empty) as string;
            if (registryPath.Length == 0)
                return registryPath;

            string[] pathFields = registryPath.Split('\\');
            // A value starting with two backslashes is a UNC path. Splitting it yields two empty
            // leading fields, and Path.Combine returns its first argument unchanged when the
            // second is empty. Seeding the result with the two backslashes therefore keeps the
            // share prefix intact.
            string path = registryPath.StartsWith(@"\\") ? @"\\" : string.Empty;
            foreach (string pathField in pathFields)
            {
                // A field longer than 1024 characters stops expansion, and the raw stored text is
                // returned as it is.
                if (pathField.Length > 1024)
                    return registryPath;

                switch (pathField.ToUpper())
                {
                    // Path.Combine discards what came before when its second argument is rooted. A
                    // token that expands to an absolute path, such as the startup directory,
                    // therefore replaces everything built up to that field.
                    case "$STARTUPPATH": path = System.IO.Path.Combine(path, Helpers.GetStartupDirectory()); break;
                    case "$INSTALLPATH": path = System.IO.Path.Combine(path, Helpers.GetRegistryPath(registryKeyName, "InstallPath")); break;
                    case "$LOCALPATH": path = System.IO.Path.Combine(path, Helpers.GetRegistryPath(registryKeyName, "LocalPath")); break;
                    case "$DEVPATH": path = System.IO.Path.Combine(path, "c:\\VISUAL Development\\Common\\Files"); break;

                    default:
                        // A drive field such as C: gets a separator appended. Without it,
                        // combining the next field would give C:Program Files, which is relative
                        // to the drive's current directory, instead of C:\Program Files.
                        if (pathField.EndsWith(System.IO.Path.VolumeSeparatorChar.ToString()))
                            path = System.IO.Path.Combine(path, pathField + System.IO.Path.DirectorySeparatorChar);
                        else
                            path = System.IO.Path.Combine(path, pathField);
                        break;
                }

                // handle parent directory references (e.g. "..")
                if (path.EndsWith(@".."))
                    path = System.IO.Directory.GetParent(path + System.IO.Path.DirectorySeparatorChar).FullName;
                else if (path.EndsWith(@".." + System.IO.Path.DirectorySeparatorChar))
                    path = System.IO.Directory.GetParent(path).FullName;
            }
            // Example: $INSTALLPATH\..\Logs, with InstallPath resolving to C:\App\Bin, builds
            // C:\App\Bin, then C:\App\Bin\.., which the parent step reduces to C:\App, and finally
            // C:\App\Logs.
            return path;
        }

        /// <summary>
        /// Only the current-user hive is read. The first of the two subkeys that exists wins even
        /// if it lacks the value: GetValue then returns defaultValue and the second subkey is never
        /// consulted. The default is also returned when neither subkey exists. The returned
        /// object's type follows the stored registry kind, for example string or int, which is why
        /// callers cast it.
        /// </summary>
        public static object GetRegistryValue(string registryKeyName, string registryValueName, object defaultValue)
        {
            // VISUAL registry entries can be written in two different 'software' sections
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Dorveren Global Solutions\" + registryKeyName);
            if (registryKey != null)
            {
                object registryValue = registryKey.GetValue(registryValueName, defaultValue);
                registryKey.Close();
                return registryValue;
            }

            registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Peltavan Software\" + registryKeyName);
            if (registryKey != null)
            {
                object registryValue = registryKey.GetValue(registryValueName, defaultValue);
                registryKey.Close();
                return registryValue;
            }

            return defaultValue;
        }

        public static void SaveRegistryValue(string registryKeyName, string registryValueName, object value)
        {
            // The first subkey is created if missing and is always written. The second is opened
            // for writing and updated only if it already exists. A saved value is therefore found
            // by GetRegistryValue, which reads the first subkey first. SetValue picks the registry
            // kind from the value's type, for example REG_SZ for a string and REG_DWORD for an
            // int.
            RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(@"Software\Dorveren Global Solutions\" + registryKeyName);
            if (registryKey != null)
            {
                registryKey.SetValue(registryValueName, value);
                registryKey.Close();
            }

            registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Peltavan Software\" + registryKeyName, true);
            if (registryKey != null)
            {
                registryKey.SetValue(registryValueName, value);
                registryKey.Close();
            }
        }

        /// <summary>
        /// Checks the two subkeys in the reverse order from GetRegistryValue. If the second one
        /// exists, only it is changed, and the method returns without touching the first. A null
        /// value name deletes the whole key tree. "*" deletes every subkey tree under the key but
        /// keeps the key's own values. Any other name deletes that single value, and a missing
        /// value is ignored.
        /// </summary>
        public static void DeleteRegistryValue(string registryKeyName, string registryValueName)
        {
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Peltavan Software\" + registryKeyName, true);
            if (registryKey != null)
            {
                if (registryValueName == null)
                {
                    registryKey.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Peltavan Software\" + registryKeyName);
                }
                else if (registryValueName == "*")
                {
                    // The subkey names are read before the handle is closed. The deletions that
                    // follow use full paths from the hive root, so they do not need the handle.
                    string[] registryValues = registryKey.GetSubKeyNames();
                    registryKey.Close();
                    foreach (string registryValue in registryValues)
                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Peltavan Software\" + registryKeyName + @"\" + registryValue);
                }
                else
                {
                    registryKey.DeleteValue(registryValueName, false);
                    registryKey.Close();
                }
                return;
            }

            registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Dorveren Global Solutions\" + registryKeyName, true);
            if (registryKey != null)
            {
                if (registryValueName == null)
                {
                    registryKey.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dorveren Global Solutions\" + registryKeyName);
                }
                else if (registryValueName == "*")
                {
                    string[] registryValues = registryKey.GetSubKeyNames();
                    registryKey.Close();
                    foreach (string registryValue in registryValues)
                        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dorveren Global Solutions\" + registryKeyName + @"\" + registryValue);
                }
                else
                {
                    registryKey.DeleteValue(registryValueName, false);
                    registryKey.Close();
                }
            }

        }

        /// <summary>
        /// Any directory part of fileName is dropped first, so only the bare name is searched for.
        /// Example: path C:\A;C:\B with fileName lib\x.dll checks C:\A\x.dll, then C:\B\x.dll, then
        /// the fixed development folder. If none exists, the bare x.dll is returned, not null. An
        /// empty path segment combines to the bare name, which File.Exists checks against the
        /// current directory.
        /// </summary>
        public static string FindFileInPath(string path, string fileName)
        {
            fileName = System.IO.Path.GetFileName(fileName);
            foreach (string pathName in path.Split(';'))
            {
                string fullFileName = System.IO.Path.Combine(pathName, fileName);
                if (System.IO.File.Exists(fullFileName))
                    return fullFileName;
            }

            string defaultFileName = System.IO.Path.Combine("c:\\VISUAL Development\\Common\\Files", fileName);
            if (System.IO.File.Exists(defaultFileName))
                return defaultFileName;

            return fileName;
        }


        /// <summary>
        /// Returns the message of the innermost exception in the chain. Example: A wrapping B
        /// wrapping C gives C's message, and an exception with no inner exception gives its own
        /// message. If the innermost message is empty, the outer exception's message is used
        /// instead. A null ex throws NullReferenceException.
        /// </summary>
        public static string GetInnerExceptionMessage(Exception ex)
        {
            string message = ex.Message;
            if (ex.InnerException != null)
            {
                // The loop stops at the exception whose InnerException is null, which is the end
                // of the chain.
                for (Exception innerEx = ex.InnerException; innerEx != null; innerEx = innerEx.InnerException)
                {
                    if (innerEx.InnerException == null)
                    {
                        message = innerEx.Message;
                        break;
                    }
                }

                if (message.Length == 0)
                    message = ex.Message;
            }

            return message;
        }


        public static Assembly LoadAssembly(string libraryName)
        {
            // Both this method and EncryptString pass straight through to Dbms, so their results
            // and failures are defined there.
            return Dbms.LoadAssembly(libraryName);
        }

        /// <summary>
        /// This method is used to Encrypt the password.
        /// </summary>
        /// <returns></returns>
        public static string EncryptString(string stringValue)
        {
            return Dbms.EncryptString(stringValue);
        }



        /// <summary>
        /// This method will put the string into Single Quotes, where any internal single 
        /// quote characters are replaced with a "'" 'backslash' "'" sequence and the whole
        /// string is enclosed in "'".
        /// </summary>
        public static string SingleQuote(string stringValue)
        {
            // Example: O'Brien becomes 'O\'Brien'. A null value throws NullReferenceException.
            return "'" + stringValue.Replace("'", "\\'") + "'";
        }


        /// <summary>
        /// This method will put the string into Double Quotes, where any internal double 
        /// quote characters are replaced with a "\" 'backslash' "\"" sequence and the whole
        /// string is enclosed in "\"".
        /// </summary>
        public static string DoubleQuote(string stringValue)
        {
            // Example: say "hi" becomes "say \"hi\"", wrapped in outer double quotes.
            return "\"" + stringValue.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// This method will get the instance name that has the passed siteID
        /// </summary>
        public static string GetInstanceNameFromSite(string siteID)
        {
            // The "*" type goes to the VMFG branch of the overload below.
            return GetInstanceNameFromSite(siteID, "*");
        }
        /// <summary>
        /// Gets an instance name based on a site ID
        /// </summary>
        /// <param name="siteID">Site ID to get instance for</param>
        /// <param name="instanceType">Instance type to get - * for all.  otherwise use BRIDEVEL.BusinessLogic.InstanceType.XXX</param>
        /// <returns></returns>
        public static string GetInstanceNameFromSite(string siteID, string instanceType)
        {
            if (siteID == null || siteID.Length == 0)
                return string.Empty;

            // Look first in the "BRIDEVEL" database instance (has Site and Entity).
            using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
            {
                // instanceType must match one of the listed codes exactly, in upper case. Any
                // other value skips every branch and returns an empty string. The VFIN branch
                // joins SITE to ENTITY through ENTITY_ID to read the entity's VFIN instance name.
                // All other branches read a per-type column from SITE itself.
                switch (instanceType)
                {
                    case "VFIN":
                        sql.Prepare("INSTANCE_NAME", "select VFIN_INSTANCE_NAME from BRIDEVEL.ENTITY E, BRIDEVEL.SITE S where SITE_ID = ? and E.ID = S.ENTITY_ID order by SITE_ID");
                        // Parameters are positional placeholders bound by index. When at least one
                        // row comes back, the column is read from sql.Row; otherwise control falls
                        // through to the empty result.
                        sql.Parameters[0] = siteID;
                        sql.Execute("INSTANCE_NAME");
                        if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                            return sql.Row.ToString("VFIN_INSTANCE_NAME");
                        break;

                    case "VQ":
                        sql.Prepare("INSTANCE_NAME", "select VQ_INSTANCE_NAME from BRIDEVEL.SITE where SITE_ID = ? order by SITE_ID");
                        sql.Parameters[0] = siteID;
                        sql.Execute("INSTANCE_NAME");
                        if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                            return sql.Row.ToString("VQ_INSTANCE_NAME");
                        break;

                    case "IQM":
                        sql.Prepare("INSTANCE_NAME", "select IQM_INSTANCE_NAME from BRIDEVEL.SITE where SITE_ID = ? order by SITE_ID");
                        sql.Parameters[0] = siteID;
                        sql.Execute("INSTANCE_NAME");
                        if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                            return sql.Row.ToString("IQM_INSTANCE_NAME");
                        break;

                    case "VTA":
                        sql.Prepare("INSTANCE_NAME", "select VTA_INSTANCE_NAME from BRIDEVEL.SITE where SITE_ID = ? order by SITE_ID");
                        sql.Parameters[0] = siteID;
                        sql.Execute("INSTANCE_NAME");
                        if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                            return sql.Row.ToString("VTA_INSTANCE_NAME");
                        break;

                    case "VSCP":
                        sql.Prepare("INSTANCE_NAME", "select VSCP_INSTANCE_NAME from BRIDEVEL.SITE where SITE_ID = ? order by SITE_ID");
                        sql.Parameters[0] = siteID;
                        sql.Execute("INSTANCE_NAME");
                        if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                            return sql.Row.ToString("VSCP_INSTANCE_NAME");
                        break;

                    case "VMFG":
                    case "*":
                        sql.Prepare("INSTANCE_NAME", "select VMFG_INSTANCE_NAME from BRIDEVEL.SITE where SITE_ID = ? order by SITE_ID");
                        sql.Parameters[0] = siteID;
                        sql.Execute("INSTANCE_NAME");
                        if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                            return sql.Row.ToString("VMFG_INSTANCE_NAME");
                        break;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects every instance linked to pubInstanceName through EXCHANGE.SUBSCRIPTION for one
        /// document ID, in both directions. The first two queries find its subscribers, the last
        /// two its publishers, each matching the ID in either document-ID column. Example: if X
        /// publishes to Y and Z publishes to X, with 7 in a document-ID column of both rows,
        /// calling with X and 7 gives Y then Z.
        /// </summary>
        public static List<string> GetSubInstancesForPub(string pubInstanceName, string pubDocID)
        {
            List<string> subDocID = new List<string>();
            if ((pubInstanceName == null) || (pubInstanceName.Length == 0))
                return subDocID;

            using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
            {
                sql.Prepare("INSTANCE_SUB", "select distinct SUB_INSTANCE_NAME from EXCHANGE.SUBSCRIPTION " +
                    " where PUB_INSTANCE_NAME = ? and PUB_DOCUMENT_ID = ?");
                sql.Parameters[0] = pubInstanceName;
                sql.Parameters[1] = pubDocID;
                sql.Execute("INSTANCE_SUB");
                foreach (DataRow subRow in sql.Tables["INSTANCE_SUB"].Rows)
                {
                    // A name already in the list is skipped, so each name appears once, compared
                    // case-sensitively, in the order the queries found them.
                    if (!subDocID.Contains(subRow.ToString("SUB_INSTANCE_NAME")))
                        subDocID.Add(subRow.ToString("SUB_INSTANCE_NAME"));
                }

                sql.Prepare("INSTANCE_SUB2", "select distinct SUB_INSTANCE_NAME from EXCHANGE.SUBSCRIPTION " + 
                    " where PUB_INSTANCE_NAME = ? and SUB_DOCUMENT_ID = ?");
                sql.Parameters[0] = pubInstanceName;
                sql.Parameters[1] = pubDocID;
                sql.Execute("INSTANCE_SUB2");
                foreach (DataRow subRow in sql.Tables["INSTANCE_SUB2"].Rows)
                {
                    if (!subDocID.Contains(subRow.ToString("SUB_INSTANCE_NAME")))
                        subDocID.Add(subRow.ToString("SUB_INSTANCE_NAME"));
                }

                sql.Prepare("INSTANCE_PUB", "select distinct PUB_INSTANCE_NAME from EXCHANGE.SUBSCRIPTION " +
                    " where SUB_INSTANCE_NAME = ? and SUB_DOCUMENT_ID = ?");
                sql.Parameters[0] = pubInstanceName;
                sql.Parameters[1] = pubDocID;
                sql.Execute("INSTANCE_PUB");
                foreach (DataRow subRow in sql.Tables["INSTANCE_PUB"].Rows)
                {
                    if (!subDocID.Contains(subRow.ToString("PUB_INSTANCE_NAME")))
                        subDocID.Add(subRow.ToString("PUB_INSTANCE_NAME"));
                }

                sql.Prepare("INSTANCE_PUB2", "select distinct PUB_INSTANCE_NAME from EXCHANGE.SUBSCRIPTION " +
                    " where SUB_INSTANCE_NAME = ? and PUB_DOCUMENT_ID = ?");
                sql.Parameters[0] = pubInstanceName;
                sql.Parameters[1] = pubDocID;
                sql.Execute("INSTANCE_PUB2");
                foreach (DataRow subRow in sql.Tables["INSTANCE_PUB2"].Rows)
                {
                    if (!subDocID.Contains(subRow.ToString("PUB_INSTANCE_NAME")))
                        subDocID.Add(subRow.ToString("PUB_INSTANCE_NAME"));
                }

            }

            return subDocID;
        }


        /// <summary>
        /// This method will get the instance name from an entity id (if the instance has entities).
        /// </summary>
        public static string GetInstanceNameFromEntity(string entityID)
        {
            return GetInstanceNameFromEntity(entityID, "VFIN");
        }

        /// <summary>
        /// Only VFIN and VMFG are handled; any other type gives an empty string. VFIN reads the
        /// instance column on the entity row itself. VMFG reads the SITE rows of that entity, and
        /// when the entity has several sites, the query has no ordering, so it does not fix which
        /// site's instance name is returned.
        /// </summary>
        public static string GetInstanceNameFromEntity(string entityID, string instanceType)
        {
            if ((entityID == null) || (entityID.Length == 0))
                return string.Empty;

            // Look first in the "BRIDEVEL" database instance (has Site and Entity).
            if (instanceType == "VFIN")
            {
                using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
                {
                    sql.Prepare("INSTANCE_NAME", "select VFIN_INSTANCE_NAME from BRIDEVEL.ENTITY where ID = ? order by ID");
                    sql.Parameters[0] = entityID;
                    sql.Execute("INSTANCE_NAME");
                    if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                        return instanceType == "VFIN" ? sql.Row.ToString("VFIN_INSTANCE_NAME") : string.Empty;
                }
            }
            else if (instanceType == "VMFG")
            {
                using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
                {
                    sql.Prepare("INSTANCE_NAME", "select VMFG_INSTANCE_NAME from BRIDEVEL.SITE where ENTITY_ID = ? ");
                    sql.Parameters[0] = entityID;
                    sql.Execute("INSTANCE_NAME");
                    if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                        return sql.Row.ToString("VMFG_INSTANCE_NAME");
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Reverse of the VMFG site lookup: returns the SITE_ID of a site whose VMFG_INSTANCE_NAME
        /// equals the argument. When several sites share the instance, the query has no ordering to
        /// choose among them.
        /// </summary>
        public static string GetSiteFromVmfgInstanceName(string instanceName)
        {
            if ((instanceName == null) || (instanceName.Length == 0))
                return string.Empty;

            // Look first in the "BRIDEVEL" database instance (has Site and Entity).
            using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
            {
                sql.Prepare("INSTANCE_NAME", "select SITE_ID from BRIDEVEL.SITE where VMFG_INSTANCE_NAME = ?");
                sql.Parameters[0] = instanceName;
                sql.Execute("INSTANCE_NAME");
                if (sql.Tables["INSTANCE_NAME"].Rows.Count > 0)
                    return sql.Row.ToString("SITE_ID");
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the INSTANCE_TYPE registered for the instance in DATABASE_INSTANCE, the same
        /// codes this class filters on, such as VMFG. An unknown name gives an empty string.
        /// </summary>
        public static string GetTypeFromInstanceName(string instanceName)
        {
            if ((instanceName == null) || (instanceName.Length == 0))
                return string.Empty;

            // Look first in the "BRIDEVEL" database instance (has Site and Entity).
            using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
            {
                sql.Prepare("INSTANCE_TYPE", "select INSTANCE_TYPE from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
                sql.Parameters[0] = instanceName;
                sql.Execute("INSTANCE_TYPE");
                if (sql.Tables["INSTANCE_TYPE"].Rows.Count > 0)
                    return sql.Row.ToString("INSTANCE_TYPE");
            }

            return string.Empty;
        }


        /// <summary>
        /// Asks the instance's catalog whether it keeps site data: Prepare, one input row naming a
        /// schema and table, Execute, then read the CATALOG_ENTRY result. For VFIN, the instance
        /// counts as site-aware when SelectRow finds a SITE_ID column among the
        /// RECEIVABLES.CUSTOMER_ORDER entries. For any other type, it counts as site-aware when
        /// SHARED.SITE has any catalog entry. A null object or a missing result table gives false.
        /// Exceptions propagate after the finally disposes the object.
        /// </summary>
        public static bool IsSiteAware(string instanceType, string instanceName)
        {
            ICatalogColumn catalogColumn = null;

            try
            {
                // Builds the type name from instanceType. For example "VMFG" gives
                // "Bridevel.Vmfg.Shared.CatalogColumn" in "VmfgShared". An empty instanceType
                // throws IndexOutOfRangeException.
                catalogColumn = (ICatalogColumn)Dbms.CreateObject(
                    "Bridevel." + Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + ".Shared.CatalogColumn",
                    Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + "Shared",
                    instanceType,
                    new object[] { instanceName });
                if (catalogColumn == null)
                    return false;

                catalogColumn.Prepare();
                if (instanceType == "VFIN")
                    catalogColumn.NewInputRow("RECEIVABLES", "CUSTOMER_ORDER");
                else
                    catalogColumn.NewInputRow("SHARED", "SITE");

                catalogColumn.Execute();
                DataTable contents = (DataTable)((BusinessObject)catalogColumn).Tables["CATALOG_ENTRY"];
                if (contents == null)
                    return false;

                return (instanceType == "VFIN") ? contents.SelectRow("COLUMN_NAME = '{0}'", null, "SITE_ID") != null : contents.Rows.Count > 0;
            }
            finally
            {
                if (catalogColumn != null)
                    ((IDisposable)catalogColumn).Dispose();
            }
        }


        /// <summary>
        /// returns true if the notation has the specified notatation type and all of the keys match
        /// </summary>
        public static bool HasNotation(string notationType, params object[] keys)
        {
            return GetNotationCount(notationType, keys) > 0;
        }

        /// <summary>
        /// returns true if the attachment has the specified attachment type and all of the keys match
        /// </summary>
        public static bool HasAttachment(string attachmentType, params object[] keys)
        {
            return GetAttachmentCount(attachmentType, keys) > 0;
        }

        /// <summary>
        /// Returns the number of notations for this document of the type specified.
        /// </summary>
        public static int GetNotationCount(string notationType, params object[] keys)
        {
            // Builds the WHERE clause from the keys by position: key n (counting from 1) becomes
            // LINK_COLUMN_n, and null or empty keys are skipped without renumbering. Example: keys
            // "A", null, "C" give "and LINK_COLUMN_1 = ? and LINK_COLUMN_3 = ?", with A and C
            // bound to parameters 1 and 2 after the type at 0.
            if (notationType == null || notationType.Length == 0)
                return 0;

            using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
            {
                string keyText = String.Empty;
                for (int i = 1; i <= keys.Length; i++)
                {
                    if (keys[i - 1] != null && keys[i - 1].ToString() != String.Empty)
                        keyText += " and LINK_COLUMN_" + i.ToString() + " = ?";
                }

                // With no usable key, the method returns 0 without running any query.
                if (keyText.Length == 0)
                    return 0;

                sql.Prepare("NOTATION_LINK", "select NOTATION_ID from NOTATIONS.NOTATION_LINK where LINK_TYPE = ? " + keyText + " order by NOTATION_ID");
                sql.Parameters[0] = notationType;
                int paramIndex = 1;
                // This loop must apply the same null-or-empty test as the clause builder, so that
                // each placeholder receives its key in order.
                for (int i = 0; i < keys.Length; i++)
                {
                    if (keys[i] != null && keys[i].ToString() != String.Empty)
                        sql.Parameters[paramIndex++] = keys[i];
                }
                sql.Execute("NOTATION_LINK");
                // The result counts matching link rows, not distinct notations.
                return sql.Tables["NOTATION_LINK"].Rows.Count;
            }
        }

        /// <summary>
        /// Returns the number of attachments for this document of the type specified.
        /// </summary>
        public static int GetAttachmentCount(string attachmentType, params object[] keys)
        {
            // Only null keys are skipped here. Unlike GetNotationCount, an empty string counts as
            // a key and is bound. With no non-null key, 0 is returned before the type is checked
            // or any query runs.
            int count = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i] != null)
                    count++;
            }
            if (count == 0)
            {
                return 0;
            }

            if (attachmentType == null || attachmentType.Length == 0)
                return 0;

            using (GeneralQuery sql = new GeneralQuery("BRIDEVEL"))
            {
                string keyText = " OWNER_ENTITY_SITE_ID = ? and OWNER_ID = ? ";

                sql.Prepare("ATTACHMENT", "select ATTACHMENT_NO from ATTACHMENTS.ATTACHMENT where  " + keyText + " order by ATTACHMENT_NO");
                // One key means an owner valid for all sites ("ALL"); two keys mean site and
                // owner. This counts non-null keys and binds them in order. Three or more keys
                // leave the parameters unset.
                object[] nonNullKeys = keys.Where(k => k != null).ToArray();
                if (count == 1)
                {
                    sql.Parameters[0] = "ALL";
                    sql.Parameters[1] = nonNullKeys[0];
                }
                else if (count == 2)
                {
                    sql.Parameters[0] = nonNullKeys[0];
                    sql.Parameters[1] = nonNullKeys[1];
                }

                sql.Execute("ATTACHMENT");
                return sql.Tables["ATTACHMENT"].Rows.Count;
            }
        }


        /// <summary>
        /// Example: with a LogFilePath value of D:\Logs, app.log gives D:\Logs\app.log. The name
        /// comes back bare only when every source in the parameterless overload, including the
        /// current directory, gives nothing.
        /// </summary>
        public static string GetLogPath(string logFileName)
        {
            string logPath = GetLogPath();
            if (logPath != null && logPath.Length > 0)
                return Path.Combine(logPath, logFileName);
            else
                return logFileName;
        }

        /// <summary>
        /// Tries the LogFilePath, LocalPath and InstallPath values under the Bridevel key in that
        /// order, each expanded by GetRegistryPath, then the process's current directory. The local
        /// logPath hides the static field of the same name, so this method neither reads nor
        /// changes the file that WriteLogEntry writes to.
        /// </summary>
        public static string GetLogPath()
        {
            string logPath = string.Empty;
            if (logPath == null || logPath.Length == 0)
                logPath = GetRegistryLogFilePath("Bridevel");
            if (logPath == null || logPath.Length == 0)
                logPath = GetRegistryLocalPath("Bridevel");
            if (logPath == null || logPath.Length == 0)
                logPath = GetRegistryInstallPath("Bridevel");
            if (logPath == null || logPath.Length == 0)
                logPath = Directory.GetCurrentDirectory();

            return logPath;
        }

        /// <summary>
        /// Both fields are set only by the static constructor: logError turns WriteLogEntry on, and
        /// logPath is the file it appends to.
        /// </summary>
        static bool logError;
        static string logPath;
        /// <summary>
        /// When logging was turned on at start-up, appends one entry per call: a dashed separator
        /// line, the local time with the full type name of errorClass, and then the exception
        /// chain. UserException, and any exception whose full type name is
        /// Bridevel.Windows.Forms.AppException, are never logged. Failures inside the try,
        /// including a null errorClass, are swallowed.
        /// </summary>
        public static void WriteLogEntry(object errorClass, Exception exception)
        {
            if (exception == null)
                return;

            string fullName = exception.GetType().FullName;
            if (exception is UserException || fullName == "Bridevel.Windows.Forms.AppException")
                return;

            StreamWriter errorLogger = null;
            try
            {
                if (logError && logPath != null && logPath.Length > 0)
                {
                    // The StreamWriter opens in append mode and creates the file if it is missing.
                    // The finally flushes and closes it even when writing stops partway.
                    errorLogger = new StreamWriter(logPath, true);

                    string message = "--------------------------------------------";
                    errorLogger.WriteLine(message);
                    message = DateTime.Now + " ------> " + errorClass.GetType().FullName;
                    errorLogger.WriteLine(message);
                    WriteLogEntryHelper(errorLogger, exception);
                }
            }
            catch
            {
                // do nothing
            }
            finally
            {
                if (errorLogger != null)
                {
                    errorLogger.Flush();
                    errorLogger.Close();
                }
            }
        }

        /// <summary>
        /// Writes the type and message, then the stack trace, then recurses into InnerException, so
        /// the chain is logged outermost first. An exception that was never thrown has a null
        /// StackTrace; reading its Length then throws, and the catch in WriteLogEntry ends the
        /// entry at that point.
        /// </summary>
        protected static void WriteLogEntryHelper(StreamWriter errorLogger, Exception exception)
        {
            if (exception == null)
                return;

            errorLogger.WriteLine("{0}: {1}", exception.GetType(), exception.Message);
            if (exception.StackTrace.Length > 0)
                errorLogger.WriteLine(exception.StackTrace);

            if (exception.InnerException != null)
                WriteLogEntryHelper(errorLogger, exception.InnerException);
        }

        /// <summary>
        /// The BRIDEVEL test ignores letter case. For any other type, an empty instanceType throws
        /// IndexOutOfRangeException at instanceType[0]. The created object is cast to
        /// IGeneralQuery, so an object of another type throws InvalidCastException.
        /// </summary>
        public static IGeneralQuery GetGeneralQueryObject(string instanceType, string instanceName)
        {
            // BRIDEVEL maps to "AlviRio.*"; other types are inserted title-cased, for
            // example "Bridevel.Vfin.Shared.GeneralQuery".
            return (IGeneralQuery)Dbms.CreateObject(
                (instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : "Bridevel." + Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + ".Shared") + ".GeneralQuery",
                instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + "Shared",
                instanceType.ToUpper(),
                new object[] { instanceName });
        }

        /// <summary>
        /// Uses the same naming scheme as GetGeneralQueryObject with the class name Site: for
        /// example Bridevel.Vmfg.Shared.Site in VmfgShared, or AlviRio.Site for BRIDEVEL.
        /// </summary>
        public static IBusinessDocument GetSiteObject(string instanceType, string instanceName)
        {
            return (IBusinessDocument)Dbms.CreateObject(
                (instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : "Bridevel." + Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + ".Shared") + ".Site",
                instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + "Shared",
                instanceType.ToUpper(),
                new object[] { instanceName });
        }

        /// <summary>
        /// Same scheme with the class name Entity, cast to IBusinessDocument.
        /// </summary>
        public static IBusinessDocument GetEntityObject(string instanceType, string instanceName)
        {
            return (IBusinessDocument)Dbms.CreateObject(
                (instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : "Bridevel." + Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + ".Shared") + ".Entity",
                instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + "Shared",
                instanceType.ToUpper(),
                new object[] { instanceName });
        }

        /// <summary>
        /// Same scheme with the class name Setting, cast to ISetting.
        /// </summary>
        public static ISetting GetSettingObject(string instanceType, string instanceName)
        {
            return (ISetting)Dbms.CreateObject(
                (instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : "Bridevel." + Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + ".Shared") + ".Setting",
                instanceType.ToUpper() == "BRIDEVEL" ? "AlviRio" : Char.ToUpper(instanceType[0]) + instanceType.Substring(1).ToLower() + "Shared",
                instanceType.ToUpper(),
                new object[] { instanceName });
        }

        /// <summary>
        /// Starts from a new, writable NumberFormatInfo. Settings this class does not touch, such
        /// as percent and NaN symbols, keep their culture-independent defaults.
        /// </summary>
        public static NumberFormatInfo CreateNumberFormatInfo(int decimalDigits, string decimalSeparator, string groupSeparator, int[] groupSizes, int negativePattern, int positivePattern, string currencySymbol)
        {
            NumberFormatInfo numberFormatInfo = new NumberFormatInfo();
            SetNumberFormatInfo(numberFormatInfo, decimalDigits, decimalSeparator, groupSeparator, groupSizes, negativePattern, positivePattern, currencySymbol);
            return numberFormatInfo;
        }

        public static void SetNumberFormatInfo(NumberFormatInfo numberFormatInfo, int decimalDigits, string decimalSeparator, string groupSeparator, int groupSize, int negativePattern, int positivePattern, string currencySymbol)
        {
            // Wraps the single size in a one-element array. Example: a size of 3 with a comma
            // separator prints 1234567 as 1,234,567.
            int[] groupSizes = new int[1];
            groupSizes[0] = groupSize;
            SetNumberFormatInfo(numberFormatInfo, decimalDigits, decimalSeparator, groupSeparator, groupSizes, negativePattern, positivePattern, currencySymbol);
        }

        public static void SetNumberFormatInfo(NumberFormatInfo numberFormatInfo, int decimalDigits, string decimalSeparator, string groupSeparator, int[] groupSizes, int negativePattern, int positivePattern, string currencySymbol)
        {
            if (numberFormatInfo == null)
                throw new ArgumentException("Cannot be null", "numberFormatInfo");

            // Currency and number formats get the same digits, separators, group sizes and
            // negative pattern. positivePattern applies to currency only, since plain numbers have
            // no positive-pattern setting. The setters check ranges: NumberNegativePattern accepts
            // only 0 to 4, so a value such as 8, valid for currency, throws
            // ArgumentOutOfRangeException after the currency fields are already set. A read-only
            // instance, such as CultureInfo.InvariantCulture.NumberFormat, throws
            // InvalidOperationException at the first setter.
            numberFormatInfo.CurrencyDecimalDigits = decimalDigits;
            numberFormatInfo.CurrencyDecimalSeparator = decimalSeparator;
            numberFormatInfo.CurrencyGroupSeparator = groupSeparator;
            numberFormatInfo.CurrencyGroupSizes = groupSizes;
            numberFormatInfo.CurrencyNegativePattern = negativePattern;
            numberFormatInfo.CurrencyPositivePattern = positivePattern;
            numberFormatInfo.CurrencySymbol = currencySymbol;

            numberFormatInfo.NumberDecimalDigits = decimalDigits;
            numberFormatInfo.NumberDecimalSeparator = decimalSeparator;
            numberFormatInfo.NumberGroupSeparator = groupSeparator;
            numberFormatInfo.NumberGroupSizes = groupSizes;
            numberFormatInfo.NumberNegativePattern = negativePattern;
        }


        /// <summary>
        /// Reads the VMFG_DIRECTORY setting from the given instance's VMFG.SETTINGS. If no row
        /// comes back or the value is blank, it falls back to the InstallDirectory value of a
        /// configuration registry key, expanded by GetRegistryPath, which may itself be empty.
        /// Query errors propagate unchanged after the finally disposes the query.
        /// </summary>
        public static string GetVmfgExePathAPI(string dbInstanceName)
        {
            string SETTING_NAME = "VMFG_DIRECTORY";
            string setting = null;
            GeneralQuery sql = null;
            try
            {
                sql = new GeneralQuery(dbInstanceName);
                sql.Prepare("VMFG_EXE_PATH", "select SETTING_VALUE from VMFG.SETTINGS where NAME = ?");
                sql.Parameters[0] = SETTING_NAME;
                sql.Execute("VMFG_EXE_PATH");
                if (sql.Tables["VMFG_EXE_PATH"].Rows.Count > 0)
                {
                    setting = sql.Row.ToString("SETTING_VALUE");
                }

                if (sql.Tables["VMFG_EXE_PATH"].Rows.Count <= 0 || (String.IsNullOrWhiteSpace(setting)))
                {
                    setting = GetRegistryPath(@"VISUAL Manufacturing\Configuration", "InstallDirectory");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (sql != null)
                    sql.Dispose();
            }
            return setting;
        }

        /// <summary>
        /// Reports whether single sign-on is on for a VMFG database. dbName may be a database name
        /// or an instance name. Each VMFG DATASOURCE is split at '/', and when it has exactly two
        /// parts and the second equals dbName, that row's INSTANCE_NAME is used; otherwise dbName
        /// is used as given. Example: DATASOURCE srv/MFG with dbName MFG selects that row.
        /// </summary>
        public static bool GetVmfgSingleSignOnFlag(string dbName)
        {
            string dbInstanceName;
            bool vmfgSingleSignOnFlag = false;

            bool ssoIsNotAvailable = false;

            GeneralQuery sql = null;

            using (GeneralQuery appSql = new GeneralQuery("BRIDEVEL"))
            {
                appSql.Prepare("INSTANCE", "select DATASOURCE, INSTANCE_NAME from BRIDEVEL.DATABASE_INSTANCE " +
                    "where INSTANCE_TYPE = 'VMFG'");
                appSql.Execute("INSTANCE");

                dbInstanceName = dbName; //Validate that dbName is an actual instance name

                foreach (DataRow instanceRow in appSql.Tables["INSTANCE"].Rows)
                {
                    string[] dataSourcePart = instanceRow.ToString("DATASOURCE").Split('/');
                    if ((dataSourcePart.Length == 2 ? dataSourcePart[1] : String.Empty) == dbName)
                    {
                        dbInstanceName = instanceRow.ToString("INSTANCE_NAME");
                        break;
                    }
                }

            }


            // Version gate: when CompareDataspaceVersions of the stored DBVERSION against 7.0.0
            // returns zero or less, the method returns false without reading SSO_ENABLED. If
            // APPLICATION_GLOBAL has no row, the gate stays open.
            try
            {
                sql = new GeneralQuery(dbInstanceName);
                sql.Prepare("DBVERSION", "select DBVERSION from VMFG.APPLICATION_GLOBAL");
                sql.Execute("DBVERSION");
                if (sql.Tables["DBVERSION"].Rows.Count > 0)
                {
                    ssoIsNotAvailable = Bridevel.Data.Dbms.CompareDataspaceVersions(sql.Row.ToString("DBVERSION"), "7.0.0") <= 0;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (sql != null)
                    sql.Dispose();
            }

            if (ssoIsNotAvailable)
            {
                return false;
            }


            // Only the exact value Y turns single sign-on on; no row, or any other value, gives
            // false. Each step uses its own GeneralQuery, disposed in its own finally before the
            // next one opens.
            try
            {
                sql = new GeneralQuery(dbInstanceName);
                sql.Prepare("SSO", @"select SSO_ENABLED from VMFG.APPLICATION_GLOBAL");
                sql.Execute("SSO");

                if (sql.Tables["SSO"].Rows.Count > 0)
                {
                    vmfgSingleSignOnFlag = sql.Row.ToString("SSO_ENABLED") == "Y";
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (sql != null)
                    sql.Dispose();
            }
            return vmfgSingleSignOnFlag;

        }

        /// <summary>
        /// Finds the VMFG executable directory by trying four sources in order: EXE_PATH on the
        /// instance's DATABASE_INSTANCE row; the per-user setting named user ID plus
        /// ":VMFG_EXE_PATH", when a user ID is given; the global VMFG_EXE_PATH setting; and the
        /// InstallDirectory registry value. The first non-blank value wins, and null means every
        /// source was blank.
        /// </summary>
        public static string GetVmfgExePath(string vmfgInstanceName, string databaseUserID)
        {
            string locationExePath = null;
            // The group name from Dbms is preferred; when it is blank,
            // BusinessObject.LoginInstanceGroup is used.
            string instanceGroup = String.IsNullOrWhiteSpace(Bridevel.Data.Dbms.GetInstanceGroupName()) ?
                                         BusinessObject.LoginInstanceGroup : Bridevel.Data.Dbms.GetInstanceGroupName();

            // Instances outside the "_default" group are addressed as "group:BRIDEVEL".
            string bridevelInstanceName = (String.IsNullOrWhiteSpace(instanceGroup) || instanceGroup == "_default") ? "BRIDEVEL" : instanceGroup + ":BRIDEVEL";
            string[] splitVmfgInstanceName = vmfgInstanceName.Split(':');
            // The instance name is the part after the last colon, cut at the first semicolon.
            // Example: grp:MFG;opt gives MFG, and a plain MFG stays MFG.
            string dbInstanceName = splitVmfgInstanceName[splitVmfgInstanceName.Length - 1].Split(';')[0];

            // Records whether this method opened the BRIDEVEL instance itself, so the finally
            // block closes only an instance it opened and leaves a caller's connection open.
            bool instanceOpenStatus = true;
            if (!Dbms.InstanceIsOpen(bridevelInstanceName))
            {
                instanceOpenStatus = false;
            }

            GeneralQuery sql = null;
            try
            {
                if (!instanceOpenStatus)
                {
                    string databaseName, datasource, provider, providerType, encryptionKey;
                    Bridevel.Data.Instance.GetDatabaseInfo(bridevelInstanceName, out databaseName, out datasource, out provider, out providerType, out encryptionKey);
                    // If the BRIDEVEL instance was not open, its connection details are looked up
                    // and it is opened locally for this call.
                    Dbms.OpenLocal(bridevelInstanceName, providerType, encryptionKey);
                }

                sql = new GeneralQuery(bridevelInstanceName);

                sql.Prepare("DATABASE_INSTANCE", "select EXE_PATH from BRIDEVEL.DATABASE_INSTANCE where INSTANCE_NAME = ?");
                sql.Parameters[0] = dbInstanceName;
                sql.Execute("DATABASE_INSTANCE");
                if (sql.Tables["DATABASE_INSTANCE"].Rows.Count > 0)
                {
                    locationExePath = sql.Row.ToString("EXE_PATH");
                    if (!String.IsNullOrWhiteSpace(locationExePath))
                    {
                        return locationExePath;
                    }
                }

                if (!String.IsNullOrWhiteSpace(databaseUserID))
                {
                    sql = new GeneralQuery(bridevelInstanceName);

                    sql.Prepare("VMFG_EXE_PATH_SETTING", "select SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = ?");
                    sql.Parameters[0] = databaseUserID + ":VMFG_EXE_PATH";
                    sql.Execute("VMFG_EXE_PATH_SETTING");
                    if (sql.Tables["VMFG_EXE_PATH_SETTING"].Rows.Count > 0)
                    {
                        locationExePath = sql.Row.ToString("SETTING_VALUE");
                        if (!String.IsNullOrWhiteSpace(locationExePath))
                        {
                            return locationExePath;
                        }
                    }
                }

                sql = new GeneralQuery(bridevelInstanceName);
                sql.Prepare("VMFG_EXE_PATH_SETTING", "select SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = ?");
                sql.Parameters[0] = "VMFG_EXE_PATH";
                sql.Execute("VMFG_EXE_PATH_SETTING");
                if (sql.Tables["VMFG_EXE_PATH_SETTING"].Rows.Count > 0)
                {
                    locationExePath = sql.Row.ToString("SETTING_VALUE");
                    if (!String.IsNullOrWhiteSpace(locationExePath))
                    {
                        return locationExePath;
                    }
                }

                locationExePath = GetRegistryPath(@"VISUAL Manufacturing\Configuration", "InstallDirectory");
                if (!String.IsNullOrWhiteSpace(locationExePath))
                {
                    return locationExePath;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // A return from inside the try still runs this block, so an instance opened by
                // this call is closed on every path, including exceptions.
                if (!instanceOpenStatus && Dbms.InstanceIsOpen(bridevelInstanceName))
                {
                    Dbms.Close(bridevelInstanceName);
                    instanceOpenStatus = false;
                }

                if (sql != null)
                    sql.Dispose();
            }


            return null;
        }

        /// <summary>
        /// Loads a helper type by reflection from the VmfgSharedForms assembly and calls its static
        /// GetPreferencesSetting with a section, key, instance and user. Exceptions thrown inside
        /// the invoked method arrive wrapped in TargetInvocationException. Only a setting of Y or T
        /// lets the task check run; any other value, or none, returns false. Whatever was read is
        /// handed back through taskTrayIconSetting.
        /// </summary>
        public static bool TaskWaitingForVMUser(string dbInstanceName, string userName, ref bool taskWaiting,
                                                ref int taskCount, ref string taskTrayIconSetting)
        {
            GeneralQuery sql = null;
            // taskWaiting is reset first, so every false return leaves it false. taskCount is
            // written only when pending tasks exist; otherwise it keeps the caller's value.
            taskWaiting = false;
            try
            {
                Type helperType =
                    (Dbms.LoadAssembly("VmfgSharedForms")).GetType("Bridevel.Vmfg.Shared.Forms.Helpers");
                taskTrayIconSetting = string.Empty;

                object taskTrayIconSettingObj = helperType.GetMethod("GetPreferencesSetting")
                                                          .Invoke(null, new object[] {"Visual Mfg", "TaskTrayIcon", dbInstanceName, userName});
                if (!String.IsNullOrWhiteSpace(taskTrayIconSettingObj.ToString()))
                {
                    taskTrayIconSetting = taskTrayIconSettingObj.ToString();
                }

                if (taskTrayIconSetting.Length > 0)
                {
                    if (taskTrayIconSetting != "Y" && taskTrayIconSetting != "T")
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // check for waiting tasks
                sql = new GeneralQuery(dbInstanceName);
                // Pending tasks are the rows with STATUS P for this user. Their row count becomes
                // taskCount, and the return value equals taskWaiting.
                sql.Prepare("TASK_CHECK", "SELECT STATUS FROM VMFG.TASK WHERE USER_ID = ? AND STATUS = 'P'");
                sql.Parameters[0] = userName;
                sql.Execute("TASK_CHECK");
                if (sql.Tables["TASK_CHECK"].Rows.Count > 0)
                {
                    taskCount = sql.Tables["TASK_CHECK"].Rows.Count;
                    taskWaiting = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (sql != null)
                    sql.Dispose();
            }
            return taskWaiting;
        }

        /// <summary>
        /// Returns true when GetDatabaseInfo gives a non-empty database name for the BRIDEVEL
        /// instance.
        /// </summary>
        public static bool BridevelDatabaseExists()
        {
            string databaseName = "";
            string datasource = "";
            string provider = "";
            string providerType = "";
            string encryptionKey = "";

            Bridevel.Data.Instance.GetDatabaseInfo("BRIDEVEL", out databaseName, out datasource, out provider, out providerType, out encryptionKey);
            return (databaseName != string.Empty);
        }

        /// <summary>
        /// Returns an empty string both when the connection opens and when the string does not
        /// contain Excel (a case-sensitive check); otherwise it returns the error message. Setting
        /// ConnectionString is inside the try, so a malformed string is reported the same way as a
        /// failed open. The using block disposes the connection, closing it after a successful
        /// open.
        /// </summary>
        public static string TestExcelConnection(string connectionString)
        {
            if (!connectionString.Contains("Excel")) { return string.Empty; }
            using (System.Data.OleDb.OleDbConnection oleDbConnection = new System.Data.OleDb.OleDbConnection())
            {
                try
                {
                    oleDbConnection.ConnectionString = connectionString;
                    oleDbConnection.Open();
                }
                catch (Exception exception)
                {
                    return exception.Message;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// returns the basic form of o, which will either be a string by itself,
        /// broken out into either column and value, analysis code and value, 
        /// reference column and value, comparison operator along with a column and
        /// value, etc.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static object ConvertStringToObject(string str)
        {
            // Returns str unchanged, typed as object; a null argument gives null.
            object o = new object();

            o = str;

            return o;
        }


        /// <summary>
        /// returns the DateTime corresponding to the begin date code passed in.
        /// any empty string is treated as no date.
        /// </summary>
        /// <param name="beginDateCode"></param>
        /// <returns></returns>
        public static DateTime ConvertCodeToDate(string beginDateCode)
        {
            // A code is a prefix plus an optional signed whole-number offset: $CD counts days from
            // today, $FD days from the first of this month, $LD days from the last of this month,
            // and $CY years from today. Examples: $CD-7 is a week ago and $CY1 is the same day
            // next year. An empty code or an unknown prefix gives DateTime.MinValue, and a null
            // code throws NullReferenceException. Results use local time and carry no time of day.
            DateTime tempDate = DateTime.MinValue;
            if (beginDateCode.Length == 0)
            {
                return tempDate;
            }

            // offset from today
            if (beginDateCode.StartsWith("$CD") == true)
            {
                tempDate = DateTime.Today;
                // Replace removes every occurrence of the prefix, and Convert.ToInt32 parses the
                // rest, so $CD+3 gives an offset of 3. A non-numeric remainder throws
                // FormatException.
                string offset = beginDateCode.Replace("$CD", "");
                if (offset.Length > 0)
                    tempDate = tempDate.AddDays(Convert.ToInt32(offset));
            }
            // offset from first of current month
            else if (beginDateCode.StartsWith("$FD") == true)
            {
                tempDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                string offset = beginDateCode.Replace("$FD", "");
                if (offset.Length > 0)
                    tempDate = tempDate.AddDays(Convert.ToInt32(offset));
            }
            // offset from last of current month
            else if (beginDateCode.StartsWith("$LD") == true)
            {
                DateTime today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // The last day is the first of the month plus one month minus one day, which gives
                // 28 to 31 as the month requires.
                tempDate = today.AddMonths(1).AddDays(-1);
                string offset = beginDateCode.Replace("$LD", "");
                if (offset.Length > 0)
                    tempDate = tempDate.AddDays(Convert.ToInt32(offset));
            }
            // offset from today in years
            else if (beginDateCode.StartsWith("$CY") == true)
            {
                // AddYears keeps the month and day, except that 29 February becomes 28 February
                // when the target year is not a leap year.
                tempDate = DateTime.Today;
                string offset = beginDateCode.Replace("$CY", "");
                if (offset.Length > 0)
                    tempDate = tempDate.AddYears(Convert.ToInt32(offset));
            }

            return tempDate;
        }
    }
}
