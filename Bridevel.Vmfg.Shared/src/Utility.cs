/*
 * Helper routines for VMFG database code. They convert strings to the byte arrays that binary
 * columns need, flag columns that should not be shown, and generate the next ID as MAX plus one.
 * They resolve program permissions from USER_PGM_AUTHORITY for a user and that user's profiles,
 * and clear unposted distribution rows and trace quantities belonging to a transaction. Static
 * wrappers pass license and install checks on to Helpers. Instance methods that open their own
 * GeneralQuery read instanceName, which only the string constructor sets. The DataDocument and
 * DataTransaction overloads run the same statements through the caller's object, so the caller
 * decides when the changes are committed.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Holds only a timer tick value and a database instance name. Most methods are independent of
    /// each other, apart from the permission chain ReadOnlyMode/UserHasComponentAccess →
    /// ProgramPermission → ComponentPermission → ConstructProfileWhere.
    /// </summary>
    public class Utility
    {
        #region Declarations
        // The BooleanSwitch controls whether any timing information is returned on data object calls.
        private static System.Diagnostics.BooleanSwitch vmfgTimingEnabledSwitch;
        /// <summary>
        /// Set by StartTimer to Environment.TickCount, which counts milliseconds since system
        /// start.
        /// </summary>
        private int timer = 0;
        /// <summary>
        /// Instance name passed to GeneralQuery by NextTransID, ReadOnlyMode and
        /// UserHasComponentAccess. It stays null after the parameterless constructor, so call
        /// ToString on it only on objects built with the string constructor.
        /// </summary>
        private object instanceName;
        #endregion
        
        /// <summary>
        /// Creates the static timing switch. Because the field is static, every call to this
        /// constructor replaces the switch shared by all instances.
        /// </summary>
        public Utility() 
        {
            // The switch name "vmfgTimingEnabled" is the key the .NET diagnostics configuration
            // uses to turn the switch on. Without that entry, the switch stays off.
            vmfgTimingEnabledSwitch = new System.Diagnostics.BooleanSwitch("vmfgTimingEnabled", "Enables measurement of time on data object calls");
        }

        /// <summary>
        /// Use this constructor when the object will run its own queries. It leaves the static
        /// timing switch as it is.
        /// </summary>
        public Utility(string instanceName)
        {
            this.instanceName = instanceName;
        }

        // For some reason VB.NET appends 3 bits to the end of every byte arry conversion.
        // This function is required to resolve this.
        public byte[] ConvertStringToByteArray(string s)
        {
            // A new UTF8Encoding with default settings emits no byte order mark from GetBytes, so
            // the output starts directly with the encoded characters.
            System.Text.UTF8Encoding utf8Encoding = new System.Text.UTF8Encoding();
            Char[] chars;

            byte[] bytes = null;

            // A null string throws here, before any encoding takes place.
            chars = s.ToCharArray();

            // if we convert string to array of bytes the below code helps us to have correct byte array length
            bytes = new byte[utf8Encoding.GetMaxByteCount(chars.Length)];
            // GetMaxByteCount reserves (length + 1) * 3 bytes. For "AB" that is 9 bytes, of which
            // GetBytes fills 2, and the remaining 7 stay zero.
            utf8Encoding.GetBytes(chars, 0, chars.Length, bytes, 0);

            // Trimming cuts the buffer at the first zero byte. "AB" therefore comes back as 2
            // bytes, but a string holding '\0' is cut at that character.
            return TrimByteArray(bytes);
        }

        /// <summary>
        /// UTF-16 little-endian with no byte order mark, 2 bytes per character for most text, so
        /// "AB" gives 4 bytes. No trimming is applied here, so zero high bytes are kept.
        /// </summary>
        public byte[] ConvertStringToUnicodeByteArray(string s)
        {
            return System.Text.Encoding.Unicode.GetBytes(s);
        }

        /// <summary>
        /// Returns a copy of the bytes before the first zero byte. An array that starts with zero,
        /// or an empty array, gives an empty result, and an array with no zero comes back as a full
        /// copy.
        /// </summary>
        public byte[] TrimByteArray(byte[] bytes)
        {
            int bytelen = 0;
            // bytelen counts the leading run of non-zero bytes and is then used as the length of
            // the copy.
            for (int i=0; i < bytes.Length; i++)
            {
                // A byte's ToString is "0" only when its value is zero, so this is the same as
                // comparing the byte with 0.
                if (bytes[i].ToString().Equals("0"))
                {
                    break;
                }
                else
                {
                    bytelen++;
                }
            }
            // For { 65, 66, 0, 0 } the loop stops at index 2, so bytelen is 2 and the result is {
            // 65, 66 }.
            byte[] result = new byte[bytelen];
            for (int i = 0; i < bytelen; i++)
            {
                result[i] = bytes[i];
            }
            return result;
        }

        // Handles binary data correctly.
        // Requires a BITS or LONG_DESCRIPTION column in the datatable.
        // Checks if the column is type binary (byte array) and not a string.
        public void FinalizeBinary(DataRow dataRow)
        {
            byte[] byteArray;

            // When the table has a BITS column, the LONG_DESCRIPTION handling below is never
            // reached for this row, because every path in this block returns or throws.
            if (dataRow.Table.Columns.Contains("BITS"))
            {
                // Rows whose TYPE is anything other than "D" are left untouched, including their
                // BITS value and BITS_LENGTH.
                if(!dataRow.ToString("TYPE").Equals("D"))
                    return;

                // A string value is replaced with its UTF-16 bytes. "AB" becomes 4 bytes, so
                // BITS_LENGTH is later set to 4.
                if(dataRow["BITS"].GetType().Name.Equals("String"))
                {
                    // Uses the Unicode conversion, not the trimming UTF-8 one, so the stored bytes
                    // always hold two bytes per UTF-16 code unit.
                    byteArray = this.ConvertStringToUnicodeByteArray(dataRow.ToString("BITS"));                        
                    dataRow["BITS"] = byteArray;
                }

                // Any value that is neither a string nor a byte array, such as DBNull for an empty
                // column, raises the InvalidLongDescDataType user error.
                if(!dataRow["BITS"].GetType().Name.Equals("Byte[]"))
                    throw new UserException(this, "InvalidLongDescDataType");
                
                //compute the number of bytes in the array and put that in there so it is persisted
                dataRow["BITS_LENGTH"] = this.BitsLength((byte[])dataRow.ToObject("BITS"));
                return;
            }

            // This branch runs only for tables without a BITS column, and it sets no length
            // column.
            if (dataRow.Table.Columns.Contains("LONG_DESCRIPTION"))
            {
                if (dataRow["LONG_DESCRIPTION"].GetType().Name.Equals("String"))
                {
                    byteArray = this.ConvertStringToUnicodeByteArray(dataRow.ToString("LONG_DESCRIPTION"));
                    dataRow["LONG_DESCRIPTION"] = byteArray;
                }

                // Shares its error key with the BITS branch, so a caller cannot tell from the
                // error which column failed.
                if (!dataRow["LONG_DESCRIPTION"].GetType().Name.Equals("Byte[]"))
                    throw new UserException(this, "InvalidLongDescDataType");
            } 
        }

        // Gets the number of bytes in the bytearray 
        public int BitsLength(byte[] byteArray)
        {
            // A null array throws here, but FinalizeBinary passes only values it has already
            // checked to be byte arrays.
            return byteArray.Length;
        }

        /// <summary>
        /// Records the current tick count so that EndTimer can measure against it.
        /// </summary>
        public void StartTimer()
        {
            // Environment.TickCount is an int that wraps after about 24.9 days of uptime, so a
            // later value can be smaller than this one.
            timer = Environment.TickCount;
        }

        /// <summary>
        /// Accepts the routine name but computes and reports nothing.
        /// </summary>
        public void EndTimer(string routine)
        {
        }

        // Indicates if it is a "special" column in EVA2.
        // These columns are not displayed to the user.
        // This function is used with VMFG.USER_FILTER
        public bool IsSpecialColumn(string colName)
        {
             
            // A column is special for any of three reasons: it is one of three fixed names, it
            // starts with RECORD, or it contains a colon. Any other name is not special.
            bool result = false;

            // Names are matched exactly and are case sensitive, so "rowid" is not special.
            if ((colName == "ROWID") || (colName == "CREATE_DATE") || (colName == "PRINTED_DATE"))
                result = true;
            // columns starting with RECORD are audit columns, so the db check will be skipped for all these columns
            else if (colName.StartsWith("RECORD"))
                result = true;
            else
            {
                // A colon anywhere in the name marks the column special. For example, "A:B"
                // returns true, while "PART_ID" returns false.
                char[] delimiter = { ':' };
                // IndexOfAny returns -1 when no colon is found, so ">= 0" means a colon is present
                // at any position, including the first.
                if (colName.IndexOfAny(delimiter) >= 0)
                    result = true;
                else
                    result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns MAX of the table's ID column plus one. Only the fourteen table names in the
        /// switch are accepted, and any other name raises the InvalidTableForNextIDGen user error.
        /// </summary>
        public int NextTransID(string tableName)
        {
            int tMaxID = 0;
            // The "*" placeholder inside MAX(*) is swapped for the ID column name, and the table
            // name is appended after the "VMFG." prefix.
            string tMaxString = "select MAX(*) as MAX_ID from VMFG.";
            string tSql = "";
            string tIDCol = "";

            // Finalize string to execute
            switch (tableName)
            {
                // The eight sync tables share EVENT_ID. For example, "PART_SYNC" yields "select
                // MAX(EVENT_ID) as MAX_ID from VMFG.PART_SYNC".
                case "PART_SYNC":
                case "PURC_ORDER_SYNC":
                case "VENDOR_SYNC":
                case "WORK_ORDER_SYNC":
                case "CUSTOMER_SYNC":
                case "CUST_ORDER_SYNC":
                case "EMPLOYEE_SYNC":
                case "IBT_SYNC":
                    tIDCol = "EVENT_ID";
                    // The Replace and concatenation steps are the same in all three groups; only
                    // tIDCol differs between them.
                    tSql = tMaxString.Replace("*", tIDCol);
                    tSql = tSql + tableName;
                    break;
                case "INVENTORY_TRANS":
                case "LABOR_TICKET":
                case "SERVICE_DISPATCHED":
                case "SERVICE_RECEIPT":
                    tIDCol = "TRANSACTION_ID";
                    tSql = tMaxString.Replace("*", tIDCol);
                    tSql = tSql + tableName;
                    break;
                case "DEMAND_SUPPLY_LINK":
                case "JOURNAL_BATCH":
                    tIDCol = "ID";
                    tSql = tMaxString.Replace("*", tIDCol);
                    tSql = tSql + tableName;
                    break;
                default:
                    // The table name is passed as a message argument so that the user error can
                    // name the table that was rejected.
                    throw new UserException(this, "InvalidTableForNextIDGen", new object[] {tableName});
            }

            // Execute string

            using (GeneralQuery tQuery = new GeneralQuery(instanceName.ToString()))
            {
                // EMPLOYEE_SYNC IDs are produced only when a DCMS_LICENSE row exists in SETTINGS.
                // Without that row the method returns 0, not 1, and runs no MAX query.
                if (tableName == "EMPLOYEE_SYNC")
                {
                    tQuery.Prepare("GENERAL", "select NAME from VMFG.SETTINGS where NAME = 'DCMS_LICENSE'");
                    tQuery.Execute("GENERAL");

                    // This row count belongs to the settings query. The same GENERAL table name is
                    // then prepared again for the MAX query.
                    if (((BusinessObject)tQuery).Tables["GENERAL"].Rows.Count == 0)
                        return 0;
                }
                
                // Resets the result so that an empty result set below still yields 1 after the
                // increment.
                tMaxID = 0;

                tQuery.Prepare("GENERAL", tSql);
                // The MAX query runs through the same GENERAL table, which the following lines
                // read back.
                tQuery.Execute();

                // MAX over an empty table returns one row holding NULL, so the IsNull check below
                // is the one that matters for an empty table.
                if (((BusinessObject)tQuery).Tables["GENERAL"].Rows.Count > 0)
                {
                    DataRow row = (DataRow)((BusinessObject)tQuery).Tables["GENERAL"].Rows[0];
                    // A NULL MAX_ID leaves tMaxID at 0, so the first ID for an empty table is 1.
                    if (!row.IsNull("MAX_ID"))
                    {
                        tMaxID = row.ToInt32("MAX_ID");
                    }
                }

            }

            // For example, a table whose largest TRANSACTION_ID is 41 returns 42. The value is
            // computed from a read only, so two callers that read before either inserts will get
            // the same number.
            tMaxID = tMaxID + 1;

            return tMaxID;
        }

        // Logic that handles the occurrences of your program security settings = READ ONLY and your realUserID is not SYSADM.
        // This should be called before executing any update statements.  If the function returns true then the statement should not be processed.
        public bool ReadOnlyMode(string realUserID, string programID)
        {
            bool result = false;

            // Permissions are compared exactly: only "R" means read-only. "Y", "N" and the empty
            // string returned for SYSADM all give false.
            if (this.ProgramPermission(instanceName.ToString(), programID, realUserID) == "R")
                result = true;

            return result;
        }

        // Logic that determines if the realUserID has the proper component setting. If the permission is Not equal "N" it will return true.
        public bool UserHasComponentAccess(string programID, string realUserID, string component)
        {
            bool result = false;

            // Any value other than "N" grants access, including the empty string returned for
            // SYSADM or when no authority row matches.
            if (ComponentPermission(instanceName.ToString(), programID, realUserID, component) != "N")
                result = true;

            return result;
        }

        // Called by ReadOnlyMode to get the permission for a program Id.
        public string ProgramPermission(string databaseInstanceName, string programID, string realUserID)
        {
            string result = "";

            // The program-level permission is the component permission for the fixed component
            // name "PROGRAM".
            result = ComponentPermission(databaseInstanceName, programID, realUserID, "PROGRAM");

            return result;
        }

        /// <summary>
        /// Looks up the permission of realUserID and of the profiles assigned to realUserID for a program component.
        /// </summary>
        /// <param name="databaseInstanceName">Name of instance of database to be used.</param>
        /// <param name="programID">Program ID to use to look up permission information</param>
        /// <param name="realUserID">Users real ID</param>
        /// <param name="component">Component used to determine the type of permission needed.</param>
        /// <returns>Returns a resulting string that indicates the permission based on the information supplied.</returns>
        public string ComponentPermission(string databaseInstanceName, string programID, string realUserID, string component)
        {
            string result = "";
            string tSql = "";
            string profiles = "";
            string permission = "";

            // SYSADM skips the lookup and gets an empty string. ReadOnlyMode reads that as not
            // read-only, and UserHasComponentAccess reads it as granted.
            if (realUserID != "SYSADM")
            {
                using (GeneralQuery generalQuery = new GeneralQuery(databaseInstanceName))
                {
                    // Fills profiles with either " in ('P1', 'P2', 'U1')" or " = 'U1'", which is
                    // appended right after "user_id" in the SQL below.
                    ConstructProfileWhere(databaseInstanceName, realUserID, ref profiles);

                    // The "where 1 = 1" lets each condition be added with a leading "and". The
                    // user filter is built into the text itself, while component and program are
                    // bound as parameters 0 and 1 in that order.
                    tSql = "select PERMISSION from VMFG.USER_PGM_AUTHORITY where 1 = 1 " +
                           "  and user_id " + profiles +
                           "  and program_component = ? " +
                           "  and program_id = ? ";

                    generalQuery.Prepare("USER_PGM_AUTHORITY", tSql);
                    generalQuery.Parameters[0] = component;
                    generalQuery.Parameters[1] = programID;

                    generalQuery.Execute("USER_PGM_AUTHORITY");

                    // No order by is used, so when no row stops the loop, the result is the
                    // PERMISSION of the last row in the order the database returns them. When no
                    // rows match at all, the result is the empty string.
                    foreach (DataRow tempRow in ((BusinessObject)generalQuery).Tables["USER_PGM_AUTHORITY"].Rows)
                    {
                        permission = tempRow.ToString("PERMISSION");
                        // For program VMAUDMNT at PROGRAM level, the first "Y" row from the user
                        // or any of the user's profiles decides the result.
                        if ((component == "PROGRAM") && (programID == "VMAUDMNT"))
                        {
                            if (permission == "Y")
                                break;
                        }
                        else
                        {
                            // For every other program or component, the first "N" row decides the
                            // result. A denial on the user or on any profile therefore outranks
                            // other values such as "Y" or "R".
                            if (permission == "N")
                                break;
                        }
                    }
                }

                // permission keeps the value from the row where the loop stopped, or from the last
                // row read.
                result = permission;
            }

            return result;
        }

        /// <summary>
        /// Builds the SQL tail matched against user_id and returns true when the user has at least
        /// one profile. profiles is overwritten in every case, so its incoming value does not
        /// matter.
        /// </summary>
        internal bool ConstructProfileWhere(string databaseInstanceName, string realUserID, ref string profiles)
        {
            bool result = false;

            // This marker string doubles as the "no entry added yet" test in the loop below, which
            // decides whether a comma is needed.
            profiles = " in (";

            // See if the userID has profiles in USER_PROFILE

            using (GeneralQuery generalQuery = new GeneralQuery(databaseInstanceName))
            {
                string tSql = "select PROFILE_ID from VMFG.USER_PROFILE where USER_ID = ? ";

                generalQuery.Prepare("USER_PROFILE", tSql);
                generalQuery.Parameters[0] = realUserID;
                generalQuery.Execute("USER_PROFILE");

                foreach (DataRow tableRow in ((BusinessObject)generalQuery).Tables["USER_PROFILE"].Rows)
                {
                    // The first profile is added without a leading comma and later ones with ", ".
                    // For profiles P1 and P2 the string grows to " in ('P1', 'P2'".
                    if (profiles == " in (")
                    {
                        profiles = profiles + "'" + EscapeSqlLiteral(tableRow.ToString("PROFILE_ID")) + "'";
                    }
                    else
                    {
                        profiles = profiles + ", '" + EscapeSqlLiteral(tableRow.ToString("PROFILE_ID")) + "'";
                    }
                    result = true;
                }

                // When profiles were found, the user's own ID is appended and the list closed.
                // With user U1 the example becomes " in ('P1', 'P2', 'U1')".
                if (result)
                {
                    profiles = profiles + ", '" + EscapeSqlLiteral(realUserID) + "')";
                }
                else
                {
                    // With no profiles, the whole string is replaced by a plain equality, " =
                    // 'U1'".
                    profiles = " = '" + EscapeSqlLiteral(realUserID) + "'";
                }

            }

            return result;
        }

        // Doubles single quotes so a value can be placed inside a quoted SQL literal.
        private static string EscapeSqlLiteral(string value)
        {
            // A null value comes back as null. The caller's concatenation then turns it into an
            // empty literal ''.
            if (value == null)
                return value;

            // For example, AB'C becomes AB''C, so the quote stays inside the surrounding quoted
            // literal.
            return value.Replace("'", "''");
        }
        
        /// <summary>
        /// Queries distribution table to determine if a distribution exists. If so we will throw a user exception.
        /// If not we will continue to processing program.
        /// </summary>
        /// <param name="transType"></param>
        /// <param name="transID"></param>
        /// <param name="deleteUnposted"></param>
        /// <param name="doc"></param>
        public bool TransactionHasBeenPosted(string transType, int transID, bool deleteUnposted, DataDocument doc)
        {
            // Zero or negative IDs return false before any query runs.
            if (transID <= 0)
            {
                return false;
            }

            bool tProblemTrans = false;
            // dQuery reads the detail rows into tDataSet, and dQuery1 looks up each distribution's
            // POSTING_STATUS. Both are disposed on every return path after this point.
            Query dQuery = doc.NewQuery();
            Query dQuery1 = doc.NewQuery();
            
            DataSet tDataSet = new DataSet();
            string tSqlString = "";
            string tTransaction = "";

            // Only INVENTORY and LABOR do any checking. Any other type returns false.
            switch (transType)
            {
                // INVENTORY checks purchase material detail here, then breaks to the code after
                // the switch. That code goes on to WIP issue, WIP receipt, shipment and adjustment
                // detail, in that order.
                case "INVENTORY":

                    tDataSet.Clear();

                    tSqlString = "select PURC_ORDER_ID, DIST_NO from VMFG.PURC_MATL_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
                    dQuery.Prepare(tSqlString);
                    dQuery.Parameters[0] = transID;
                    dQuery.FillDataSet(tDataSet, "PURC_MATL_DETAIL");

                    // When deleteUnposted is false, any detail row marks the transaction as a
                    // problem. When it is true, only distributions whose status is not "U" do.
                    foreach (DataRow tempRow in tDataSet.Tables["PURC_MATL_DETAIL"].Rows)
                    {
                        // With deleteUnposted set, the loop continues after a problem row, so
                        // later "U" distributions in the same table are still deleted before the
                        // method returns true.
                        if (deleteUnposted)
                        {
                            // See if the distribution is a problem posting, if it is delete it.

                            tSqlString = "select POSTING_STATUS from VMFG.PURCHASE_DIST where PURC_ORDER_ID = ? and DIST_NO = ?";
                            dQuery1.Prepare(tSqlString);
                            dQuery1.Parameters[0] = tempRow["PURC_ORDER_ID"];
                            dQuery1.Parameters[1] = tempRow["DIST_NO"];
                            
                            dQuery1.Execute();
                            dQuery1.Read();
                            
                            tTransaction = dQuery1.ToString("POSTING_STATUS");
                            dQuery1.Close();

                            // Only status "U" leads to deletion. Any other value, including an
                            // empty string, marks the transaction as a problem.
                            if (tTransaction.Equals("U"))
                            {
                                Updater tempUpdater = doc.NewUpdater("VMFG", "PURCHASE_DIST");

                                tempUpdater.Prepare("delete from PURCHASE_DIST where PURC_ORDER_ID = ? and DIST_NO = ?");

                                tempUpdater.Parameters[0] = tempRow["PURC_ORDER_ID"];
                                tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                                tempUpdater.Execute();
                                tempUpdater.Close();
                            }
                            else
                            {
                                // One non-"U" distribution is enough to make the method return
                                // true once this table has been processed.
                                tProblemTrans = true;
                            }
                        }
                        else
                        {
                            // Without deleteUnposted, nothing is deleted, and having any detail
                            // row at all counts as posted.
                            tProblemTrans = true;
                        }
                    }

                    // Leaving the switch here moves INVENTORY into the shared checks that follow
                    // it.
                    break;
                // LABOR checks WIP labor detail and then indirect detail, and returns from inside
                // this case. The checks after the switch therefore never run for LABOR.
                case "LABOR":

                    tDataSet.Clear();

                    tSqlString = "select  DIST_NO, WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID from VMFG.WIP_LABOR_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
                    dQuery.Prepare(tSqlString);
                    dQuery.Parameters[0] = transID;
                    dQuery.FillDataSet(tDataSet, "WIP_LABOR_DETAIL");

                    // Labor detail rows are matched against WIP_ISSUE_DIST on the work order keys
                    // and DIST_NO.
                    foreach (DataRow tempRow in tDataSet.Tables["WIP_LABOR_DETAIL"].Rows)
                    {
                        if (deleteUnposted)
                        {
                            // See if the distribution is a problem posting, if it is delete it.
                            
                            tSqlString = "select POSTING_STATUS from VMFG.WIP_ISSUE_DIST where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and DIST_NO = ?";
                            dQuery1.Prepare(tSqlString);
                            dQuery1.Parameters[0] = tempRow["WORKORDER_TYPE"];
                            dQuery1.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                            dQuery1.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                            dQuery1.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                            dQuery1.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                            dQuery1.Parameters[5] = tempRow["DIST_NO"];

                            dQuery1.Execute();
                            dQuery1.Read();
                            
                            tTransaction = dQuery1.ToString("POSTING_STATUS");
                            dQuery1.Close();

                            if (tTransaction.Equals("U"))
                            {
                                Updater tempUpdater = doc.NewUpdater("VMFG", "WIP_ISSUE_DIST");

                                tempUpdater.Prepare("delete from WIP_ISSUE_DIST where workorder_type = ? and workorder_base_id = ? and workorder_lot_id = ? and workorder_split_id = ? and workorder_sub_id = ? and dist_no = ?");

                                tempUpdater.Parameters[0] = tempRow["WORKORDER_TYPE"];
                                tempUpdater.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                                tempUpdater.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                                tempUpdater.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                                tempUpdater.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                                tempUpdater.Parameters[5] = tempRow["DIST_NO"];
                                tempUpdater.Execute();
                                tempUpdater.Close();
                            }
                            else
                            {
                                tProblemTrans = true;
                            }
                        }
                        else
                        {
                            tProblemTrans = true;
                        }
                    }

                    // A problem in labor detail returns at once, so indirect detail is not checked
                    // or cleaned.
                    if (tProblemTrans)
                    {
                        dQuery.Dispose();
                        dQuery1.Dispose();
                        tDataSet.Dispose();

                        return tProblemTrans;
                    }

                    // Clearing the DataSet drops the previous table's rows before the next
                    // FillDataSet call adds a new table.
                    tDataSet.Clear();

                    tSqlString = "select  DIST_NO from VMFG.INDIRECT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
                    dQuery.Prepare(tSqlString);
                    dQuery.Parameters[0] = transID;
                    dQuery.FillDataSet(tDataSet, "INDIRECT_DETAIL");

                    // Indirect distributions are keyed by the transaction ID and DIST_NO, not by a
                    // work order.
                    foreach (DataRow tempRow in tDataSet.Tables["INDIRECT_DETAIL"].Rows)
                    {
                        if (deleteUnposted)
                        {
                            // See if the distribution is a problem posting, if it is delete it.

                            tSqlString = "select POSTING_STATUS from VMFG.INDIRECT_DIST where TRANSACTION_ID = ? and DIST_NO = ?";
                            dQuery1.Prepare(tSqlString);
                            dQuery1.Parameters[0] = transID;
                            dQuery1.Parameters[1] = tempRow["DIST_NO"];
                            
                            dQuery1.Execute();
                            dQuery1.Read();
                            
                            tTransaction = dQuery1.ToString("POSTING_STATUS");
                            dQuery1.Close();

                            if (tTransaction.Equals("U"))
                            {
                                Updater tempUpdater = doc.NewUpdater("VMFG", "INDIRECT_DIST");

                                tempUpdater.Prepare("delete from INDIRECT_DIST where TRANSACTION_ID = ? and dist_no = ?");

                                tempUpdater.Parameters[0] = transID;
                                tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                                tempUpdater.Execute();
                                tempUpdater.Close();
                            }
                            else
                            {
                                tProblemTrans = true;
                            }
                        }
                        else
                        {
                            tProblemTrans = true;
                        }
                    }

                    // LABOR returns here with whatever the indirect check found.
                    dQuery.Dispose();
                    dQuery1.Dispose();
                    tDataSet.Dispose();

                    return tProblemTrans;
                // An unknown transaction type disposes the objects and returns the initial false.
                default:

                    dQuery.Dispose();
                    dQuery1.Dispose();
                    tDataSet.Dispose();

                    return tProblemTrans;
            }

            // Carries the result of the purchase material check into the INVENTORY-only stages.
            // Each stage below ends with the same early return, so the first table with a problem
            // stops the checks.
            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            // From here on, the code runs only for INVENTORY transactions whose purchase material
            // stage reported no problem.
            tDataSet.Clear();

            // WIP issue detail rows are matched against WIP_ISSUE_DIST on the five work order
            // columns plus DIST_NO.
            tSqlString = "select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, DIST_NO from VMFG.WIP_ISSUE_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(tSqlString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "WIP_ISSUE_DETAIL");

            // See if the distribution is a problem posting, if it is delete it.

            foreach (DataRow tempRow in tDataSet.Tables["WIP_ISSUE_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    tSqlString = "select POSTING_STATUS from VMFG.WIP_ISSUE_DIST where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(tSqlString);
                    dQuery1.Parameters[0] = tempRow["WORKORDER_TYPE"];
                    dQuery1.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                    dQuery1.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                    dQuery1.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                    dQuery1.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                    dQuery1.Parameters[5] = tempRow["DIST_NO"];

                    dQuery1.Execute();
                    dQuery1.Read();

                    tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "WIP_ISSUE_DIST");

                        tempUpdater.Prepare("delete from WIP_ISSUE_DIST where workorder_type = ? and workorder_base_id = ? and workorder_lot_id = ? and workorder_split_id = ? and workorder_sub_id = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = tempRow["WORKORDER_TYPE"];
                        tempUpdater.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                        tempUpdater.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                        tempUpdater.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                        tempUpdater.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                        tempUpdater.Parameters[5] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            // A problem in WIP issue detail skips the WIP receipt, shipment and adjustment stages.
            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            tDataSet.Clear();

            // WIP receipt detail rows are matched against WIP_RECEIPT_DIST on the same six key
            // columns.
            tSqlString = "select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, DIST_NO from VMFG.WIP_RECEIPT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(tSqlString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "WIP_RECEIPT_DETAIL");

            // See if the distribution is a problem posting, if it is delete it.

            foreach (DataRow tempRow in tDataSet.Tables["WIP_RECEIPT_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.
                    
                    tSqlString = "select POSTING_STATUS from VMFG.WIP_RECEIPT_DIST where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(tSqlString);
                    dQuery1.Parameters[0] = tempRow["WORKORDER_TYPE"];
                    dQuery1.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                    dQuery1.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                    dQuery1.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                    dQuery1.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                    dQuery1.Parameters[5] = tempRow["DIST_NO"];

                    dQuery1.Execute();
                    dQuery1.Read();
                    
                    tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "WIP_RECEIPT_DIST");

                        tempUpdater.Prepare("delete from WIP_RECEIPT_DIST where workorder_type = ? and workorder_base_id = ? and workorder_lot_id = ? and workorder_split_id = ? and workorder_sub_id = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = tempRow["WORKORDER_TYPE"];
                        tempUpdater.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                        tempUpdater.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                        tempUpdater.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                        tempUpdater.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                        tempUpdater.Parameters[5] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            tDataSet.Clear();

            // Shipment distributions are keyed by customer order ID and DIST_NO.
            tSqlString = "select CUST_ORDER_ID, DIST_NO from VMFG.SHIPMENT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(tSqlString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "SHIPMENT_DETAIL");

            foreach (DataRow tempRow in tDataSet.Tables["SHIPMENT_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    tSqlString = "select POSTING_STATUS from VMFG.SHIPMENT_DIST where CUST_ORDER_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(tSqlString);
                    dQuery1.Parameters[0] = tempRow["CUST_ORDER_ID"];
                    dQuery1.Parameters[1] = tempRow["DIST_NO"];
                    dQuery1.Execute();
                    dQuery1.Read();
                    
                    tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    // Each deleted shipment distribution also deletes every INVENTORY_BALANCE row
                    // for this transaction. With several "U" rows, the later balance deletes find
                    // nothing left to remove.
                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "SHIPMENT_DIST");

                        tempUpdater.Prepare("delete from SHIPMENT_DIST where CUST_ORDER_ID = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = tempRow["CUST_ORDER_ID"];
                        tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();

                        // The same variable is reused for a second Updater, after the first one
                        // has been closed.
                        tempUpdater = doc.NewUpdater("VMFG", "INVENTORY_BALANCE");

                        tempUpdater.Prepare("delete from INVENTORY_BALANCE where TRANSACTION_ID = ?");
                        tempUpdater.Parameters[0] = transID;
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            tDataSet.Clear();

            // Adjustment detail is the last stage, so its result is returned directly without an
            // early-return check.
            tSqlString = "select  DIST_NO from VMFG.ADJUSTMENT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(tSqlString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "ADJUSTMENT_DETAIL");

            foreach (DataRow tempRow in tDataSet.Tables["ADJUSTMENT_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    tSqlString = "select POSTING_STATUS from VMFG.ADJUSTMENT_DIST where TRANSACTION_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(tSqlString);
                    dQuery1.Parameters[0] = transID;
                    dQuery1.Parameters[1] = tempRow["DIST_NO"];
                    dQuery1.Execute();
                    dQuery1.Read();
                    
                    tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "ADJUSTMENT_DIST");

                        tempUpdater.Prepare("delete from ADJUSTMENT_DIST where TRANSACTION_ID = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = transID;
                        tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();

                        // As with shipments, removing an adjustment distribution also removes the
                        // transaction's INVENTORY_BALANCE rows.
                        tempUpdater = doc.NewUpdater("VMFG", "INVENTORY_BALANCE");

                        tempUpdater.Prepare("delete from INVENTORY_BALANCE where TRANSACTION_ID = ?");

                        tempUpdater.Parameters[0] = transID;
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            // dQuery, dQuery1 and tDataSet are all assigned at the start and never set to null, so
            // these checks always pass.
            if (dQuery != null)
            {
                dQuery.Dispose();
            }

            if (dQuery1 != null)
            {
                dQuery1.Dispose();
            }

            if (tDataSet != null)
            {
                tDataSet.Dispose();
            }

            // True means at least one related distribution could not be removed, or existed while
            // deleteUnposted was false.
            return tProblemTrans;
        }

        /// <summary>
        /// Same stages, queries and results as the DataDocument overload, but statements run
        /// through the caller's DataTransaction. Here the two queries and the DataSet are created
        /// before the transID check.
        /// </summary>
        public bool TransactionHasBeenPosted(string transType, int transID, bool deleteUnposted, DataTransaction doc)
        {
            bool tProblemTrans = false;
            Query dQuery = doc.NewQuery();
            Query dQuery1 = doc.NewQuery();
            DataSet tDataSet = new DataSet();
            string dString = "";

            // For IDs of zero or below, this returns before the dispose calls further down.
            if (transID <= 0)
                return tProblemTrans;

            // As in the other overload, INVENTORY continues after the switch, LABOR returns inside
            // its case, and any other type returns false.
            switch (transType)
            {
                case "INVENTORY":

                    tDataSet.Clear();

                    dString = "select PURC_ORDER_ID, DIST_NO from VMFG.PURC_MATL_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
                    dQuery.Prepare(dString);
                    dQuery.Parameters[0] = transID;
                    dQuery.FillDataSet(tDataSet, "PURC_MATL_DETAIL");

                    foreach (DataRow tempRow in tDataSet.Tables["PURC_MATL_DETAIL"].Rows)
                    {
                        if (deleteUnposted)
                        {
                            // See if the distribution is a problem posting, if it is delete it.

                            dString = "select POSTING_STATUS from VMFG.PURCHASE_DIST where PURC_ORDER_ID = ? and DIST_NO = ?";
                            dQuery1.Prepare(dString);
                            dQuery1.Parameters[0] = tempRow["PURC_ORDER_ID"];
                            dQuery1.Parameters[1] = tempRow["DIST_NO"];
                            dQuery1.Execute();
                            dQuery1.Read();

                            string tTransaction = dQuery1.ToString("POSTING_STATUS");
                            dQuery1.Close();

                            if (tTransaction.Equals("U"))
                            {
                                Updater tempUpdater = doc.NewUpdater("VMFG", "PURCHASE_DIST");

                                tempUpdater.Prepare("delete from PURCHASE_DIST where PURC_ORDER_ID = ? and DIST_NO = ?");

                                tempUpdater.Parameters[0] = tempRow["PURC_ORDER_ID"];
                                tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                                tempUpdater.Execute();
                                tempUpdater.Close();
                            }
                            else
                            {
                                tProblemTrans = true;
                            }
                        }
                        else
                        {
                            tProblemTrans = true;
                        }
                    }

                    // INVENTORY continues with the WIP issue, WIP receipt, shipment and adjustment
                    // stages after the switch.
                    break;
                case "LABOR":

                    tDataSet.Clear();

                    dString = "select  DIST_NO, WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID from VMFG.WIP_LABOR_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
                    dQuery.Prepare(dString);
                    dQuery.Parameters[0] = transID;
                    dQuery.FillDataSet(tDataSet, "WIP_LABOR_DETAIL");

                    foreach (DataRow tempRow in tDataSet.Tables["WIP_LABOR_DETAIL"].Rows)
                    {
                        if (deleteUnposted)
                        {
                            // See if the distribution is a problem posting, if it is delete it.

                            dString = "select POSTING_STATUS from VMFG.WIP_ISSUE_DIST where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and DIST_NO = ?";
                            dQuery1.Prepare(dString);
                            dQuery1.Parameters[0] = tempRow["WORKORDER_TYPE"];
                            dQuery1.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                            dQuery1.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                            dQuery1.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                            dQuery1.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                            dQuery1.Parameters[5] = tempRow["DIST_NO"];
                            dQuery1.Execute();
                            dQuery1.Read();

                            string tTransaction = dQuery1.ToString("POSTING_STATUS");
                            dQuery1.Close();

                            if (tTransaction.Equals("U"))
                            {
                                Updater tempUpdater = doc.NewUpdater("VMFG", "WIP_ISSUE_DIST");

                                tempUpdater.Prepare("delete from WIP_ISSUE_DIST where workorder_type = ? and workorder_base_id = ? and workorder_lot_id = ? and workorder_split_id = ? and workorder_sub_id = ? and dist_no = ?");

                                tempUpdater.Parameters[0] = tempRow["WORKORDER_TYPE"];
                                tempUpdater.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                                tempUpdater.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                                tempUpdater.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                                tempUpdater.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                                tempUpdater.Parameters[5] = tempRow["DIST_NO"];
                                tempUpdater.Execute();
                                tempUpdater.Close();
                            }
                            else
                            {
                                tProblemTrans = true;
                            }
                        }
                        else
                        {
                            tProblemTrans = true;
                        }
                    }

                    if (tProblemTrans)
                    {
                        dQuery.Dispose();
                        dQuery1.Dispose();
                        tDataSet.Dispose();

                        return tProblemTrans;
                    }

                    tDataSet.Clear();

                    dString = "select  DIST_NO from VMFG.INDIRECT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
                    dQuery.Prepare(dString);
                    dQuery.Parameters[0] = transID;
                    dQuery.FillDataSet(tDataSet, "INDIRECT_DETAIL");

                    foreach (DataRow tempRow in tDataSet.Tables["INDIRECT_DETAIL"].Rows)
                    {
                        if (deleteUnposted)
                        {
                            // See if the distribution is a problem posting, if it is delete it.

                            dString = "select POSTING_STATUS from VMFG.INDIRECT_DIST where TRANSACTION_ID = ? and DIST_NO = ?";
                            dQuery1.Prepare(dString);
                            dQuery1.Parameters[0] = transID;
                            dQuery1.Parameters[1] = tempRow["DIST_NO"];
                            dQuery1.Execute();
                            dQuery1.Read();

                            string tTransaction = dQuery1.ToString("POSTING_STATUS");
                            dQuery1.Close();

                            if (tTransaction.Equals("U"))
                            {
                                Updater tempUpdater = doc.NewUpdater("VMFG", "INDIRECT_DIST");

                                tempUpdater.Prepare("delete from INDIRECT_DIST where TRANSACTION_ID = ? and dist_no = ?");

                                tempUpdater.Parameters[0] = transID;
                                tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                                tempUpdater.Execute();
                                tempUpdater.Close();
                            }
                            else
                            {
                                tProblemTrans = true;
                            }
                        }
                        else
                        {
                            tProblemTrans = true;
                        }
                    }

                    // The LABOR path ends here, after the labor detail and indirect detail checks.
                    dQuery.Dispose();
                    dQuery1.Dispose();
                    tDataSet.Dispose();

                    return tProblemTrans;
                default:

                    dQuery.Dispose();
                    dQuery1.Dispose();
                    tDataSet.Dispose();

                    return tProblemTrans;
            }

            // Stops before the WIP stages when purchase material detail found a problem.
            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            // The INVENTORY-only stages start here, in the same order and with the same keys as
            // the DataDocument overload.
            tDataSet.Clear();

            dString = "select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, DIST_NO from VMFG.WIP_ISSUE_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(dString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "WIP_ISSUE_DETAIL");

            // See if the distribution is a problem posting, if it is delete it.

            foreach (DataRow tempRow in tDataSet.Tables["WIP_ISSUE_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    dString = "select POSTING_STATUS from VMFG.WIP_ISSUE_DIST where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(dString);
                    dQuery1.Parameters[0] = tempRow["WORKORDER_TYPE"];
                    dQuery1.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                    dQuery1.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                    dQuery1.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                    dQuery1.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                    dQuery1.Parameters[5] = tempRow["DIST_NO"];
                    dQuery1.Execute();
                    dQuery1.Read();

                    string tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "WIP_ISSUE_DIST");


                        tempUpdater.Prepare("delete from WIP_ISSUE_DIST where workorder_type = ? and workorder_base_id = ? and workorder_lot_id = ? and workorder_split_id = ? and workorder_sub_id = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = tempRow["WORKORDER_TYPE"];
                        tempUpdater.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                        tempUpdater.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                        tempUpdater.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                        tempUpdater.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                        tempUpdater.Parameters[5] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            tDataSet.Clear();

            dString = "select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, DIST_NO from VMFG.WIP_RECEIPT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(dString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "WIP_RECEIPT_DETAIL");

            // See if the distribution is a problem posting, if it is delete it.

            foreach (DataRow tempRow in tDataSet.Tables["WIP_RECEIPT_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    dString = "select POSTING_STATUS from VMFG.WIP_RECEIPT_DIST where WORKORDER_TYPE = ? and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(dString);
                    dQuery1.Parameters[0] = tempRow["WORKORDER_TYPE"];
                    dQuery1.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                    dQuery1.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                    dQuery1.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                    dQuery1.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                    dQuery1.Parameters[5] = tempRow["DIST_NO"];
                    dQuery1.Execute();
                    dQuery1.Read();

                    string tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "WIP_RECEIPT_DIST");


                        tempUpdater.Prepare("delete from WIP_RECEIPT_DIST where workorder_type = ? and workorder_base_id = ? and workorder_lot_id = ? and workorder_split_id = ? and workorder_sub_id = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = tempRow["WORKORDER_TYPE"];
                        tempUpdater.Parameters[1] = tempRow["WORKORDER_BASE_ID"];
                        tempUpdater.Parameters[2] = tempRow["WORKORDER_LOT_ID"];
                        tempUpdater.Parameters[3] = tempRow["WORKORDER_SPLIT_ID"];
                        tempUpdater.Parameters[4] = tempRow["WORKORDER_SUB_ID"];
                        tempUpdater.Parameters[5] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            tDataSet.Clear();

            // The shipment stage also clears INVENTORY_BALANCE for the transaction whenever it
            // deletes a distribution.
            dString = "select CUST_ORDER_ID, DIST_NO from VMFG.SHIPMENT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(dString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "SHIPMENT_DETAIL");

            foreach (DataRow tempRow in tDataSet.Tables["SHIPMENT_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    dString = "select POSTING_STATUS from VMFG.SHIPMENT_DIST where CUST_ORDER_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(dString);
                    dQuery1.Parameters[0] = tempRow["CUST_ORDER_ID"];
                    dQuery1.Parameters[1] = tempRow["DIST_NO"];
                    dQuery1.Execute();
                    dQuery1.Read();

                    string tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "SHIPMENT_DIST");


                        tempUpdater.Prepare("delete from SHIPMENT_DIST where CUST_ORDER_ID = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = tempRow["CUST_ORDER_ID"];
                        tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();

                        // Deletes every balance row for the transaction ID, not only those for one
                        // order or distribution.
                        tempUpdater = doc.NewUpdater("VMFG", "INVENTORY_BALANCE");

                        tempUpdater.Prepare("delete from INVENTORY_BALANCE where TRANSACTION_ID = ?");
                        tempUpdater.Parameters[0] = transID;
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            if (tProblemTrans)
            {
                dQuery.Dispose();
                dQuery1.Dispose();
                tDataSet.Dispose();

                return tProblemTrans;
            }

            tDataSet.Clear();

            dString = "select  DIST_NO from VMFG.ADJUSTMENT_DETAIL where TRANSACTION_ID = ? order by DIST_NO";
            dQuery.Prepare(dString);
            dQuery.Parameters[0] = transID;
            dQuery.FillDataSet(tDataSet, "ADJUSTMENT_DETAIL");

            foreach (DataRow tempRow in tDataSet.Tables["ADJUSTMENT_DETAIL"].Rows)
            {
                if (deleteUnposted)
                {
                    // See if the distribution is a problem posting, if it is delete it.

                    dString = "select POSTING_STATUS from VMFG.ADJUSTMENT_DIST where TRANSACTION_ID = ? and DIST_NO = ?";
                    dQuery1.Prepare(dString);
                    dQuery1.Parameters[0] = transID;
                    dQuery1.Parameters[1] = tempRow["DIST_NO"];
                    dQuery1.Execute();
                    dQuery1.Read();

                    string tTransaction = dQuery1.ToString("POSTING_STATUS");
                    dQuery1.Close();

                    if (tTransaction.Equals("U"))
                    {
                        Updater tempUpdater = doc.NewUpdater("VMFG", "ADJUSTMENT_DIST");


                        tempUpdater.Prepare("delete from ADJUSTMENT_DIST where TRANSACTION_ID = ? and dist_no = ?");

                        tempUpdater.Parameters[0] = transID;
                        tempUpdater.Parameters[1] = tempRow["DIST_NO"];
                        tempUpdater.Execute();
                        tempUpdater.Close();

                        tempUpdater = doc.NewUpdater("VMFG", "INVENTORY_BALANCE");

                        tempUpdater.Prepare("delete from INVENTORY_BALANCE where TRANSACTION_ID = ?");

                        tempUpdater.Parameters[0] = transID;
                        tempUpdater.Execute();
                        tempUpdater.Close();
                    }
                    else
                    {
                        tProblemTrans = true;
                    }
                }
                else
                {
                    tProblemTrans = true;
                }
            }

            // Final cleanup after the adjustment stage. All three objects are non-null at this
            // point.
            if (dQuery != null)
            {
                dQuery.Dispose();
            }

            if (dQuery1 != null)
            {
                dQuery1.Dispose();
            }

            if (tDataSet != null)
            {
                tDataSet.Dispose();
            }

            return tProblemTrans;
        }

        /// <summary>
        /// Reverses one inventory transaction's effect on trace quantities, then deletes its
        /// TRACE_INV_TRANS rows, all through the caller's transaction. transClass "R" or "A" lowers
        /// IN_QTY, and "I" raises OUT_QTY.
        /// </summary>
        public void DropInventoryTrace(int transID, string transClass, DataTransaction doc)
        {
            Updater tUpdater = doc.NewUpdater("VMFG", "TRACE");
            Updater tUpdater1 = doc.NewUpdater("VMFG", "TRACE_INV_TRANS");

            // Both updaters are prepared once and executed with new parameters for each row. The
            // TRACE update runs inside the loop, while the TRACE_INV_TRANS delete runs once at the
            // end.
            tUpdater1.Prepare("delete from TRACE_INV_TRANS where TRANSACTION_ID = ? ");
            tUpdater.Prepare("update TRACE set IN_QTY  = ?, OUT_QTY = ? where PART_ID = ? and ID = ? ");

            Query tQuery = doc.NewQuery();
            Query tQuery1 = doc.NewQuery();
            DataSet tDataSet = new DataSet();
        
            // The trace rows are copied into tDataSet first, so the delete at the end does not
            // affect the loop that reads them.
            tQuery1.Prepare("select PART_ID, TRACE_ID, QTY from VMFG.TRACE_INV_TRANS where TRANSACTION_ID = ?");
            tQuery1.Parameters[0] = transID;
            // tQuery1 is needed only for this fill and is disposed right after it.
            tQuery1.FillDataSet(tDataSet, "TRACE_INV_TRANS");
            tQuery1.Dispose();

            string tPartID = "";
            string tTraceID = "";
            decimal tActQty = 0.0M;
            decimal tInQty = 0.0M;
            decimal tOutQty = 0.0M;
            decimal tNewInQty = 0.0M;
            decimal tNewOutQty = 0.0M;
            
            foreach (DataRow tempRow in tDataSet.Tables["TRACE_INV_TRANS"].Rows)
            {
                tPartID = tempRow.ToString("PART_ID");
                tTraceID = tempRow.ToString("TRACE_ID");
                tActQty = tempRow.ToDecimal("QTY");

                // Reads the current quantities of the trace record named by PART_ID and TRACE_ID
                // from the trace row.
                tQuery.Prepare("select IN_QTY, OUT_QTY from VMFG.TRACE where PART_ID = ? and ID = ?");
                tQuery.Parameters[0] = tPartID;
                tQuery.Parameters[1] = tTraceID;
                tQuery.Execute();
                tQuery.Read();

                tInQty = tQuery.ToDecimal("IN_QTY");
                tOutQty = tQuery.ToDecimal("OUT_QTY");
                
                // tQuery is closed after each row so it can be prepared again on the next row.
                tQuery.Close();

                // GoodRece, GoodAdjin
                if ((transClass.Equals("R")) || (transClass.Equals("A")))
                {
                    // Receipt or adjust-in: for example, IN_QTY 10 with QTY 4 becomes 6, and
                    // OUT_QTY stays as read.
                    tNewInQty = tInQty - tActQty;
                    tNewOutQty = tOutQty;
                }
                // GoodMatl, GoodScrap, GoodAdjout
                else if (transClass.Equals("I"))
                {
                    // Class "I": for example, OUT_QTY 3 with QTY 4 becomes 7, and IN_QTY stays as
                    // read.
                    tNewOutQty = tOutQty + tActQty;
                    tNewInQty = tInQty;
                }

                // Parameters follow the placeholder order of the prepared update: IN_QTY, OUT_QTY,
                // PART_ID, ID.
                tUpdater.Parameters[0] = tNewInQty;
                tUpdater.Parameters[1] = tNewOutQty;
                tUpdater.Parameters[2] = tPartID;
                tUpdater.Parameters[3] = tTraceID;
                tUpdater.Execute();
            }

            // tQuery is kept open across rows, being closed after each read and prepared again on
            // the next row, and is disposed only once the loop ends.
            tQuery.Dispose();

            // The TRACE_INV_TRANS rows are deleted only after every trace update has been
            // executed.
            tUpdater1.Parameters[0] = transID;
            tUpdater1.Execute();

            tUpdater.Dispose();
            tUpdater1.Dispose();
        }

        /// <summary>
        /// Same steps and arithmetic as the DataTransaction overload, running through a
        /// DataDocument's query and updater objects.
        /// </summary>
        public void DropInventoryTrace(int transID, string transClass, DataDocument doc)
        {
            Updater tUpdater = doc.NewUpdater("VMFG", "TRACE");
            Updater tUpdater1 = doc.NewUpdater("VMFG", "TRACE_INV_TRANS");

            tUpdater1.Prepare("delete from TRACE_INV_TRANS where TRANSACTION_ID = ? ");
            tUpdater.Prepare("update TRACE set IN_QTY  = ?, OUT_QTY = ? where PART_ID = ? and ID = ? ");

            Query tQuery = doc.NewQuery();
            Query tQuery1 = doc.NewQuery();
            DataSet tDataSet = new DataSet();
        
            tQuery1.Prepare("select PART_ID, TRACE_ID, QTY from VMFG.TRACE_INV_TRANS where TRANSACTION_ID = ?");
            tQuery1.Parameters[0] = transID;
            tQuery1.FillDataSet(tDataSet, "TRACE_INV_TRANS");
            tQuery1.Dispose();

            string tPartID = "";
            string tTraceID = "";
            decimal tActQty = 0.0M;
            decimal tInQty = 0.0M;
            decimal tOutQty = 0.0M;
            decimal tNewInQty = 0.0M;
            decimal tNewOutQty = 0.0M;
            
            foreach (DataRow tempRow in tDataSet.Tables["TRACE_INV_TRANS"].Rows)
            {
                tPartID = tempRow.ToString("PART_ID");
                tTraceID = tempRow.ToString("TRACE_ID");
                tActQty = tempRow.ToDecimal("QTY");

                tQuery.Prepare("select IN_QTY, OUT_QTY from VMFG.TRACE where PART_ID = ? and ID = ?");
                tQuery.Parameters[0] = tPartID;
                tQuery.Parameters[1] = tTraceID;
                tQuery.Execute();
                tQuery.Read();

                tInQty = tQuery.ToDecimal("IN_QTY");
                tOutQty = tQuery.ToDecimal("OUT_QTY");
                
                // Closing lets the same query be prepared again for the next trace row.
                tQuery.Close();

                // GoodRece, GoodAdjin
                if ((transClass.Equals("R")) || (transClass.Equals("A")))
                {
                    // For example, IN_QTY 10 and QTY 4 give 6 for class "R" or "A".
                    tNewInQty = tInQty - tActQty;
                    tNewOutQty = tOutQty;
                }
                // GoodMatl, GoodScrap, GoodAdjout
                else if (transClass.Equals("I"))
                {
                    tNewOutQty = tOutQty + tActQty;
                    tNewInQty = tInQty;
                }

                tUpdater.Parameters[0] = tNewInQty;
                tUpdater.Parameters[1] = tNewOutQty;
                tUpdater.Parameters[2] = tPartID;
                tUpdater.Parameters[3] = tTraceID;
                tUpdater.Execute();
            }

            tQuery.Dispose();

            tUpdater1.Parameters[0] = transID;
            tUpdater1.Execute();

            tUpdater.Dispose();
            tUpdater1.Dispose();
        }

        /// <summary>
        /// Calls the VM Helper library function to check if project is installed
        /// </summary>
        /// <param name="databaseInstanceName">Name of the instance of database to be used</param>
        public static bool IsProjectInstalled(string databaseInstanceName)
        {
            bool result = false;

            // The result comes entirely from Helpers, and this wrapper adds no logic.
            result = Helpers.IsProjectInstalled(databaseInstanceName);
            
            return result;
        }

        /// <summary>
        /// Determines if the current database is a VTA database. 
        /// </summary>
        /// <param name="databaseInstanceName">Name of the instance of database to be used</param>
        /// <param name="doc">DataTransaction instance</param>
        /// <returns>True if it is a VTA database</returns>
        public static bool IsVtaDatabase(string databaseInstanceName, DataTransaction doc)
        {
            // Decides by whether the DEVIATION_REASON table can be queried. databaseInstanceName
            // is not used in this overload.
            Query dQuery = doc.NewQuery();

            try
            {
                // Any exception from Prepare or Execute, not only a missing table, makes the
                // method return false.
                dQuery.Prepare("select ID from VMFG.DEVIATION_REASON where 0 = 1");
                dQuery.Execute();
                // The where clause 0 = 1 makes sure no actual data is selected; the query fails if the table does not exist.
            }
            catch (Exception)
            {
                // finally still disposes the query after this return.
                return false;
            }
            finally
            {
                dQuery.Dispose();
            }

            return true;
        }

        /// <summary>
        /// This overload asks Helpers instead of probing a table.
        /// </summary>
        public static bool IsVtaDatabase(string databaseInstanceName)
        {
            bool result = false;

            result = Helpers.IsVTAInstalled(databaseInstanceName);

            return result;
        }

        /// <summary>
        /// Returns the number of license users for VTA
        /// </summary>
        /// <returns>The number of license users</returns>
        public static int GetVTALicenseUserCount(string databaseInstanceName)
        {
            // Fetches the VTA license from Helpers, then asks Helpers for its user count.
            return Helpers.GetLicenseUserCount(Helpers.GetVTALicense(databaseInstanceName));
        }

        // returns the number of license users for the wedge barcode manager
        public static int GetWedgeBarcodeLicenseUserCount(string databaseInstanceName)
        {
            // Same two-step lookup as the VTA count, using the wedge barcode license.
            return Helpers.GetLicenseUserCount(Helpers.GetWedgeBarcodeLicense(databaseInstanceName));
        }

        // returns the number of license users for the BTS
        public static int GetBTSLaborLicenseUserCount(string databaseInstanceName)
        {
            // Same two-step lookup, using the BTS labor license.
            return Helpers.GetLicenseUserCount(Helpers.GetBTSLaborLicense(databaseInstanceName));
        }

        public static int GetBTSMaterialLicenseUserCount(string databaseInstanceName)
        {
            // Same two-step lookup, using the BTS material license.
            return Helpers.GetLicenseUserCount(Helpers.GetBTSMaterialLicense(databaseInstanceName));
        }

        /// <summary>
        /// Returns true when the project validation object accepts one row built from the work
        /// order and GL keys, and false if any step throws.
        /// </summary>
        public static bool ValidateGLMapping(string databaseInstanceName, string baseID, 
                                string lotID, string splitID, string departmentID, string costCategoryID)
        {
            try
            {
                // The validation object is created per call for the given database instance.
                GetProjectValidationInfo validateProj = new GetProjectValidationInfo(databaseInstanceName);
                validateProj.Prepare();
                // Adds a single row, numbered 1, before Execute runs the validation.
                validateProj.NewValidateProjAndMapRow(1, baseID, lotID, splitID, departmentID, costCategoryID);
                validateProj.Execute();
                // Reaching this line means Prepare, row creation and Execute all completed without
                // an exception.
                return true;
            }
            catch(Exception)
            {
                // Every exception type is turned into false, so the caller cannot tell a
                // validation failure apart from a connection or setup error.
                return false;
            }
        }

    }
}
