/*
 * Static helpers that work against a VMFG database instance: they read license and other values
 * from VMFG.SETTINGS, decode feature bits and user counts from license strings, look up part,
 * unit-conversion and account-period data, and launch VMAKEBOD.exe, VFAVGCST.exe and
 * VmfgExchange.exe with argument strings built from comma-separated fields or switches. The
 * database lookups open a GeneralQuery, Prepare a named statement, set positional parameters,
 * Execute, and read the table of that name, and many of them turn exceptions into an empty or
 * false result. Executable folders are found through a chain of fallbacks, the last of which is
 * the Database.config file read by GetDatabaseInfo. PerformAverageCosting keeps the executable
 * path in a static cache. It reports through the VMFGNET_AVGCOSTING setting, which also serves as
 * its completion handshake with the costing executable. Version-dependent queries compare
 * ApplGlobal.DataspaceVersion against fixed version strings.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using System.Globalization;
using System.Xml;
using System.IO;
using CommonMethods = AlviRio.Helpers;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
    internal partial class Helpers
    {
        #region public members

        /// <summary>
        /// These fields are public, static and mutable. redactStr is spliced over the password when
        /// PerformAverageCosting logs the arguments of a failed VFAVGCST.exe start, so changing it
        /// changes the stored error text.
        /// </summary>
        public static char redactChar = 'X';
        public static string redactStr = "XXXXXXXXXX";

        /// <summary>
        /// Loads the application global record from VMFG and sets the entity ID 
        /// of the site of the DataRow in the ApplGlobal object passed.
        /// </summary>
        /// <param name="dataRow"></param>
        /// <param name="databaseInstanceName"></param>
        /// <param name="applGlobal"></param>
        /// <returns></returns>
        public static void LoadApplicationGlobal(Bridevel.Data.DataRow dataRow, string databaseInstanceName, ApplGlobal applGlobal)
        {
            // Stays empty unless one of the lookups below finds a value. An empty result is still
            // written to applGlobal.EntityID.
            string entityID = "";

            if (dataRow.Table.Columns.Contains("SITE:ENTITY_ID"))
            {
                entityID = dataRow.ToString("SITE:ENTITY_ID");
            }
            // Checked after SITE:ENTITY_ID, so when a row has both columns the VMFG:SITE:ENTITY_ID
            // value replaces the first. If it yields an empty string, the Site fallback below
            // still runs.
            if (dataRow.Table.Columns.Contains("VMFG:SITE:ENTITY_ID"))
            {
                entityID = dataRow.ToString("VMFG:SITE:ENTITY_ID");
            }
            // The Site record is loaded only when the row's own columns gave no entity ID and
            // SITE_ID has a value. If the Site has no row, the entity ID stays empty.
            if ((entityID.Length == 0)
            && (dataRow.IsNotNull("SITE_ID") == true))
            {
                using (Site site = new Site(databaseInstanceName))
                {
                    site.Load(dataRow.ToString("SITE_ID"));
                    if (site.Row != null)
                    {
                        entityID = site.Row.ToString("ENTITY_ID");
                    }
                }
            }
            // EntityID is assigned only after Load returns, so whatever Load sets, the value found
            // here is the one left on applGlobal.
            applGlobal.Load();
            applGlobal.EntityID = entityID;  // Values are stored in the ApplGlobal object.
            return;
        }




        /// <summary>
        /// Calls VMAKEBOD.exe
        /// </summary>
        /// <param name="dbInstanceName">Name of the instance used in Database.config</param>
        /// <param name="bodNoun">Required.</param>
        /// <param name="bodID">Required.</param>
        /// <param name="bodAction">Required. Add, Replace or Delete</param>
        /// <param name="keyValues">At least one</param>
        /// <returns>True normally. False only if a problem occurs before makebod can be called. 
        /// A true return does not imply that makebod succeeded. See log files</returns>
        public static bool CreateBod(string dbInstanceName, string bodNoun, string bodID, string bodAction, params object[] keyValues)
        {
            // An empty keyValues array is the only early exit. At least one key value is required
            // because it fills the first data field after the action code.
            if (keyValues.Length == 0) return false;
            string vmfgInstallPath = string.Empty;

            string provider = "";
            string driver = "";
            string dataSource = "";
            string user = "";
            string password = "";
            // Only provider is used from this call. A non-empty provider for the instance named by
            // QualifiedInstanceName means the configured-path lookup is tried before the API
            // lookup.
            Bridevel.Data.Instance.GetDatabaseInfo(BusinessObject.QualifiedInstanceName("BRIDEVEL"), out provider, out driver, out dataSource, out user, out password);

            if (provider != string.Empty)
            {
                try
                {
                    // If the configured-path lookup throws, the API lookup is used instead. An
                    // exception from the API lookup itself is not caught here and reaches the
                    // caller.
                    vmfgInstallPath = AlviRio.Helpers.GetVmfgExePath(dbInstanceName, null);
                }
                catch (Exception)
                {
                    vmfgInstallPath = AlviRio.Helpers.GetVmfgExePathAPI(dbInstanceName);
                }
            }
            else{vmfgInstallPath = AlviRio.Helpers.GetVmfgExePathAPI(dbInstanceName);}

            // Last resort when both lookups give nothing: VMAKEBOD.exe is then expected beside the
            // assembly that contains this code.
            if (vmfgInstallPath == null || vmfgInstallPath == string.Empty)
            {
                vmfgInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            string vmfgCommandLine = null;
            // The credential prefix is added only when the database name, user ID and password are
            // all non-empty. Otherwise vmfgCommandLine stays null, concatenates as an empty
            // string, and the argument holds just the BOD fields.
            Bridevel.Data.Instance instance = Dbms.GetInstanceInfo(dbInstanceName);
            if ((instance != null)
                && (instance.DataSourceDatabaseName.Length > 0)
                && (instance.UserID.Length > 0)
                && (instance.Password.Length > 0))
            {
                vmfgCommandLine = " " + instance.DataSourceDatabaseName
                    + "," + instance.UserID
                    + "," + instance.Password
                    + ",";
            }

            // Maps the action words to single-letter codes: Add to I, Replace to U, Delete to D.
            // Any other value, including other capitalisations, passes through unchanged. Only the
            // D code makes this method wait for the process below.
            if (bodAction == "Add") bodAction = "I";
            if (bodAction == "Replace") bodAction = "U";
            if (bodAction == "Delete") bodAction = "D";

            Process p;
            string command = System.IO.Path.Combine(vmfgInstallPath, "VMAKEBOD.exe");

            string price = string.Empty;
            string owner = string.Empty;
            string organization = string.Empty;
            string filename = string.Empty;
            string notes = string.Empty;
            // Key values are positional: 0 price, 1 owner, 2 organization, 3 filename, 4 notes,
            // and anything past index 4 is ignored. Each element is cast to string, so a
            // non-string element throws InvalidCastException here, before any process starts; null
            // elements concatenate as empty fields.
            if (keyValues.Length > 0) price = (string)keyValues[0];
            if (keyValues.Length > 1) owner = (string)keyValues[1];
            if (keyValues.Length > 2) organization = (string)keyValues[2];
            if (keyValues.Length > 3) filename = (string)keyValues[3];
            if (keyValues.Length > 4) notes = (string)keyValues[4];
            // Builds 16 comma-separated fields: noun, ID, an empty field, the action, the five key
            // values and seven trailing empty fields. Example: noun PART, ID X1, action Add and
            // one key value 10, with no credentials, give PART,X1,,I,10 followed by eleven more
            // commas.
            string arguments = bodNoun + ","
                + bodID + ","
                + string.Empty + ","
                + bodAction + ","
                + price + ","
                + owner + ","
                + organization + ","
                + filename + ","
                + notes + ","
                + string.Empty + "," //Optional Reference Counter
                + string.Empty + "," //Optional Reference-Value
                + string.Empty + "," //Optional Parameter Name
                + string.Empty + "," //Optional Parameter-Value
                + string.Empty + "," //Optional Expression
                + string.Empty + "," //Optional Expression-Element-Name
                + string.Empty;

            // The credential prefix and the BOD fields are wrapped in one pair of double quotes,
            // so the process receives them as a single argument.
            string args = "\"" + vmfgCommandLine + arguments + "\"";
            p = new Process();
            p.StartInfo.FileName = command;
            p.StartInfo.Arguments = args;
            try
            {
                // Only deletes are waited on; for other actions the method returns while
                // VMAKEBOD.exe may still be running. Any exception from Start or WaitForExit is
                // discarded, and true is returned either way.
                p.Start();
                if (bodAction == "D") 
                    p.WaitForExit();
                
            }
            catch (Exception) 
            {
            }
            finally
            {
                // Dispose releases this object's handle to the process. It does not stop a process
                // that is still running.
                if (p != null)p.Dispose();
            }

            return true;
        }


        /// <summary>
        /// Runs VFAVGCST.exe for one transaction and confirms completion by a handshake: a random
        /// host ID passed on the command line must afterwards appear as the VMFGNET_AVGCOSTING
        /// setting value. Returns an empty string when average costing is not in use, when the
        /// transaction ID is not positive, or when the handshake matches. Otherwise it returns a
        /// formatted message that is also written to that setting.
        /// </summary>
        public static string PerformAverageCosting(ApplGlobal applGlobal, int transactionID, string instanceName)
        {
            // These result codes choose the message at the cleanup label. NOERROR falls to the
            // default case and yields an empty description.
            const int NOERROR = 1;
            const int UNABLETORUNEXECONFIGERROR = 0;
            const int UNABLETORUNEXESTARTERROR = -1;
            const int AVGCOSTINGNOTCOMPLETE = -2;
            const int APPLGLOBALERROR = -3;
            const int EXENOTFOUND = -4;
            string errorDescription = "";
            string exeStartExceptionMessage = "";
            string hostGuidValue = "";
            string hostIDLocal = "";
            string vmfgInstalPath = "";
            string arguments = "";

            string vmfgCommandLine = null;
            Bridevel.Data.Instance instance = Dbms.GetInstanceInfo(instanceName);

            // A null applGlobal skips all work and goes straight to cleanup with APPLGLOBALERROR;
            // ExtractMessage is then constructed with that null applGlobal.
            int calculateAverageCostErrorCode = NOERROR;
            if (applGlobal == null)
                calculateAverageCostErrorCode = APPLGLOBALERROR;
            else
            {
                // These two early returns bypass cleanup, so they neither format a message nor
                // write the VMFGNET_AVGCOSTING setting.
                if (applGlobal.CostingMethod != "V")
                    return string.Empty;   // Not using Average Costing, so we are okay.
                if (transactionID <= 0)
                    return string.Empty;    // No transaction row specified. Cannot update Average Cost from Null.

                //Lets get a copy of the VMFG install path
                if (avgCostCommand == null)
                {
                    // Path resolution and the file checks run only while the static avgCostCommand
                    // is unset; once it is assigned, every later call in the process reuses it.
                    // The sources are tried in order: configured path, API, then the
                    // vmfg_directory attribute from Database.config through GetDatabaseInfo.
                    // Exceptions from each are ignored.
                    try
                    {
                        vmfgInstalPath = AlviRio.Helpers.GetVmfgExePath(instanceName, null);
                    }
                    catch { }
                    //Either no provider was set or the provider setting is not for this instance name , try API
                    if (vmfgInstalPath == null || vmfgInstalPath.Length == 0)
                    {
                        try
                        {
                            vmfgInstalPath = AlviRio.Helpers.GetVmfgExePathAPI(instanceName);
                        }
                        catch { }
                    }
                    if (vmfgInstalPath == null || vmfgInstalPath.Length == 0)
                    {
                        string prov = "";
                        string driver = "";
                        string dataSource = "";
                        string user = "";
                        string password = "";
                        bool exits = false;
                        try
                        {
                            GetDatabaseInfo(instanceName, out prov, out driver, out dataSource, out user, out password, out vmfgInstalPath, out exits);
                        }
                        catch { }
                    }
                    //If by chance everything failed
                    if (vmfgInstalPath.Length == 0)
                    {
                        calculateAverageCostErrorCode = UNABLETORUNEXECONFIGERROR;
                        goto cleanup;
                    }

                    // A path that resolved but is not an existing directory is reported the same
                    // way as no path at all, with the folder-not-found message.
                    if (!Directory.Exists(vmfgInstalPath))
                    {
                        calculateAverageCostErrorCode = UNABLETORUNEXECONFIGERROR;
                        goto cleanup;
                    }
                    // avgCostCommand is assigned before File.Exists is checked. Once it is
                    // non-null, later calls skip this whole block, including that check.
                    avgCostCommand = System.IO.Path.Combine(vmfgInstalPath, "VFAVGCST.exe");
                    if (!File.Exists(avgCostCommand))
                    {
                        calculateAverageCostErrorCode = EXENOTFOUND;
                        goto cleanup;
                    }
                }
                // Switch-style credentials (-D database, -U user, -P password) are added only when
                // all three are non-empty. The redaction at cleanup looks for the -P and -O
                // markers built here.
                if ((instance != null)
                    && (instance.DataSourceDatabaseName.Length > 0)
                    && (instance.UserID.Length > 0)
                    && (instance.Password.Length > 0))
                {
                    vmfgCommandLine = "-D" + instance.DataSourceDatabaseName
                        + " -U" + instance.UserID
                        + " -P" + instance.Password;
                }

                hostIDLocal = string.Empty;
                // Builds a one-time host ID from 10 random bytes, each written in decimal with no
                // separator, so it is 10 to 30 digits long; for example, bytes 7, 200 and 15
                // contribute 720015. It identifies this run in the handshake check below.
                byte[] b = new byte[10];
                System.Security.Cryptography.RNGCryptoServiceProvider p = new RNGCryptoServiceProvider();
                p.GetBytes(b);
                for (int i = 0; i < 10; i++)
                {
                    hostIDLocal += Convert.ToString(b[i]);
                }

                // Example: with no credentials and transactionID 42, the arguments are a space,
                // then -O42~, then the host ID. The tilde separates the transaction ID from the
                // host ID.
                arguments = vmfgCommandLine
                    + " -O" + Convert.ToString(transactionID) + "~" + hostIDLocal;
                Process p2 = new Process();
                p2.StartInfo.FileName = avgCostCommand;  //Lets use what we now know is the right path
                p2.StartInfo.Arguments = arguments;
                p2.EnableRaisingEvents = true;
                try
                {
                    p2.Start();
                }
                catch (Exception e)
                {
                    // The start failure's message is kept for the error text. The arguments logged
                    // with it are redacted at cleanup.
                    exeStartExceptionMessage = e.Message;
                    calculateAverageCostErrorCode = UNABLETORUNEXESTARTERROR;
                    goto cleanup;
                }

                //Run it and wait. The only thing checked afterwards is whether the host id is in the setting,
                //it does not explicitly rely on the exe running to completion.
                p2.WaitForExit();
                // Close frees the process resources after exit. The exit code is not read, so
                // success is judged only by the setting check below.
                p2.Close();

                try
                {
                    using (GeneralQuery g = new GeneralQuery(instanceName))
                    {
                        // The executable is expected to write the host ID it received into this
                        // setting. A missing row, a different value and any query failure all
                        // count as AVGCOSTINGNOTCOMPLETE, and that message shows both the expected
                        // and the found value.
                        g.Prepare("SETTING", "select SETTING_VALUE from VMFG.SETTINGS where NAME = 'VMFGNET_AVGCOSTING'");
                        g.Execute("SETTING");
                        if (g.Tables["SETTING"].Rows.Count == 0)
                        {
                            calculateAverageCostErrorCode = AVGCOSTINGNOTCOMPLETE;
                            goto cleanup;
                        }
                        hostGuidValue = g.Tables["SETTING"].Rows[0]["SETTING_VALUE"].ToString();
                    }
                    if (hostGuidValue != hostIDLocal)
                    {
                        calculateAverageCostErrorCode = AVGCOSTINGNOTCOMPLETE;
                    }
                }
                catch
                {
                    calculateAverageCostErrorCode = AVGCOSTINGNOTCOMPLETE;
                }
            }
        
        // Reached by goto on every failure and by fall-through on success. Each code selects one
        // message resource, formatted with the values that explain it.
        cleanup:
            ExtractMessage _message = new ExtractMessage(applGlobal);
            switch (calculateAverageCostErrorCode)
            {
                case UNABLETORUNEXECONFIGERROR:
                    errorDescription = _message.FormatMessage("ReceiptAvgCostExeFolderNotFound", vmfgInstalPath);
                    break;
                case UNABLETORUNEXESTARTERROR:
                    // Redaction keeps the text up to and including the three characters of " -P",
                    // inserts redactStr, and resumes at " -O". Example: -Ddb -Uu -Psecret -O42~123
                    // becomes -Ddb -Uu -PXXXXXXXXXX -O42~123. Without credentials there is no "
                    // -P", so the arguments are logged unchanged.
                    string loggedArguments = arguments;
                    int passwordStart = arguments.IndexOf(" -P");
                    int passwordEnd = arguments.LastIndexOf(" -O");
                    if (passwordStart >= 0 && passwordEnd > passwordStart)
                        loggedArguments = arguments.Substring(0, passwordStart + 3) + redactStr + arguments.Substring(passwordEnd);
                    errorDescription = _message.FormatMessage("ReceiptAvgCostExeLoadFailure", avgCostCommand, loggedArguments, exeStartExceptionMessage);
                    break;
                case AVGCOSTINGNOTCOMPLETE:
                    errorDescription = _message.FormatMessage("ReceiptAvgCostExeFailure", hostIDLocal, hostGuidValue);
                    break;
                case APPLGLOBALERROR:
                    errorDescription = _message.FormatMessage("ReceiptAvgCostApplGlobalError");
                    break;
                case EXENOTFOUND:
                    errorDescription = _message.FormatMessage("ReceiptAvgCostExeFileNotFound", avgCostCommand);
                    break;
                default:
                    errorDescription = "";
                    break;
            }
            // A non-empty description is stored in VMFGNET_AVGCOSTING, overwriting the handshake
            // value, and returned rather than thrown. Callers must test for a non-empty string to
            // detect failure.
            if (errorDescription.Length > 0)
            {
                Dbms.SetSetting(instanceName, "VMFGNET_AVGCOSTING", errorDescription);
                //So there was an error do not raise an exception return an error message and let BOD know
                return errorDescription;
            }
            else
            {
                return errorDescription;  //return an empty string
                          
            }
        }

        
        /// <summary>
        /// Tests feature bit 0x0002 of the VMFG license. Passing null makes
        /// CheckLicenseFeatureFlags read the license itself.
        /// </summary>
        public static bool IsSeldaDexInstalled(string databaseInstanceName)
        {
            return CheckLicenseFeatureFlags(databaseInstanceName, null, 0x0002);
        }

        /// <summary>
        /// Reports licensed when the VFIN_LICENSE setting exists with a non-empty value; the
        /// value's contents are not examined. Any query exception yields false, and the query is
        /// disposed in finally.
        /// </summary>
        public static bool IsGlobalFinancialsInstalled(string databaseInstanceName)
        {
            bool installed = false;
            GeneralQuery _query = new GeneralQuery(databaseInstanceName);
            try
            {
                _query.Prepare("LICENSES", "select NAME, SETTING_VALUE from VMFG.SETTINGS where NAME = 'VFIN_LICENSE'");
                _query.Execute("LICENSES");
                if (_query.Tables["LICENSES"].Rows.Count > 0)
                {
                    if (_query.Tables["LICENSES"].Rows[0]["SETTING_VALUE"].ToString().Length > 0)
                    {
                        installed = true;
                    }
                }
            }
            catch (Exception)
            {
                installed = false;
            }
            finally
            {
                if (_query != null) _query.Dispose();
            }
            return installed;
        }

        /// <summary>
        /// Fetches the license first and then requires bit 0x0200. If the license is empty,
        /// CheckLicenseFeatureFlags queries it a second time before returning false.
        /// </summary>
        public static bool IsStandardFinancialsInstalled(string databaseInstanceName)
        {
            string license = Bridevel.Vmfg.Shared.Helpers.GetLicense(databaseInstanceName);
            return CheckLicenseFeatureFlags(databaseInstanceName, license, 0x0200);
        }

        /// <summary>
        /// Same pattern as the standard financials check, but for bit 0x0040.
        /// </summary>
        public static bool IsProjectInstalled(string databaseInstanceName)
        {
            string license = Bridevel.Vmfg.Shared.Helpers.GetLicense(databaseInstanceName);
            return CheckLicenseFeatureFlags(databaseInstanceName, license, 0x0040);
        }

        /// <summary>
        /// Mirrors IsGlobalFinancialsInstalled for the VTA_LICENSE setting, which is queried with a
        /// Unicode string literal.
        /// </summary>
        public static bool IsVTAInstalled(string databaseInstanceName)
        {
            bool installed = false;
            GeneralQuery _query = new GeneralQuery(databaseInstanceName);
            try
            {
                _query.Prepare("LICENSES", "select NAME, SETTING_VALUE from VMFG.SETTINGS where NAME = N'VTA_LICENSE'");
                _query.Execute("LICENSES");
                if (_query.Tables["LICENSES"].Rows.Count > 0)
                {
                    if (_query.Tables["LICENSES"].Rows[0]["SETTING_VALUE"].ToString().Length > 0)
                    {
                        installed = true;
                    }
                }
            }
            catch (Exception)
            {
                installed = false;
            }
            finally
            {
                if (_query != null)_query.Dispose();
            }
            return installed;
        }


        /// <summary>
        /// Checks to see if the document has any pending updates in the row buffer.
        /// </summary>
        /// <param name="parentRow"></param>
        /// <returns></returns>
        public static bool DocumentIsModifed(Bridevel.Data.DataRow parentRow)
        {
            // A null row counts as unmodified. Otherwise the parent row's own new-or-modified
            // state is checked first. After that, every child relation of its table is checked
            // through ChildDocumentIsModifed, starting at relation index 0 with nothing yet found.
            if (parentRow == null) return false;
            if (parentRow.IsNewOrModified) return true;

            System.Data.DataRelationCollection childRows = parentRow.Table.ChildRelations;

            if (ChildDocumentIsModifed(0, 0, childRows)) return true;
            return false;
        }


        #endregion public members


        #region private members

        /// <summary>
        /// Cached full path of VFAVGCST.exe, shared by every PerformAverageCosting call in the
        /// process. It stays null until the first path resolution reaches its assignment.
        /// </summary>
        private static string avgCostCommand = null;

        /// <summary>
        /// Recursive scan over childRows from index numberOfChildRows. passed carries the found
        /// flag forward, so once any row is new, modified or deleted, the next call returns true at
        /// once. Each relation checks every row of its child table, then recurses into that table's
        /// own child relations before moving to the next index. Example: with relations A and B and
        /// a modified row in A, passed is set and the call for index 1 returns true without reading
        /// B. Reaching the end of the collection with no hit returns false.
        /// </summary>
        public static bool ChildDocumentIsModifed(int passed, int numberOfChildRows, System.Data.DataRelationCollection childRows)
        {
            // passed indicates return as soon as you get a value greater than zero.
            const int MODIFIED = 1;

            if (passed == MODIFIED) return true;
            if (numberOfChildRows == childRows.Count) return false;

            System.Data.DataRelation childRow = childRows[numberOfChildRows];
            foreach (Bridevel.Data.DataRow row in childRow.ChildTable.Rows)
            {
                if (row.IsNewOrModified
                || row.IsDeleted)
                {
                    passed = MODIFIED;
                }
            }
            if (childRow.ChildTable.ChildRelations.Count > 0
            && ChildDocumentIsModifed(passed, 0, childRow.ChildTable.ChildRelations) == true)
            {
                passed = MODIFIED;
            }
            return ChildDocumentIsModifed(passed, (numberOfChildRows + 1), childRows);
        }

        /// <summary>
        /// Get BOD definition metadata based on the key.
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <param name="bodNoun"></param>
        /// <param name="bodID"></param>
        /// <returns></returns>
        public static Bridevel.DataLogic.SeldaDexNounInfo GetVmfgNounInfo(string databaseInstanceName, string bodNoun, string bodID)
        {
            GeneralQuery _query = new GeneralQuery(databaseInstanceName);
            try
            {
                _query.Prepare("SOA_NOUN", "select NAME, SOR, SYNC_IO, PROCESS_IO from VMFG.SOA_NOUN where ID = ?");

                _query.Parameters[0] = bodID;
                _query.Execute("SOA_NOUN");
                if (_query.Tables["SOA_NOUN"].Rows.Count > 0)
                {
                    bool standaloneReceiver = _query.Row.ToString("SOR") == "Y";
                    bool processSender = _query.Row.ToString("PROCESS_IO") == "O";
                    bool synchronousSender = standaloneReceiver && _query.Row.ToString("SYNC_IO") == "O" ? true : false;
                    bool standaloneSender = processSender | synchronousSender;

                    return new Bridevel.DataLogic.SeldaDexNounInfo(_query.Row.ToString("NAME"), bodID, standaloneReceiver,
                        synchronousSender, processSender, standaloneSender);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (_query != null) _query.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Gets the VMFG licencse. 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <returns></returns>
        public static string GetLicense(string databaseInstanceName)
        {
            // Returns SETTING_VALUE of the first VMFG_LICENSE row; returning from inside the loop
            // still runs the finally that disposes the query. No row, or any exception, gives an
            // empty string, which CheckLicenseFeatureFlags treats as no license.
            GeneralQuery _query = new GeneralQuery(databaseInstanceName);
            try
            {
                _query.Prepare("LICENSES", "select NAME, SETTING_VALUE from VMFG.SETTINGS where NAME = 'VMFG_LICENSE'");
                _query.Execute("LICENSES");
                foreach (Bridevel.Data.DataRow row in _query.Tables["LICENSES"].Rows)
                {
                    return row.ToString("SETTING_VALUE");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (_query != null) _query.Dispose();
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the VTA licencse
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <returns></returns>
        public static string GetVTALicense(string databaseInstanceName)
        {
            return GetSetting(databaseInstanceName, "VTA_LICENSE");
        }

        /// <summary>
        /// Gets the VMFG Wedge Barcode licencse. 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <returns></returns>
        public static string GetWedgeBarcodeLicense(string databaseInstanceName)
        {
            return GetSetting(databaseInstanceName, "WDGE_LICENSE");
        }

        /// <summary>
        /// Gets the VMFG BTS Labor licencse. 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <returns></returns>
        public static string GetBTSLaborLicense(string databaseInstanceName)
        {
            return GetSetting(databaseInstanceName, "BTSL_LICENSE");
        }

        /// <summary>
        /// Gets the VMFG BTS Material licencse. 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <returns></returns>
        public static string GetBTSMaterialLicense(string databaseInstanceName)
        {
            return GetSetting(databaseInstanceName, "BTSM_LICENSE");
        }

        /// <summary>
        /// Gets any setting. 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetSetting(string databaseInstanceName, string name)
        {
            // General form of GetLicense, with the setting name bound as a parameter, and the
            // first matching row wins. A missing setting and a query failure both return an empty
            // string, so callers cannot tell them apart.
            GeneralQuery _query = new GeneralQuery(databaseInstanceName);
            try
            {
                _query.Prepare("SETTINGS", "select NAME, SETTING_VALUE from VMFG.SETTINGS where NAME = ?");
                _query.Parameters[0] = name;

                _query.Execute("SETTINGS");
                foreach (Bridevel.Data.DataRow row in _query.Tables["SETTINGS"].Rows)
                {
                    return row.ToString("SETTING_VALUE");
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (_query != null) _query.Dispose();
            }
            return string.Empty;
        }

        public static bool CheckLicenseFeatureFlags(string databaseInstanceName, string licenseNumber, uint flagPattern)
        {
            // Defaults to the all-bits test.
            return CheckLicenseFeatureFlags(databaseInstanceName, licenseNumber, flagPattern, false);
        }

        public static bool CheckLicenseFeatureFlags(string databaseInstanceName, string licenseNumber,
                                                    uint flagPattern, bool exclusive)
        {
            // A null or empty license is read from the database. If it is still empty, or
            // ExtractFlags throws, the answer is false.
            if (licenseNumber == null || licenseNumber.Length == 0)
            {
                licenseNumber = GetLicense(databaseInstanceName);
            }
            if (licenseNumber != null && licenseNumber.Length > 0)
            {
                try
                {
                    uint f = ExtractFlags(licenseNumber);

                    // exclusive true accepts any bit of flagPattern; false requires every bit.
                    // Example: flags 0x00020040 with pattern 0x0240 fail the all-bits test,
                    // because only 0x0040 is present, but pass the any-bit test.
                    if (exclusive)
                        return (f & flagPattern) != 0;
                    else
                        return (f & flagPattern) == flagPattern;
                }
                catch
                {
                }
            }
            return false;
        }

        internal static uint ExtractFlags(string licenseNumber)
        {
            uint flags = 0;
            // Only 29-, 34- and 39-character licenses carry flags. Any other length returns 0,
            // which fails every non-zero pattern.
            if (licenseNumber.Length != 29
                && licenseNumber.Length != 34
                && licenseNumber.Length != 39) return 0;
            // Reads eight hex digits, indices 5 to 8 and then 10 to 13 (index 9 is skipped), most
            // significant first, into a 32-bit value. Digits 0-9 and uppercase A-F map to 0-15.
            // Example: 0002 at indices 5 to 8 and 0040 at 10 to 13 give 0x00020040.
            for (int i = 5; i < 9; i++)
            {
                byte nib = (byte)(licenseNumber[i] <= '9'
                              ? licenseNumber[i] - '0'
                              : (licenseNumber[i] - 'A' + 10));
                flags = (flags * 0x10) + nib;
            }
            for (int i = 10; i < 14; i++)
            {
                byte nib = (byte)(licenseNumber[i] <= '9'
                              ? licenseNumber[i] - '0'
                              : (licenseNumber[i] - 'A' + 10));
                flags = (flags * 0x10) + nib;
            }

            return flags;
        }

        /// <summary>
        /// The position and base of the user count depend on the license length. 28 characters:
        /// three decimal digits at index 14. 29 or 34: two hex digits at index 2. 39: three hex
        /// digits at index 36. 44: three hex digits at index 41. Other lengths parse the default
        /// key 0, and a key that fails to parse yields 0. Example: a 34-character license with 1F
        /// at indices 2 and 3 gives 31.
        /// </summary>
        public static int GetLicenseUserCount(string licenseNumber)
        {
            int len = licenseNumber.Length;
            string key = "0";
            int count = 0;
            if (len == 28)
            {
                key = licenseNumber.Substring(14, 3);
            }
            if (len == 29 || len == 34)
            {
                key = licenseNumber.Substring(2, 2);
            }
            if (len == 39)
            {
                key = licenseNumber.Substring(36, 3);
            }
            if (len == 44)
            {
                key = licenseNumber.Substring(41, 3);
            }
            if (len == 28)
            {
                int.TryParse(key, out count);
            }
            else
            {
                int.TryParse(key, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out count);
            }
            return count;
        }

        /// <summary>
        /// Launches VmfgExchange.exe to push the rows of dataTable, identifying each row by the
        /// values of primaryKeyColNames. Returns false when the dataspace is older than 9.0.0 or
        /// the executable cannot be found. Otherwise it returns true, including when synchronizing
        /// is true or the launch conditions do not hold. Launched processes are not waited on.
        /// </summary>
        internal static bool DirectExchangeVmfgToVta(object synchronizing, string vmfgInstanceName,
                               string command, string exchangeDocID, Bridevel.Data.DataTable dataTable,
                               params string[] primaryKeyColNames)
        {
            ApplGlobal appl = new ApplGlobal(vmfgInstanceName);
            appl.Find();
            if (Dbms.CompareDataspaceVersions(appl.DataspaceVersion, "9.0.0") < 0)
            {
                // VmfgExchange no longer supports old mapping tables. 
                return false;
            }

            // Check for synchronization. Exit if set. Otherwie attempt to export changes.
            if (synchronizing == null || (bool)synchronizing == false)
            {
                #region Start of VTA Direct Exchange code

                // Determine the login group.
                string loginGroup = "";
                // The login group is resolved in order. First comes the text before the first
                // colon of the instance name, used only when the colon is not at position 0. Then
                // comes the instance group name, then the login instance group.
                if (vmfgInstanceName.IndexOf(":") > 0)
                {
                    loginGroup = vmfgInstanceName.Substring(0, vmfgInstanceName.IndexOf(":"));
                }
                if (string.IsNullOrWhiteSpace(loginGroup))
                {
                    loginGroup = Bridevel.Data.Dbms.GetInstanceGroupName();
                }
                if (string.IsNullOrWhiteSpace(loginGroup))
                {
                    loginGroup = Bridevel.BusinessLogic.BusinessObject.LoginInstanceGroup;
                }

                // Discover directory of VMFG executables
                string vmfgInstallPath = "";
                // The install path comes from the VMFG_NET_EXE_PATH setting and is empty when that
                // setting is absent. It feeds both the provider lookup and the second place
                // searched for the executable.
                using (GeneralQuery _query = new GeneralQuery(vmfgInstanceName))
                {
                    _query.Prepare("SETTINGS", "select NAME, SETTING_VALUE from VMFG.SETTINGS where NAME = N'VMFG_NET_EXE_PATH'");
                    _query.Execute("SETTINGS");
                    vmfgInstallPath = _query.Tables["SETTINGS"].Rows.Count > 0 ? _query.Tables["SETTINGS"].Rows[0]["SETTING_VALUE"].ToString() : string.Empty;
                }

                bool ESBIsInstalled = false;
                string provider;
                string driver;
                string dataSource;
                string user;
                string password;
                Bridevel.Data.Instance.GetDatabaseInfo(
                    string.IsNullOrWhiteSpace(loginGroup) ? "BRIDEVEL" : loginGroup + ":BRIDEVEL",
                    vmfgInstallPath, out provider, out driver, out dataSource, out user, out password);
                // ESBIsInstalled is true when a non-blank provider is configured for the fixed
                // instance name qualified by the login group. The exchange runs only when that
                // holds, VTA is licensed and dataTable has rows.
                ESBIsInstalled = !string.IsNullOrWhiteSpace(provider);
                if (IsVTAInstalled(vmfgInstanceName)
                    && ESBIsInstalled == true
                    && dataTable.Rows.Count > 0)
                {
                    string args = "";
                    // Anything after a semicolon is dropped from the instance name, and a name
                    // with no colon is prefixed with the login group. The result is the first
                    // argument passed to the executable.
                    vmfgInstanceName = vmfgInstanceName.Split(new char[] { ';' })[0];
                    string vmfgDispatchLoginName = vmfgInstanceName; if (vmfgInstanceName.IndexOf(":") < 0) vmfgDispatchLoginName = string.IsNullOrWhiteSpace(loginGroup) ? vmfgInstanceName : loginGroup + ":" + vmfgInstanceName;

                    // Locate the utility VmfgExchage.exe.
                    string exchangeUtilFilename = System.IO.Path.Combine(AlviRio.Helpers.GetStartupDirectory(), "VmfgExchange.exe");
                    // Searched in order: the startup directory, the VMFG_NET_EXE_PATH folder, then
                    // a fixed module folder. The first file that exists is used.
                    if (System.IO.File.Exists(exchangeUtilFilename) == false)
                    {
                        // Exe is probably in VMFG Net program path.
                        exchangeUtilFilename = System.IO.Path.Combine(vmfgInstallPath, "VmfgExchange.exe");
                        if (System.IO.File.Exists(exchangeUtilFilename) == false)
                        {
                            // As a last resort, check for the executable in the module folder.
                            exchangeUtilFilename = System.IO.Path.Combine(@"c:\VISUAL Development\Common\Files", "VmfgExchange.exe");
                            if (System.IO.File.Exists(exchangeUtilFilename) == false)
                            {
                                return false;
                            }
                        }
                    }

                    System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
                    processInfo.FileName = exchangeUtilFilename;
                    // The working directory is set to the executable's own folder.
                    processInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(exchangeUtilFilename);
                    processInfo.CreateNoWindow = true;

                    int lastRow = dataTable.Rows.Count - 1;
                    for (int i = 0; i <= lastRow; i++)
                    {
                        // Main data is the DataRow from the VMFG-ERP instance causing the Exchange.
                        // Creates a command string to add a join record to ___ mapping table.
                        Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)dataTable.Rows[i];

                        string primaryKeyStr = "";
                        // Joins the row's key values with commas inside single quotes. Example:
                        // key columns PART_ID and SITE with values A1 and S give a leading space
                        // followed by 'A1,S'. With no key columns the string stays empty and no
                        // key is appended.
                        for (int n = primaryKeyColNames.Length - 1, nn = 0; nn <= n; nn++)
                        {
                            string primaryKeyColName = primaryKeyColNames[nn];
                            if (nn == 0)
                            {
                                primaryKeyStr = " '";
                            }
                            primaryKeyStr += dataRow[primaryKeyColName];
                            if (nn == n)
                            {
                                primaryKeyStr = primaryKeyStr + "'";
                            }
                            else
                            {
                                primaryKeyStr = primaryKeyStr + ",";
                            }
                        }

                        // The leading space is stripped before QuoteArgument and put back
                        // afterwards. A key with no whitespace or double quotes passes through
                        // unchanged; one containing a space, such as 'A 1,S', is wrapped in double
                        // quotes so it stays a single argument.
                        if (primaryKeyStr.Length > 0)
                        {
                            primaryKeyStr = " " + QuoteArgument(primaryKeyStr.Substring(1));
                        }

                        // Each row adds the command, exchangeDocID and its key to the pending
                        // argument text.
                        args = args + " " + command + " " + exchangeDocID + primaryKeyStr;

                        // The pending text is flushed when i is a multiple of 50 or the last row
                        // is reached, so the first launch carries only row 0 and later launches
                        // carry up to 50 rows. Example: 120 rows launch at i 0, 50, 100 and 119,
                        // carrying 1, 50, 50 and 19 rows.
                        if ((i % 50 == 0) || (i == lastRow))
                        {
                            // Call exchange utility.
                            processInfo.Arguments = vmfgDispatchLoginName + args;
                            System.Diagnostics.Process.Start(processInfo);
                            args = "";
                        }
                    }
                }

                #endregion
            }

            return true;
        }

        internal static decimal GetConversionFactor(string databaseInstanceName, string partID, string usageUM, string stockUM)
        {
            decimal defaultFactor = 1.0m;
            // Any empty input gives the neutral factor 1, and so does a missing conversion row.
            // The row matched converts from usageUM to stockUM for this part only.
            if (partID.Length == 0) return defaultFactor;
            if (usageUM.Length == 0) return defaultFactor;
            if (stockUM.Length == 0) return defaultFactor;

            string sql = "SELECT CONVERSION_FACTOR from VMFG.PART_UNITS_CONV where " +
                " PART_ID = ? AND FROM_UM = ? AND TO_UM = ?";
            using (GeneralQuery g = new GeneralQuery(databaseInstanceName))
            {
                g.Prepare("CONVERSION_FACTOR", sql);
                g.Parameters[0] = partID;
                g.Parameters[1] = usageUM;
                g.Parameters[2] = stockUM;
                g.Execute("CONVERSION_FACTOR");
                if (g.Tables["CONVERSION_FACTOR"].Rows.Count > 0)
                {
                    return Convert.ToDecimal(g.Tables["CONVERSION_FACTOR"].Rows[0]["CONVERSION_FACTOR"]);
                }
            }
            return defaultFactor;
        }


        /// <summary>
        /// Checks if the id was generate from GUID and the auto-numbering features in VTA. 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal static bool IsAutoNumberID(string id)
        {
            // An empty ID counts as auto-numbered, as does any ID enclosed in angle brackets.
            // Example: <NEW> and <> return true; P100 returns false.
            if (id.Length == 0) return true;
            return id.StartsWith("<") && id.EndsWith(">");
        }

        /// <summary>
        /// Encloses a command line argument in double quotes when it contains whitespace or quotes,
        /// escaping it so that it is passed to the started process as a single argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Follows the standard Windows command-line parsing rules. A non-empty value with no
            // whitespace or double quotes is returned as is; an empty value becomes a pair of
            // quotes.
            if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0) return value;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are counted and held back. Before a quote they are doubled and one
                // more backslash escapes the quote; before any other character they are emitted
                // unchanged. Example: x"y becomes "x\"y" with the outer quotes added.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote. Example: x
            // y\ becomes "x y\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }


        /// <summary>
        /// Returns the requested columns from the join of part and part_site over the primary key.
        /// </summary>
        /// <param name="vmfgInstanceName"></param>
        /// <param name="partID"></param>
        /// <param name="siteID"></param>
        /// <param name="additionalColumns"></param>
        /// <returns></returns>
        internal static Bridevel.Data.DataRow GetPartSiteSettings(string vmfgInstanceName, string partID, string siteID, params string[] additionalColumns)
        {
            // Additional columns become a list with a leading comma; for example, A and B give
            // ,A,B, and no columns give an empty string. partList keeps this plain form for the
            // part-only query.
            string list = additionalColumns.Length == 0 ? "" : ",";
            for (int i = 0; i < additionalColumns.Length; i++)
            {
                if (i > 0) list = list + ",";
                list = list + additionalColumns[i];
            }
            string partList = list;
            //append site specific PROCESS_TYPE and BID_RATE_CATEGORY_ID to any additional columns
            ApplGlobal appl = new ApplGlobal(vmfgInstanceName);
            appl.Find();
            // From dataspace 9.0.0, PROCESS_TYPE and BID_RATE_CATEGORY_ID are added. The site
            // query takes site values with a part fallback; the part query takes part values.
            if (Bridevel.Data.Dbms.CompareDataspaceVersions(appl.DataspaceVersion, "9.0.0") >= 0)
            {
                list += " ,ISNULL(ps.PROCESS_TYPE,p.PROCESS_TYPE) AS PROCESS_TYPE, ISNULL(ps.BID_RATE_CATEGORY_ID,p.BID_RATE_CATEGORY_ID) AS BID_RATE_CATEGORY_ID ";
                partList += " ,p.PROCESS_TYPE, p.BID_RATE_CATEGORY_ID ";
            }
            Bridevel.Data.DataRow result = null;
            string sql = "select PLANNING_LEADTIME,ORDER_POLICY,ORDER_POINT,SAFETY_STOCK_QTY,FIXED_ORDER_QTY," +
                "DAYS_OF_SUPPLY,MAXIMUM_ORDER_QTY,PRODUCT_CODE,FABRICATED,PURCHASED,STOCKED,DETAIL_ONLY," +
                "DEMAND_HISTORY,TOOL_OR_FIXTURE,INSPECTION_REQD,PREF_VENDOR_ID,MRP_REQUIRED,MRP_EXCEPTIONS," +
                "AUTO_BACKFLUSH,PLANNER_USER_ID,BUYER_USER_ID,ABC_CODE,ANNUAL_USAGE_QTY,INVENTORY_LOCKED," +
                "MAT_GL_ACCT_ID,LAB_GL_ACCT_ID,BUR_GL_ACCT_ID,SER_GL_ACCT_ID,QTY_ON_HAND,QTY_AVAILABLE_ISS," +
                "QTY_AVAILABLE_MRP,QTY_ON_ORDER,QTY_IN_DEMAND,USER_1,USER_2,USER_3,USER_4,USER_5,USER_6,USER_7," +
                "USER_8,USER_9,USER_10,MRP_EXCEPTION_INFO,MULTIPLE_ORDER_QTY,UDF_LAYOUT_ID,TARIFF_CODE,TARIFF_TYPE," +
                "ORIG_COUNTRY_ID,VAT_CODE,DEMAND_FENCE_1,DEMAND_FENCE_2,CONSUMABLE,STATUS,USE_SUPPLY_BEF_LT,QTY_COMMITTED,intrastat_exempt," +
                "MINIMUM_LEADTIME,LEADTIME_BUFFER,EMERGENCY_STOCKPCT,REPLENISH_LEVEL,MIN_BATCH_SIZE,EFF_DATE_PRICE," +
                "YELLOW_STOCKPCT,ORDER_UP_TO_QTY,LAST_IMPLODE_DATE,STATUS_EFF_DATE " +
                partList + " from VMFG.PART p where ID = ?";
            // Each column takes the PART_SITE value and falls back to the PART value when that is
            // null. This query also returns MINIMUM_ORDER_QTY, MRO_CLASS, BUFFER_PROFILE_ID,
            // ADU_HORIZON, ASR_LEADTIME and ONHAND_ALERT_RED_PCT, which the part-only query does
            // not, so the columns present depend on which query answered.
            string psql = " select  ISNULL(ps.PLANNING_LEADTIME,p.PLANNING_LEADTIME) AS PLANNING_LEADTIME,"
                    + "  ISNULL(ps.ORDER_POLICY,p.ORDER_POLICY) AS ORDER_POLICY, "
                    + "ISNULL(ps.ORDER_POINT,p.ORDER_POINT) AS ORDER_POINT, "
                    + "ISNULL(ps.SAFETY_STOCK_QTY,p.SAFETY_STOCK_QTY) AS SAFETY_STOCK_QTY, "
                    + "ISNULL(ps.FIXED_ORDER_QTY,p.FIXED_ORDER_QTY) AS FIXED_ORDER_QTY, "
                    + "ISNULL(ps.DAYS_OF_SUPPLY,p.DAYS_OF_SUPPLY) AS DAYS_OF_SUPPLY, "
                    + "ISNULL(ps.MINIMUM_ORDER_QTY,p.MINIMUM_ORDER_QTY) AS MINIMUM_ORDER_QTY, "
                    + "ISNULL(ps.MAXIMUM_ORDER_QTY,p.MAXIMUM_ORDER_QTY) AS MAXIMUM_ORDER_QTY, "
                    + "ISNULL(ps.PRODUCT_CODE,p.PRODUCT_CODE) AS PRODUCT_CODE, "
                    + "ISNULL(ps.FABRICATED,p.FABRICATED) AS FABRICATED, "
                    + "ISNULL(ps.PURCHASED,p.PURCHASED) AS PURCHASED, "
                    + "ISNULL(ps.STOCKED,p.STOCKED) AS STOCKED, "
                    + "ISNULL(ps.DETAIL_ONLY,p.DETAIL_ONLY) AS DETAIL_ONLY, "
                    + "ISNULL(ps.DEMAND_HISTORY,p.DEMAND_HISTORY) AS DEMAND_HISTORY, "
                    + "ISNULL(ps.TOOL_OR_FIXTURE,p.TOOL_OR_FIXTURE) AS TOOL_OR_FIXTURE, "
                    + "ISNULL(ps.INSPECTION_REQD,p.INSPECTION_REQD) AS INSPECTION_REQD, "
                    + "ISNULL(ps.PREF_VENDOR_ID,p.PREF_VENDOR_ID) AS PREF_VENDOR_ID, "
                    + "ISNULL(ps.MRP_REQUIRED,p.MRP_REQUIRED) AS MRP_REQUIRED, "
                    + "ISNULL(ps.MRP_EXCEPTIONS,p.MRP_EXCEPTIONS) AS MRP_EXCEPTIONS, "
                    + "ISNULL(ps.AUTO_BACKFLUSH,p.AUTO_BACKFLUSH) AS AUTO_BACKFLUSH, "
                    + "ISNULL(ps.PLANNER_USER_ID,p.PLANNER_USER_ID) AS PLANNER_USER_ID, "
                    + "ISNULL(ps.BUYER_USER_ID,p.BUYER_USER_ID) AS BUYER_USER_ID, "
                    + "ISNULL(ps.ABC_CODE,p.ABC_CODE) AS ABC_CODE, "
                    + "ISNULL(ps.ANNUAL_USAGE_QTY,p.ANNUAL_USAGE_QTY) AS ANNUAL_USAGE_QTY, "
                    + "ISNULL(ps.INVENTORY_LOCKED,p.INVENTORY_LOCKED) AS INVENTORY_LOCKED, "
                    + "ISNULL(ps.MAT_GL_ACCT_ID,p.MAT_GL_ACCT_ID) AS MAT_GL_ACCT_ID, "
                    + "ISNULL(ps.LAB_GL_ACCT_ID,p.LAB_GL_ACCT_ID) AS LAB_GL_ACCT_ID, "
                    + "ISNULL(ps.BUR_GL_ACCT_ID,p.BUR_GL_ACCT_ID) AS BUR_GL_ACCT_ID, "
                    + "ISNULL(ps.SER_GL_ACCT_ID,p.SER_GL_ACCT_ID) AS SER_GL_ACCT_ID, "
                    + "ISNULL(ps.QTY_ON_HAND,p.QTY_ON_HAND) AS QTY_ON_HAND, "
                    + "ISNULL(ps.QTY_AVAILABLE_ISS,p.QTY_AVAILABLE_ISS) AS QTY_AVAILABLE_ISS, "
                    + "ISNULL(ps.QTY_AVAILABLE_MRP,p.QTY_AVAILABLE_MRP) AS QTY_AVAILABLE_MRP, "
                    + "ISNULL(ps.QTY_ON_ORDER,p.QTY_ON_ORDER) AS QTY_ON_ORDER, "
                    + "ISNULL(ps.QTY_IN_DEMAND,p.QTY_IN_DEMAND) AS QTY_IN_DEMAND, "
                    + "ISNULL(ps.USER_1,p.USER_1) AS USER_1, "
                    + "ISNULL(ps.USER_2,p.USER_2) AS USER_2, "
                    + "ISNULL(ps.USER_3,p.USER_3) AS USER_3, "
                    + "ISNULL(ps.USER_4,p.USER_4) AS USER_4, "
                    + "ISNULL(ps.USER_5,p.USER_5) AS USER_5, "
                    + "ISNULL(ps.USER_6,p.USER_6) AS USER_6, "
                    + "ISNULL(ps.USER_7,p.USER_7) AS USER_7, "
                    + "ISNULL(ps.USER_8,p.USER_8) AS USER_8, "
                    + "ISNULL(ps.USER_9,p.USER_9) AS USER_9, "
                    + "ISNULL(ps.USER_10,p.USER_10) AS USER_10, "
                    + "ISNULL(ps.MRP_EXCEPTION_INFO,p.MRP_EXCEPTION_INFO) AS MRP_EXCEPTION_INFO, "
                    + "ISNULL(ps.MULTIPLE_ORDER_QTY,p.MULTIPLE_ORDER_QTY) AS MULTIPLE_ORDER_QTY, "
                    + "ISNULL(ps.UDF_LAYOUT_ID,p.UDF_LAYOUT_ID) AS UDF_LAYOUT_ID, "
                    + "ISNULL(ps.TARIFF_CODE,p.TARIFF_CODE) AS TARIFF_CODE, "
                    + "ISNULL(ps.TARIFF_TYPE,p.TARIFF_TYPE) AS TARIFF_TYPE, "
                    + "ISNULL(ps.ORIG_COUNTRY_ID,p.ORIG_COUNTRY_ID) AS ORIG_COUNTRY_ID, "
                    + "ISNULL(ps.VAT_CODE,p.VAT_CODE) AS VAT_CODE, "
                    + "ISNULL(ps.DEMAND_FENCE_1,p.DEMAND_FENCE_1) AS DEMAND_FENCE_1, "
                    + "ISNULL(ps.DEMAND_FENCE_2,p.DEMAND_FENCE_2) AS DEMAND_FENCE_2, "
                    + "ISNULL(ps.CONSUMABLE,p.CONSUMABLE) AS CONSUMABLE, "
                    + "ISNULL(ps.STATUS,p.STATUS) AS STATUS, "
                    + "ISNULL(ps.USE_SUPPLY_BEF_LT,p.USE_SUPPLY_BEF_LT) AS USE_SUPPLY_BEF_LT, "
                    + "ISNULL(ps.QTY_COMMITTED,p.QTY_COMMITTED) AS QTY_COMMITTED, "
                    + "ISNULL(ps.INTRASTAT_EXEMPT,p.INTRASTAT_EXEMPT) AS INTRASTAT_EXEMPT, "
                    + "ISNULL(ps.MINIMUM_LEADTIME,p.MINIMUM_LEADTIME) AS MINIMUM_LEADTIME, "
                    + "ISNULL(ps.LEADTIME_BUFFER,p.LEADTIME_BUFFER) AS LEADTIME_BUFFER, "
                    + "ISNULL(ps.EMERGENCY_STOCKPCT,p.EMERGENCY_STOCKPCT) AS EMERGENCY_STOCKPCT, "
                    + "ISNULL(ps.REPLENISH_LEVEL,p.REPLENISH_LEVEL) AS REPLENISH_LEVEL, "
                    + "ISNULL(ps.MIN_BATCH_SIZE,p.MIN_BATCH_SIZE) AS MIN_BATCH_SIZE, "
                    + "ISNULL(ps.EFF_DATE_PRICE,p.EFF_DATE_PRICE) AS EFF_DATE_PRICE, "
                    + "ISNULL(ps.YELLOW_STOCKPCT,p.YELLOW_STOCKPCT) AS YELLOW_STOCKPCT, "
                    + "ISNULL(ps.ORDER_UP_TO_QTY,p.ORDER_UP_TO_QTY) AS ORDER_UP_TO_QTY, "
                    + "ISNULL(ps.LAST_IMPLODE_DATE,p.LAST_IMPLODE_DATE) AS LAST_IMPLODE_DATE, "
                    + "ISNULL(ps.STATUS_EFF_DATE,p.STATUS_EFF_DATE) AS STATUS_EFF_DATE, "
                    + "ISNULL(ps.MRO_CLASS,p.MRO_CLASS) AS MRO_CLASS, "
                    + "ISNULL(ps.BUFFER_PROFILE_ID,p.BUFFER_PROFILE_ID) AS BUFFER_PROFILE_ID, "
                    + "ISNULL(ps.ADU_HORIZON,p.ADU_HORIZON) AS ADU_HORIZON, "
                    + "ISNULL(ps.ASR_LEADTIME,p.ASR_LEADTIME) AS ASR_LEADTIME, "
                    + "ISNULL(ps.ONHAND_ALERT_RED_PCT,p.ONHAND_ALERT_RED_PCT) AS ONHAND_ALERT_RED_PCT" +
               list + " from VMFG.PART_SITE ps inner join VMFG.PART p on p.ID = ps.PART_ID "
                    + " where ps.PART_ID = ? and ps.SITE_ID = ? ";
            // From dataspace 7.1.0 with a site given, the site query runs first. A part with no
            // PART_SITE row for that site falls through to the part-only query. Older dataspaces
            // use only the part query, and the method returns null when the part does not exist.
            if (Dbms.CompareDataspaceVersions(appl.DataspaceVersion, "7.1.0") >= 0)
            {
                if (siteID.Length > 0)
                {
                    using (GeneralQuery g = new GeneralQuery(vmfgInstanceName))
                    {
                        g.Prepare("PART_SITE", psql);
                        g.Parameters[0] = partID;
                        g.Parameters[1] = siteID;
                        g.Execute("PART_SITE");
                        if (g.Tables["PART_SITE"].Rows.Count > 0)
                        {
                            return (DataRow)g.Tables["PART_SITE"].Rows[0];
                        }
                    }
                }
                using (GeneralQuery g = new GeneralQuery(vmfgInstanceName))
                {
                    g.Prepare("PART", sql);
                    g.Parameters[0] = partID;
                    g.Execute("PART");
                    if (g.Tables["PART"].Rows.Count > 0)
                    {
                        return (DataRow)g.Tables["PART"].Rows[0];
                    }
                }
            }
            else
            {
                using (GeneralQuery g = new GeneralQuery(vmfgInstanceName))
                {
                    g.Prepare("PART", sql);
                    g.Parameters[0] = partID;
                    g.Execute("PART");
                    if (g.Tables["PART"].Rows.Count > 0)
                    {
                        return (DataRow)g.Tables["PART"].Rows[0];
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Returns STATUS of an account period whose BEGIN_DATE to END_DATE range contains
        /// transactionDate, both ends included, or an empty string if there is none. The site
        /// filter applies only from dataspace 7.1.0 and with a non-empty siteID. Otherwise a period
        /// of any site may match, and with several matches the first row returned is used.
        /// </summary>
        internal static string GetAccountPeriodStatus(string vmfgInstanceName, string siteID, DateTime transactionDate)
        {
            ApplGlobal appl = new ApplGlobal(vmfgInstanceName);
            appl.Find();
            string rtn = string.Empty;
            if (Dbms.CompareDataspaceVersions(appl.DataspaceVersion, "7.1.0") >= 0)
            {
                if (siteID.Length > 0)
                {
                    using (GeneralQuery g = new GeneralQuery(vmfgInstanceName))
                    {
                        g.Prepare("ACCOUNT_PERIOD", "select STATUS from VMFG.ACCOUNT_PERIOD "
                                                     + " where ? between BEGIN_DATE and END_DATE and SITE_ID = ?");
                        g.Parameters[0] = transactionDate;
                        g.Parameters[1] = siteID;

                        g.Execute("ACCOUNT_PERIOD");
                        if (g.Tables["ACCOUNT_PERIOD"].Rows.Count > 0)
                        {
                            return g.Tables["ACCOUNT_PERIOD"].Rows[0]["STATUS"].ToString();
                        }
                        return rtn;
                    }
                }
                else
                {
                    using (GeneralQuery g = new GeneralQuery(vmfgInstanceName))
                    {
                        g.Prepare("ACCOUNT_PERIOD", "select STATUS from VMFG.ACCOUNT_PERIOD "
                                                     + " where ? between BEGIN_DATE and END_DATE");
                        g.Parameters[0] = transactionDate;

                        g.Execute("ACCOUNT_PERIOD");
                        if (g.Tables["ACCOUNT_PERIOD"].Rows.Count > 0)
                        {
                            return g.Tables["ACCOUNT_PERIOD"].Rows[0]["STATUS"].ToString();
                        }
                        return rtn;
                    }

                }
            }
            else
            {
                using (GeneralQuery g = new GeneralQuery(vmfgInstanceName))
                {
                    g.Prepare("ACCOUNT_PERIOD", "select STATUS from VMFG.ACCOUNT_PERIOD "
                                                 + " where ? between BEGIN_DATE and END_DATE ");
                    g.Parameters[0] = transactionDate;
                    g.Parameters[0] = transactionDate;

                    g.Execute("ACCOUNT_PERIOD");
                    if (g.Tables["ACCOUNT_PERIOD"].Rows.Count > 0)
                    {
                        return g.Tables["ACCOUNT_PERIOD"].Rows[0]["STATUS"].ToString();
                    }
                }
                return rtn;

            }
        }


        #region VMFG Net historic rounding

        /// <summary>
        /// This routine provides arbitrary rounding which is not supported by the System.Decimal.Round method. 
        /// A starting offset (halfDigit) is added in and then the results are truncated to get the rounded result. 
        /// Truncation is performed by multiplying by a power of 10, truncating and then dividing by the power of 10 again.
        /// A non-zero number that would round to zero returns the smallest value with the requested decimals, keeping its sign.
        /// </summary>
        /// <param name="numToRound">number to round</param>
        /// <param name="nDecimals">number of decimal places to round to</param>
        /// <returns></returns>
        public static decimal VENumberRound(decimal numToRound, int nDecimals)
        {
            // Zero returns at once. halfDigit is half a unit in the last kept place; it is added
            // away from zero before truncation, so halves round away from zero. Example: 2.345
            // with 2 decimals becomes 2.350, scales to 235 after truncation, and gives 2.35;
            // -2.345 gives -2.35.
            if (numToRound == 0) return 0.0m;

            decimal originalNumToRound = numToRound;
            // A negative nDecimals rounds to tens and beyond. Example with -1: 23 plus 5 is 28, 28
            // times 0.1 is 2.8, which truncates to 2 and divides back to 20.
            decimal powerOfTen = (decimal)System.Math.Pow(10, nDecimals);
            decimal halfDigit = 1 / powerOfTen / 2;

            numToRound = numToRound > 0 ? numToRound + halfDigit : numToRound - halfDigit;
            numToRound = (decimal)(System.Math.Truncate(numToRound * powerOfTen) / powerOfTen);

            // Example: 0.001 with 2 decimals becomes 0.006, truncates to 0, and is replaced with
            // 0.01; -0.004 becomes -0.01.
            if (numToRound == 0 && originalNumToRound != 0)
            {
                numToRound = (decimal)System.Math.Pow(0.1, nDecimals);
                if (originalNumToRound < 0) numToRound *= -1.0m;
            }


            return numToRound;
        }

        #endregion


        #endregion private members
        #region This is copied from BRIDEVEL.CORE.CS since its a private method we cant access it here
        /// <summary>
        /// Returns an XmlElement respresenting the indicated instance. 
        /// The XML is loaded from Database.config. 
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="provider"></param>
        /// <param name="driver"></param>
        /// <param name="dataSource"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="vmfgPath"></param>
        /// <param name="exists"></param>
        /// <returns></returns>
        public static XmlElement GetDatabaseInfo(string instanceName, out string provider, out string driver,
            out string dataSource, out string user, out string password, out string vmfgPath, out bool exists)
        {

            XmlElement instanceElem = null;
            XmlElement instanceGroup = null;
            // exists starts true and becomes false only when no matching Instance element is
            // found.
            exists = true;

            // Only the last colon-separated part, cut at the first semicolon, is matched, and only
            // under the _default group; a group prefix in instanceName is not used. Example:
            // GRP:PROD;extra is looked up as PROD in _default.
            string[] instanceNameParts = instanceName.Split(new char[] { ':' });
            string instanceGroupName = "_default";
            string instanceLeaf_Name = instanceNameParts[instanceNameParts.Length - 1];
            instanceLeaf_Name = instanceLeaf_Name.Split(new char[] { ';' })[0];

            XmlDocument dbconfig = new XmlDocument();
            string path = GetDatabaseConfigPath();
            if (File.Exists(path))
            {
                // With XmlResolver set to null, the reader resolves no external resources while
                // loading.
                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(path);
                reader.XmlResolver = null;
                dbconfig.Load(reader);
                reader.Close();
            }
            else
            {
                // A missing file is treated as an empty Configuration element, which leads to a
                // newly built element with exists false and empty attributes. This method never
                // writes the document back to disk.
                dbconfig.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes"" ?><Configuration></Configuration>");
            }
            if (dbconfig.DocumentElement.Name == "Configuration")
            {
                foreach (XmlElement grp in dbconfig.DocumentElement)
                {
                    if (grp.Name == "InstanceGroup")
                    {
                        // Group and instance names are compared case-insensitively. The goto
                        // leaves both loops on a match; the break stops the search after the first
                        // matching group when that group holds no such instance.
                        if (String.Compare(grp.GetAttribute("name"), instanceGroupName, true) == 0)
                        {
                            instanceGroup = grp;
                            foreach (XmlElement inst in grp)
                            {
                                if (inst.Name == "Instance")
                                {
                                    if (String.Compare(inst.GetAttribute("name"), instanceLeaf_Name, true) == 0)
                                    {
                                        instanceElem = inst;
                                        goto gotIt;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
        gotIt:
            if (instanceGroup == null)
            {
                // The group and instance are created only in this in-memory document, so callers
                // still get an element back. exists false tells them no configuration entry was
                // found.
                instanceGroup = dbconfig.CreateElement("InstanceGroup");
                dbconfig.DocumentElement.AppendChild(instanceGroup);
                instanceGroup.SetAttribute("name", instanceGroupName);
            }
            if (instanceElem == null)
            {
                exists = false;
                instanceElem = dbconfig.CreateElement("Instance");
                instanceGroup.AppendChild(instanceElem);
                instanceElem.SetAttribute("name", instanceLeaf_Name);
            }

            // Missing attributes come back as empty strings. Only the part of datasource before
            // the first slash is returned.
            provider = instanceElem.GetAttribute("provider");
            driver = instanceElem.GetAttribute("driver");
            string[] strSplit = instanceElem.GetAttribute("datasource").Split(new char[] { '/' });
            dataSource = strSplit[0];
            user = instanceElem.GetAttribute("user");
            password = instanceElem.GetAttribute("password");
            vmfgPath = instanceElem.GetAttribute("vmfg_directory");

            // A stored password is decrypted before it is returned; an empty one stays empty.
            if (password != string.Empty && password != null)
            { 
                password = Bridevel.Data.Dbms.DecryptString(password);
            }

            return instanceElem;
        }
        /// <summary>
        /// Returns the path to Database.config given a set of application domains
        /// </summary>
        /// <returns></returns>
        public static string GetDatabaseConfigPath()
        {
            // Database.config is expected in the application domain's base directory, not in the
            // current working directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.config");
        }
        #endregion
    }
}
