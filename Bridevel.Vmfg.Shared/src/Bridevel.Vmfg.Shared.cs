/*
 * Starts the VmfgExchange utility to send rows from a VMFG instance on to VTA.
 * DirectExchangeVmfgToVta checks the dataspace version and a synchronizing flag first. It then
 * works out a login group, reads the program path from VMFG.SETTINGS, and checks that VTA is
 * installed and a BRIDEVEL database is configured. Next it locates the executable through
 * GetVmfgExchangeDirectory. It starts the executable in batches, passing the dispatch login name
 * followed by a command, the document ID and a quoted key for each row.
 */
using System;
using System.Data;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using System.Diagnostics;
using System.IO;

namespace Bridevel.Vmfg.Shared
{
    internal partial class Helpers
    {
        #region private members


        /// <summary>
        /// Returns false only when the dataspace is older than 9.0.0 or no executable is found. It
        /// returns true when a set synchronizing flag, a missing VTA or ESB setup, or an empty
        /// table means nothing is launched. A non-null synchronizing value must be a boxed bool,
        /// because it is cast directly.
        /// </summary>
        internal static bool DirectExchangeVmfgToVta(object synchronizing, string vmfgInstanceName,
                               string exchangeDocID, Bridevel.Data.DataTable dataTable, string commandColumnName,
                               params string[] primaryKeyColNames)
        {
            ApplGlobal appl = new ApplGlobal(vmfgInstanceName);
            appl.Find();
            // A negative comparison result means the instance's dataspace version is below 9.0.0.
            if (Bridevel.Data.Dbms.CompareDataspaceVersions(appl.DataspaceVersion, "9.0.0") < 0)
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
                // IndexOf > 0 requires at least one character before the colon, so "GRP:INST"
                // gives "GRP", while ":INST" leaves the group empty.
                if (vmfgInstanceName.IndexOf(":") > 0)
                {
                    loginGroup = vmfgInstanceName.Substring(0, vmfgInstanceName.IndexOf(":"));
                }
                if (string.IsNullOrWhiteSpace(loginGroup))
                {
                    // Falls back to the instance group name, then to the business layer's login
                    // instance group.
                    loginGroup = Bridevel.Data.Dbms.GetInstanceGroupName();
                }
                if (string.IsNullOrWhiteSpace(loginGroup))
                {
                    loginGroup = Bridevel.BusinessLogic.BusinessObject.LoginInstanceGroup;
                }

                // Discover directory of VMFG executables
                string vmfgInstallPath = "";
                using (GeneralQuery _query = new GeneralQuery(vmfgInstanceName))
                {
                    _query.Prepare("SETTINGS", "select NAME, SETTING_VALUE from VMFG.SETTINGS where NAME = N'VMFG_NET_EXE_PATH'");
                    _query.Execute("SETTINGS");
                    // Only the first matching row is read; with no row the path stays empty and
                    // later searches combine against an empty directory.
                    vmfgInstallPath = _query.Tables["SETTINGS"].Rows.Count > 0 ? _query.Tables["SETTINGS"].Rows[0]["SETTING_VALUE"].ToString() : string.Empty;
                }

                bool ESBIsInstalled = false;
                string provider;
                string driver;
                string dataSource;
                string user;
                string password;
                // The BRIDEVEL entry is looked up under the login group when there is one; a
                // non-empty provider is taken to mean the ESB is installed.
                Bridevel.Data.Instance.GetDatabaseInfo(
                    string.IsNullOrWhiteSpace(loginGroup) ? "BRIDEVEL" : loginGroup + ":BRIDEVEL",
                    vmfgInstallPath, out provider, out driver, out dataSource, out user, out password);
                ESBIsInstalled = !string.IsNullOrWhiteSpace(provider);
                if  (IsVTAInstalled(vmfgInstanceName)
                    && ESBIsInstalled == true
                    && dataTable.Rows.Count > 0)
                {
                    string args = "";
                    // Keeps only the text before the first semicolon.
                    vmfgInstanceName = vmfgInstanceName.Split(new char[] { ';' })[0];
                    // A name without a colon gets the group prefixed, e.g. group "GRP" and
                    // instance "INST" give "GRP:INST"; a name that already has a colon is kept as
                    // is.
                    string vmfgDispatchLoginName = vmfgInstanceName; if (vmfgInstanceName.IndexOf(":") < 0) vmfgDispatchLoginName = string.IsNullOrWhiteSpace(loginGroup) ? vmfgInstanceName : loginGroup + ":" + vmfgInstanceName;

                    // Locate the utility VmfgExchage.exe.
                    string exchangeUtilFilename = System.IO.Path.Combine(AlviRio.Helpers.GetStartupDirectory(), "VmfgExchange.exe");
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
			        // The path found above is replaced by this call's result, which searches the
			        // same three locations in the same order.
			        if (!GetVmfgExchangeDirectory(vmfgInstallPath, out exchangeUtilFilename))
			        {
				        return false;
			        }

                    System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
                    processInfo.FileName = exchangeUtilFilename;
                    processInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(exchangeUtilFilename);
                    processInfo.CreateNoWindow = true; 

                    int lastRow = dataTable.Rows.Count - 1;
                    for (int i = 0; i <= lastRow; i++)
                    {
                        // Main data is the DataRow from the VMFG-ERP instance causing the Exchange.
                        // Creates a command string to add a join record to ___ mapping table.
                        Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)dataTable.Rows[i];

                        string primaryKeyStr = "";
                        // For key columns A and B with values 10 and X this builds " '10,X'"; with
                        // no key columns the string stays empty.
                        for (int n = primaryKeyColNames.Length - 1, nn = 0; nn <= n; nn++)
                        {
                            string primaryKeyColName = primaryKeyColNames[nn];
                            if (nn == 0)
                            {
                                primaryKeyStr = " '";
                            }
                            primaryKeyStr += dataRow[primaryKeyColName].ToString();
                            if (nn == n)
                            {
                                primaryKeyStr = primaryKeyStr + "'";
                            }
                            else
                            {
                                primaryKeyStr = primaryKeyStr + ",";
                            }
                        }




                        if (primaryKeyStr.Length > 0)
                        {
                            // Substring(1) drops the leading space, so QuoteArgument receives
                            // "'10,X'", and the space is then put back in front.
                            primaryKeyStr = " " + QuoteArgument(primaryKeyStr.Substring(1));
                        }

                        // Each row appends " command docID key" to the pending argument string.
                        args = args + " " + dataRow.ToString(commandColumnName) + " " + exchangeDocID + primaryKeyStr;


                        // The first launch fires at row 0 with a single row; after that, each
                        // launch carries the rows since the previous one. For example, 120 rows
                        // launch at i = 0, 50, 100 and 119, with 1, 50, 50 and 19 rows.
                        if ((i % 50 == 0) || (i == lastRow))
                        {
                            // Call exchange utility.

                            processInfo.Arguments = vmfgDispatchLoginName + args;
                            // The call does not wait for exit, so batches may run at the same
                            // time.
                            System.Diagnostics.Process.Start(processInfo);
                            // Clears the arguments so the next batch starts empty.
                            args = "";
                        }
                    }
                }

                #endregion
            }

            return true;
        }
        #endregion


		/// <summary>
		/// Tries the startup directory, then netInstallPath, then a fixed folder. On false,
		/// filename still holds the last path tried.
		/// </summary>
		internal static bool GetVmfgExchangeDirectory(string netInstallPath, out string filename)
		{
			// Locate the utility VmfgExchage.exe.
			filename = System.IO.Path.Combine(AlviRio.Helpers.GetStartupDirectory(), "VmfgExchange.exe");
			if (System.IO.File.Exists(filename) == false)
			{
				// Exe is probably in VMFG Net program path.
				filename = System.IO.Path.Combine(netInstallPath, "VmfgExchange.exe");
				if (System.IO.File.Exists(filename) == false)
				{
					// As a last resort, check for the executable in the module folder.
					filename = System.IO.Path.Combine(@"c:\VISUAL Development\Common\Files", "VmfgExchange.exe");
					if (System.IO.File.Exists(filename) == false)
					{
						return false;
					}
				}
			}

			return !string.IsNullOrEmpty(filename);
		}
    }
}
