/*
 * Checks that a SQL Server database is the system database, lists its companies, and resolves one
 * company's server, database and base currency through the CompanyDatabaseInfo stored procedure.
 * With that company database it fills DataTables of vendors, accounts, subaccounts, projects,
 * tasks, project managers, open receipt lines and open purchase-order lines. PostVoucher does all
 * its work on one connection and one SqlTransaction, in this order: it reads AP setup, GL setup
 * and the vendor, then reuses or creates an AP batch. It then allocates a reference number,
 * inserts the APRefNbr and APDoc rows plus one APTran row per voucher transaction, stamps receipts
 * and advances the setup counters before committing. Public methods open a connection and hand it
 * to private overloads. The ReadString, ReadInt and ReadDecimal helpers turn database NULLs into
 * nulls and trim text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Resources;

namespace TalraVan
{
    /// <summary>
    /// Reads master data from a Dynamics SL company database and posts AP vouchers into it. Every
    /// public method opens its own connection and disposes it before returning.
    /// </summary>
    public static class DynSLHelper
    {
        /// <summary>
        /// Stored as crtd_prog and crtd_user on each batch, document and line row this class
        /// creates.
        /// </summary>
        private static string CrtdProg = "LORLEREX";
        /// <summary>
        /// Both stamps are static and not readonly, so assigning either one changes the value
        /// written by every later insert in the process.
        /// </summary>
        private static string CrtdUser = "LORLEREX";

        /// <summary>
        /// Connects with the settings' own server and system database, with no override, and closes
        /// the connection after the probe. A failure to connect surfaces as the wrapped exception
        /// from ConnectDatabase, not as a false result.
        /// </summary>
        public static bool CheckSystemDatabase(DynSLConnectionSettings config)
        {
            using (SqlConnection connection = ConnectDatabase(config))
            {
                return CheckSystemDatabase(connection);
            }
        }

        /// <summary>
        /// A database counts as the system database when it holds a stored procedure named
        /// GetAuthenticationType.
        /// </summary>
        private static bool CheckSystemDatabase(SqlConnection connection)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                // The CASE over EXISTS yields a single row holding 1 or 0, so the reader normally
                // has exactly one row; the false branch below covers the case where no row comes
                // back at all.
                cmd.CommandText = @"
						select 
							case when exists (select * from sys.objects where name = 'GetAuthenticationType' and type = 'P') 
								then  1 
								else 0 
							end as IsSystemDatabase
					";

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(reader.GetOrdinal("IsSystemDatabase")) > 0;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Reads the Company table of whatever database the settings name. Unlike
        /// GetCompanyDatabaseInfo, it does not first check that this database is the system
        /// database.
        /// </summary>
        public static DynSLCompanyInfo[] GetCompanies(DynSLConnectionSettings config)
        {
            using (SqlConnection connection = ConnectDatabase(config))
            {
                return GetCompanies(connection);
            }
        }

        private static DynSLCompanyInfo[] GetCompanies(SqlConnection connection)
        {
            var result = new List<DynSLCompanyInfo>();
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                // Only id, name and database name are read here; the server name comes only from
                // the CompanyDatabaseInfo procedure, which is what the company-level loaders and
                // posting use.
                cmd.CommandText = "select c.CpnyID as Id, c.CpnyName as Name, c.DatabaseName from Company c";
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetString throws on a database NULL in any of the three columns. Trim
                        // removes padding at both ends, so an id stored as 'ABC   ' is returned as
                        // 'ABC'.
                        result.Add(new DynSLCompanyInfo
                        {
                            Id = reader.GetString(reader.GetOrdinal("Id")).Trim(),
                            Name = reader.GetString(reader.GetOrdinal("Name")).Trim(),
                            Database = reader.GetString(reader.GetOrdinal("DatabaseName")).Trim()
                        });
                    }
                }
            }
            // The query has no ORDER BY, so the array keeps whatever row order the server returns.
            return result.ToArray();
        }

        /// <summary>
        /// Holds the result of one company lookup. Server and Database choose the connection
        /// target, and BaseCurrency is written as the currency id on new batches, documents and
        /// lines.
        /// </summary>
        private class CompanyDatabaseInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Server { get; set; }
            public string Database { get; set; }
            public string BaseCurrency { get; set; }
        }

        /// <summary>
        /// Throws when the configured database is not the system database or the company is not
        /// listed there.
        /// </summary>
        private static CompanyDatabaseInfo GetCompanyDatabaseInfo(DynSLConnectionSettings config, string companyId)
        {
            // The lookup connection uses the settings' default server and system database and is
            // disposed when this method returns, before the caller opens the company database.
            using (SqlConnection connection = ConnectDatabase(config))
            {
                // The database is checked before the lookup, so pointing the settings at a
                // non-system database reports SL_InvalidDatabase with the configured system
                // database name.
                if (!CheckSystemDatabase(connection))
                    throw new Exception(string.Format(SyncText.SL_InvalidDatabase, config.SystemDatabase));

                CompanyDatabaseInfo company = FindCompanyDatabaseInfo(connection, companyId);
                if (company == null)
                {
                    // config cannot be null at this point, because ConnectDatabase already threw
                    // ArgumentNullException for a null config.
                    throw new Exception(string.Format(SyncText.SL_CompanyNotFound, companyId, config?.SystemDatabase));
                }

                return company;
            }
        }


        /// <summary>
        /// Only the first row from the procedure is used. Id is copied from the argument rather
        /// than read from the result, so it keeps the caller's exact spelling.
        /// </summary>
        private static CompanyDatabaseInfo FindCompanyDatabaseInfo(SqlConnection connection, string companyId)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "CompanyDatabaseInfo";
                // A null company id is sent as SQL NULL, which matches no company and leads to the
                // "not found" exception.
                cmd.Parameters.Add(new SqlParameter("@parm1", SqlDbType.VarChar)).Value = (object)companyId ?? DBNull.Value;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // GetString throws SqlNullValueException for a database NULL before ?.Trim
                        // runs, so CpnyName, DatabaseName, ServerName and BaseCuryID must all hold
                        // values for the lookup to succeed.
                        return new CompanyDatabaseInfo
                        {
                            Id = companyId,
                            Name = reader.GetString(reader.GetOrdinal("CpnyName"))?.Trim(),
                            Database = reader.GetString(reader.GetOrdinal("DatabaseName"))?.Trim(),
                            Server = reader.GetString(reader.GetOrdinal("ServerName"))?.Trim(),
                            BaseCurrency = reader.GetString(reader.GetOrdinal("BaseCuryID"))?.Trim()
                        };
                    }
                    // GetCompanyDatabaseInfo turns this null into the SL_CompanyNotFound
                    // exception, so callers of the public loaders never receive a null company.
                    return null;
                }
            }
        }

        /// <summary>
        /// Loads vendors from database
        /// </summary>
        public static DataTable LoadVendors(DynSLConnectionSettings config, string companyId = null)
        {
            // An explicit company id overrides the one in the settings.
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadVendors(connection);
            }
        }

        /// <summary>
        /// Loads vendors from database
        /// </summary>
        private static DataTable LoadVendors(SqlConnection connection)
        {
            string select = @"
					select 
						v.VendId as [Id], 
						v.Name as [Vendor], 
						case v.Vend1099 
							when 1 then 'Yes'
							else 'No'
						end as [1099 Vendor], 
						t.TermsId as [Term], 
						t.Descr as [Term Description], 
						case v.Status 
							when 'A' then 'Active'
							when 'H' then 'Hold'
							when 'I' then 'Inactive'
							when 'O' then 'One Time'
							else '' 
						end as [Status]
					from Vendor v with (nolock)
					left join Terms t on v.Terms = t.TermsId  
					order by v.VendId
				";

            // The table name and the bracketed aliases in the query form the DataTable schema that
            // callers see, so renaming an alias changes a column name downstream.
            DataTable table = new DataTable("VENDORS");
            using (SqlDataAdapter adapter = new SqlDataAdapter(select, connection))
            {
                // The connection is already open, so Fill leaves it open, and the caller's using
                // block closes it.
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>
        /// Loads accounts from database
        /// </summary>
        public static DataTable LoadAccounts(DynSLConnectionSettings config, string companyId = null)
        {
            // The company is resolved through the system database first, so each call opens two
            // connections in turn: one for the lookup and one for the company database.
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadAccounts(connection);
            }
        }

        /// <summary>
        /// Loads accounts from database
        /// </summary>
        private static DataTable LoadAccounts(SqlConnection connection)
        {
            // Active is shown as Yes only for 1 and as No for anything else, including NULL. Rows
            // are sorted by account number. Acct_Cat is the same column that, during posting,
            // decides whether a line must carry a project and a task.
            string select = @"
				select  
					Acct as [GL Code], 
					Descr as [Name],
					AcctType as [Account Type], 
					case Active when 1 then 'Yes' else 'No' end as [Active], 
					ConsolAcct as [Consolidation Account Number],
					UnitofMeas as [UOM],
					Acct_Cat as [Account Category]
				from Account with (nolock)
				order by Acct
			";

            DataTable table = new DataTable("ACCOUNTS");
            using (SqlDataAdapter adapter = new SqlDataAdapter(select, connection))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>
        /// Loads subaccounts from database
        /// </summary>
        public static DataTable LoadSubAccounts(DynSLConnectionSettings config, string companyId = null)
        {
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadSubAccounts(connection);
            }
        }

        /// <summary>
        /// Loads subaccounts from database
        /// </summary>
        private static DataTable LoadSubAccounts(SqlConnection connection)
        {
            // Has the same shape as the account query: Active is mapped to Yes or No, rows are
            // ordered by Sub, and the read takes no locks.
            string select = @"
				select  
					Sub as [Sub], 
					Descr as [Name],
					ConsolSub as [Consolidation SubAccount],
					case Active when 1 then 'Yes' else 'No' end as [Active]
				from SubAcct with (nolock)
				order by Sub      
			";

            DataTable table = new DataTable("SUBACCOUNTS");
            using (SqlDataAdapter adapter = new SqlDataAdapter(select, connection))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>
        /// The project-based loaders differ from the vendor, account and subaccount loaders in that
        /// they also pass the resolved company id into the query as a CpnyId filter.
        /// </summary>
        public static DataTable LoadProjects(DynSLConnectionSettings config, string companyId = null)
        {
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                // The same resolved company id both selects the database and filters the projects
                // by CpnyId.
                return LoadProjects(connection, companyId ?? config?.CompanyId);
            }
        }

        /// <summary>
        /// Loads projects from database
        /// </summary>
        private static DataTable LoadProjects(SqlConnection connection, string companyId)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                // Only projects whose CpnyId equals the parameter are returned. A NULL parameter
                // matches nothing, so the table comes back empty. The left join keeps projects
                // whose manager1 has no PJEMPLOY row, and those get a NULL manager name. order by
                // 1 sorts by the project id column.
                cmd.CommandText = @"
					select 
						p.project as [Id], 
						p.project_desc as [Description],
						p.manager1 [Project Manager], 
						m.emp_name [Project Manager Name]
					from PJPROJ p
					left join PJEMPLOY m on m.employee = p.manager1
					where p.CpnyId = @cmpId
					order by 1     
				";
                cmd.Parameters.Add(new SqlParameter("@cmpId", SqlDbType.VarChar)).Value = (object)companyId ?? DBNull.Value;

                var table = new DataTable("PROJECTS");
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(table);
                }

                // Column 3 is the manager name; a database NULL there is left as it is.
                foreach (DataRow row in table.Rows)
                    if (!row.IsNull(3))
                        row[3] = DecodeManagerName((string)row[3]);

                return table;
            }
        }

        /// <summary>
        /// The resolved company id is used twice: once to pick the database and once to filter the
        /// tasks.
        /// </summary>
        public static DataTable LoadTasks(DynSLConnectionSettings config, string companyId = null)
        {
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadTasks(connection, companyId ?? config?.CompanyId);
            }
        }

        /// <summary>
        /// Loads tasks from database
        /// </summary>
        private static DataTable LoadTasks(SqlConnection connection, string companyId)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                // Id joins the trimmed project and task codes with a dash, so project ' P100 '
                // with task 'T01' gives 'P100-T01'. A task with no PJPROJ row has a NULL p.CpnyId,
                // which fails the where clause, so such tasks are left out despite the left join.
                // Rows are ordered by task, then by project.
                cmd.CommandText = @"
					select 
						RTRIM(LTRIM(t.project)) + '-' + RTRIM(LTRIM(t.pjt_entity)) as [Id], 
						t.pjt_entity as [Task], 
						t.pjt_entity_desc as [Task Description],
						t.project as [Project], 
						p.project_desc as [Project Description]
					from PJPENT t
					left join PJPROJ p on p.project = t.project
					where p.CpnyId = @cmpId
					order by 2, 4   
					";
                cmd.Parameters.Add(new SqlParameter("@cmpId", SqlDbType.VarChar)).Value = (object)companyId ?? DBNull.Value;

                var table = new DataTable("TASKS");
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(table);
                }
                return table;
            }
        }

        /// <summary>
        /// Loads project managers from database
        /// </summary>
        public static DataTable LoadProjectManagers(DynSLConnectionSettings config, string companyId = null)
        {
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadProjectManagers(connection, companyId ?? config?.CompanyId);
            }
        }

        /// <summary>
        /// Lists only the company's employees whose emp_status is 'A', ordered by employee id, and
        /// rewrites each non-NULL name through DecodeManagerName.
        /// </summary>
        private static DataTable LoadProjectManagers(SqlConnection connection, string companyId)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
					select 
						e.employee [Project Manager], 
						e.emp_name [Project Manager Name]
					from PJEMPLOY e
					where e.CpnyId = @cmpId and e.emp_status = 'A'
					order by 1
				";
                cmd.Parameters.Add(new SqlParameter("@cmpId", SqlDbType.VarChar)).Value = (object)companyId ?? DBNull.Value;

                var table = new DataTable("PMANAGERS");
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(table);
                }

                // Column 1 holds the raw name; a database NULL there is left as it is.
                foreach (DataRow row in table.Rows)
                    if (!row.IsNull(1))
                        row[1] = DecodeManagerName((string)row[1]);
                return table;
            }
        }

        /// <summary>
        /// Loads receipts from database
        /// </summary>
        public static DataTable LoadReceipts(DynSLConnectionSettings config, string companyId = null)
        {
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadReceipts(connection, companyId ?? config?.CompanyId);
            }
        }

        /// <summary>
        /// Loads receipts from database
        /// </summary>
        private static DataTable LoadReceipts(SqlConnection connection, string companyId)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                // ID joins the trimmed receipt number and the line ref with an underscore, so
                // 'R0001 ' with line '00002' gives 'R0001_00002'. Receipt Quantity is the part not
                // yet vouched, Qty minus QtyVouched, so 10 received with 4 vouched shows 6. The
                // inner joins drop receipt lines that have no matching PO line or receipt header.
                cmd.CommandText = @"
					SELECT
						CONCAT(RTRIM([POTran].RcptNbr), '_', [POTran].LineRef) AS ID,
						[POTran].RcptNbr AS [Receipt Number],
						[POTran].LineRef AS [Receipt Line Ref],
						[POTran].PONbr AS [PO Number],
						[POTran].POLIneRef AS [PO Line Ref],
						[POTran].InvtID AS [Inventory ID],
						[POTran].Qty - [POTran].QtyVouched AS [Receipt Quantity], -- TODO Or [POTran].RcptQty instead of Qty ??
						[PurOrdDet].QtyOrd AS [PO Quantity],
						[POTran].SiteID AS [Site ID],
						[POTran].UnitDescr AS [Unit Description], -- TODO Or [POTran].RcptUnitDescr ??
						[POTran].UnitCost AS [Unit Cost],
						[POTran].CuryUnitCost AS [CuryUnitCost],
						[POTran].ExtCost AS [ExtCost],
						[POTran].CuryExtCost AS [CuryExtCost],
						[POTran].TranDesc AS [Description]
					FROM
						[POTran]
						JOIN [PurOrdDet]
							ON [POTran].PONbr = [PurOrdDet].PONbr AND [POTran].POLIneRef = [PurOrdDet].LineRef
						JOIN [POReceipt]
							ON [POTran].RcptNbr = [POReceipt].RcptNbr
					WHERE
						[POTran].CpnyID = @cmpId AND 
						[POReceipt].Rlsed = 1 AND
						[POReceipt].VouchStage <> 'F' AND
						[POReceipt].RcptType <> 'X' AND
						[POTran].VouchStage <> 'F'
					ORDER BY 1;
				";
                // CpnyID filters on the POTran lines. The other conditions keep only released
                // receipts whose header and line VouchStage are not 'F' and whose RcptType is not
                // 'X'.
                cmd.Parameters.Add(new SqlParameter("@cmpId", SqlDbType.VarChar)).Value = (object)companyId ?? DBNull.Value;

                DataTable contextTable = new DataTable("RECEIPTS");
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(contextTable);
                }

                return contextTable;
            }
        }

        /// <summary>
        /// Returns one row per detail line of the resolved company's purchase orders. It uses the
        /// same two-step connection as the other company loaders.
        /// </summary>
        public static DataTable LoadPurchaseOrderLines(DynSLConnectionSettings config, string companyId = null)
        {
            using (SqlConnection connection = ConnectCompanyDatabase(config, companyId ?? config?.CompanyId))
            {
                return LoadPurchaseOrderLines(connection, companyId ?? config?.CompanyId);
            }
        }

        private static DataTable LoadPurchaseOrderLines(SqlConnection connection, string companyId)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                // ID joins the trimmed PO number and the line ref with '_', so 'PO123' with
                // '00001' gives 'PO123_00001'. Orders with VouchStage 'F' or Status 'X' are
                // excluded, and the inner join drops orders with no detail lines. Header vendor
                // and project sit beside the line's project, task, account and subaccount, so the
                // PO Project and Project columns can differ.
                cmd.CommandText = @"
					select
						concat(RTRIM(LTRIM([PurchOrd].PONbr)), '_', [PurOrdDet].LineRef) as ID,
						[PurchOrd].PONbr as [PO Number],
						[PurchOrd].VendID as [Vendor ID],
						[PurchOrd].VendName as [Vendor Name],
						[PurchOrd].ProjectID as [PO Project],
						[PurOrdDet].LineRef as [Line Ref],
						[PurOrdDet].PurchaseType as [Purchase Type],
						[PurOrdDet].InvtID as [Inventory ID],
						[PurOrdDet].SiteID as [Site ID],
						[PurOrdDet].QtyOrd as [Quantity],
						[PurOrdDet].PurchUnit as [Purchase Unit],
						[PurOrdDet].UnitCost as [UnitCost],
						[PurOrdDet].ExtCost as [ExtCost],						
						[PurOrdDet].CuryUnitCost as [PO CuryUnitCost],
						[PurOrdDet].CuryExtCost as [CuryExtCost],
						[PurOrdDet].PurAcct as [Account],
						[PurOrdDet].ProjectID as [Project],
						[PurOrdDet].TaskID as [Task],
						[PurOrdDet].PurSub as [Subaccount],
						[PurOrdDet].TranDesc as [Description]
					from
						[PurchOrd]
						inner join [PurOrdDet] on [PurOrdDet].PONbr = [PurchOrd].PONbr
					where [PurchOrd].CpnyID = @cmpId and [PurchOrd].VouchStage <> 'F' and [PurchOrd].Status <> 'X'	
					order by 1
				";
                cmd.Parameters.Add(new SqlParameter("@cmpId", SqlDbType.VarChar)).Value = (object)companyId ?? DBNull.Value;

                DataTable contextTable = new DataTable("PO_LINES");
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(contextTable);
                }

                return contextTable;
            }
        }

        /// <summary>
        /// Holds the AP setup values posting needs. ChkAcct and ChkSub become the voucher's cash
        /// account and subaccount, and CurrPerNbr is the fallback post period. LastBatchNumber and
        /// LastRefNumber are the bases for the next numbers, and GLPostOpt is copied onto a new
        /// batch.
        /// </summary>
        private class SetupInfo
        {
            public string ChkAcct { get; set; }
            public string ChkSub { get; set; }
            public string CurrPerNbr { get; set; }
            public string LastBatchNumber { get; set; }
            public string LastRefNumber { get; set; }
            public string GLPostOpt { get; set; }
        }

        /// <summary>
        /// Reads the single AP setup row; a missing row throws because posting cannot number
        /// batches or documents without it.
        /// </summary>
        private static SetupInfo GetAPSetup(SqlConnection connection, SqlTransaction transaction = null)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Only the row with SetupId 'AP' is read. The column order here must match the
                // ReadString indexes below.
                cmd.CommandText = "select ChkAcct, ChkSub, CurrPerNbr, LastBatNbr, LastRefNbr, GLPostOpt from APSetup where SetupId = 'AP'";
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new Exception("APSetup is empty");

                    // Trimming matters for numbering. BuildNextStringNumber pads to the string's
                    // length, so '000123  ' with trailing spaces would otherwise parse as 123 and
                    // produce '00000124' instead of '000124'.
                    return new SetupInfo
                    {
                        ChkAcct = ReadString(reader, 0),
                        ChkSub = ReadString(reader, 1),
                        CurrPerNbr = ReadString(reader, 2),
                        LastBatchNumber = ReadString(reader, 3),
                        LastRefNumber = ReadString(reader, 4),
                        GLPostOpt = ReadString(reader, 5)
                    };
                }
            }
        }

        /// <summary>
        /// LedgerId becomes the ledger id of a newly created batch; when the lookup returns null,
        /// CreateBatch falls back to its default.
        /// </summary>
        private class GLSetupInfo
        {
            public string CompanyId { get; set; }
            public string LedgerId { get; set; }
        }

        /// <summary>
        /// Looks up one company's GL setup row. A null company id is sent as an empty string, which
        /// matches only a row whose CpnyId is empty.
        /// </summary>
        private static GLSetupInfo GetCompanyGLSetup(string companyId, SqlConnection connection, SqlTransaction transaction = null)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "select s.CpnyId, s.LedgerId from GLSetup s where s.SetupId = 'GL' and s.CpnyId = @cpnyid";
                // Returns null when the company has no GL setup; CreateBatch then falls back to
                // its default ledger id.
                cmd.Parameters.Add(new SqlParameter("@cpnyid", SqlDbType.VarChar)).Value = companyId ?? "";
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    return new GLSetupInfo
                    {
                        CompanyId = ReadString(reader, 0),
                        LedgerId = ReadString(reader, 1)
                    };
                }
            }
        }

        /// <summary>
        /// Holds a snapshot of one Batch row. PostVoucher decides whether to reuse the batch from
        /// IsReleased, CompanyId and EditScreenNumber.
        /// </summary>
        private class BatchInfo
        {
            public string BatchNumber { get; set; }
            public string Module { get; set; }
            public string CompanyId { get; set; }
            public string Status { get; set; }
            public bool IsReleased { get; set; }
            public decimal ControlTotal { get; set; }
            public decimal CurrencyControlTotal { get; set; }
            public string GLPostOptions { get; set; }
            public int NumberCycle { get; set; }
            public string PeriodEnter { get; set; }
            public string PeriodPost { get; set; }
            public string EditScreenNumber { get; set; }
        }

        /// <summary>
        /// Returns null for a blank batch number or when no batch with that number and module
        /// exists.
        /// </summary>
        private static BatchInfo GetBatchInfo(string batchNumber, string module, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrWhiteSpace(batchNumber))
                return null;
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Both the number and the module must match. The selected column order must agree
                // with the reader indexes used below.
                cmd.CommandText = "select BatNbr, Module, CpnyID, Status, RlSed, CtrlTot, CuryCtrlTot, GLPostOpt, NbrCycle, PerEnt, PerPost, EditScrnNbr from Batch where BatNbr = @batNbr and Module = @module";
                cmd.Parameters.Add(new SqlParameter("@batNbr", SqlDbType.VarChar)).Value = (object)batchNumber;
                cmd.Parameters.Add(new SqlParameter("@module", SqlDbType.VarChar)).Value = (object)module ?? "";
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    // RlSed counts as released only when its integer value is above zero. A NULL
                    // RlSed gives null, and null > 0 is false, so such a batch counts as
                    // unreleased. NULL control totals and cycle counts read as 0.
                    return new BatchInfo
                    {
                        BatchNumber = ReadString(reader, 0),
                        Module = ReadString(reader, 1),
                        CompanyId = ReadString(reader, 2),
                        Status = ReadString(reader, 3),
                        IsReleased = ReadInt(reader, 4) > 0,
                        ControlTotal = ReadDecimal(reader, 5) ?? 0,
                        CurrencyControlTotal = ReadDecimal(reader, 6) ?? 0,
                        GLPostOptions = ReadString(reader, 7),
                        NumberCycle = ReadInt(reader, 8) ?? 0,
                        PeriodEnter = ReadString(reader, 9),
                        PeriodPost = ReadString(reader, 10),
                        EditScreenNumber = ReadString(reader, 11)
                    };
                }
            }
        }

        /// <summary>
        /// Width is kept from the current maximum, e.g. "000099" yields "000100"; with no numeric
        /// maximum it starts at "000001".
        /// </summary>
        private static string GetNextBatchNumber(string module, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(module))
                throw new ArgumentNullException(nameof(module));
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // max(BatNbr) compares strings, so numbers of mixed widths may not give the
                // numeric maximum.
                cmd.CommandText = "select max(BatNbr) from Batch where Module = @module";
                cmd.Parameters.Add(new SqlParameter("@module", SqlDbType.VarChar)).Value = (object)module;
                int current = 0;
                int len = 6;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The value is trimmed before parsing, so padding spaces do not widen the
                        // width taken from s.Length.
                        string s = reader.IsDBNull(0) ? null : reader.GetString(0)?.Trim();
                        int n;
                        if (int.TryParse(s, out n))
                        {
                            current = n;
                            len = s.Length;
                        }
                    }
                }
                int next = current + 1;
                // If the incremented value gains a digit, the result is longer than before, e.g.
                // "999" gives "1000".
                return next.ToString().PadLeft(len, '0');
            }
        }

        /// <summary>
        /// Returns null for a non-integer input so the caller can fall back to a database scan;
        /// e.g. "0041" gives "0042".
        /// </summary>
        private static string BuildNextStringNumber(string currentNumber)
        {
            // int.TryParse fails for null, empty or non-numeric text and for values beyond the int
            // range. Any of these returns null, and the caller then reads the database maximum
            // instead.
            int num;
            if (int.TryParse(currentNumber, out num))
                return (num + 1).ToString().PadLeft(currentNumber.Length, '0');
            return null;
        }

        /// <summary>
        /// Writes the new last batch number into the AP setup row inside the posting transaction. A
        /// blank number throws before any update is sent.
        /// </summary>
        private static void UpdateAPSetupLastBatchNumber(string batchNumber, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(batchNumber))
                throw new ArgumentNullException(nameof(batchNumber));
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "update apsetup set lastbatnbr= @batch where setupid= 'AP'";
                cmd.Parameters.Add(new SqlParameter("@batch", SqlDbType.VarChar)).Value = (object)batchNumber ?? "";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the reference number into the AP setup row. PostVoucher calls it once, after
        /// every line has been inserted, so a failure in the loop leaves LastRefNbr untouched.
        /// </summary>
        private static void UpdateAPSetupLastLastRefNumber(string refNumber, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(refNumber))
                throw new ArgumentNullException(nameof(refNumber));
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "update apsetup set LastRefNbr= @nbr where setupid= 'AP'";
                cmd.Parameters.Add(new SqlParameter("@nbr", SqlDbType.VarChar)).Value = (object)refNumber ?? "";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a held batch in the base currency at rate 1; both entry and post periods are the
        /// given period.
        /// </summary>
        private static void CreateBatch(
            CompanyDatabaseInfo company,
            string batchNumber,
            string postPeriod,
            decimal total,
            string desc,
            DateTime date,
            string editScreenNumber,
            string glPostOpt,
            string ledgerId,
            string module,
            string jrnlType,
            SqlConnection connection,
            SqlTransaction transaction = null)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Values are matched to columns by position, so adding a column means editing both
                // lists in the same order. @total fills both drtot and curydrtot, and @dt fills
                // both crtd_datetime and lupd_datetime. The batch type is 'N', the currency
                // multiply/divide flag is 'M', and vobatnbrforpp is empty.
                cmd.CommandText = @"
insert batch 
(
	basecuryid,			
	batnbr,				
	battype,			
	cpnyid,				
	crtd_datetime,	
	CtrlTot,    
	CuryCtrlTot,
	crtot,				
	curycrtot,			
	drtot,				
	curydrtot,	
	curyeffdate,		
	curyid,				
	curymultdiv,		
	curyrate,			
	descr,				
	glpostopt,			
	jrnltype,			
	ledgerid,			
	lupd_datetime,		
	module,				
	perent,				
	perpost,			
	status,				
	vobatnbrforpp,
	EditScrnNbr,
	crtd_prog,		
	crtd_user
)  
values ( 
	@basecuryid, 
	@batnbr, 
	'N', 
	@cpnyid, 
	@dt,  
	0,  
	0,	
	0,  
	0,  
	@total, 
	@total, 
	@curyeffdate, 
	@basecuryid, 
	'M', 
	1, 
	@descr,    
	@glpostopt, 
	@jrnltype, 
	@ledgerid, 
	@dt,  
	@module, 
	@per, 
	@per,   
	'H',  
	'',
	@editScrnNbr,
	@crtdprog, 
	@crtduser
)";
                cmd.Parameters.Add(new SqlParameter("@basecuryid", SqlDbType.VarChar)).Value = (object)company.BaseCurrency;
                cmd.Parameters.Add(new SqlParameter("@batnbr", SqlDbType.VarChar)).Value = (object)batchNumber ?? "";
                cmd.Parameters.Add(new SqlParameter("@cpnyid", SqlDbType.VarChar)).Value = (object)company.Id;
                cmd.Parameters.Add(new SqlParameter("@total", SqlDbType.Decimal)).Value = (object)total;
                // Values are cut to the column widths before insert, here 30 characters for the
                // description.
                cmd.Parameters.Add(new SqlParameter("@descr", SqlDbType.VarChar)).Value = (object)Substring(desc, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@per", SqlDbType.VarChar)).Value = (object)postPeriod ?? "";
                // curyeffdate gets only the date part, while the created and updated stamps share
                // the full timestamp. SQL SmallDateTime keeps values only to the minute.
                cmd.Parameters.Add(new SqlParameter("@curyeffdate", SqlDbType.SmallDateTime)).Value = (object)date.Date;
                cmd.Parameters.Add(new SqlParameter("@dt", SqlDbType.SmallDateTime)).Value = (object)date;
                cmd.Parameters.Add(new SqlParameter("@jrnltype", SqlDbType.VarChar)).Value = (object)jrnlType ?? "";
                // A missing GL ledger id is replaced by "0000000000".
                cmd.Parameters.Add(new SqlParameter("@ledgerid", SqlDbType.VarChar)).Value = (object)ledgerId ?? "0000000000";
                cmd.Parameters.Add(new SqlParameter("@module", SqlDbType.VarChar)).Value = (object)module ?? "";
                cmd.Parameters.Add(new SqlParameter("@editScrnNbr", SqlDbType.VarChar)).Value = (object)editScreenNumber ?? "";
                cmd.Parameters.Add(new SqlParameter("@crtdprog", SqlDbType.VarChar)).Value = (object)CrtdProg;
                cmd.Parameters.Add(new SqlParameter("@crtduser", SqlDbType.VarChar)).Value = (object)CrtdUser;
                cmd.Parameters.Add(new SqlParameter("@glpostopt", SqlDbType.VarChar)).Value = (object)glPostOpt ?? "";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the amount to both debit totals of the batch matching number and module; no row
        /// matches if it does not exist.
        /// </summary>
        private static void UpdateBatch(
            string batchNumber,
            decimal addTotal,
            string module,
            SqlConnection connection,
            SqlTransaction transaction = null)
        {
            // The update adds to the stored totals rather than replacing them. A batch at 150.00
            // that receives a 75.50 voucher ends at 225.50 in both DrTot and CuryDrTot.
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"
update Batch set 
	DrTot = DrTot + @total,
	CuryDrTot = CuryDrTot + @total
 where BatNbr = @batnbr and Module = @module
";
                cmd.Parameters.Add(new SqlParameter("@batnbr", SqlDbType.VarChar)).Value = (object)batchNumber ?? "";
                cmd.Parameters.Add(new SqlParameter("@module", SqlDbType.VarChar)).Value = (object)module ?? "";
                cmd.Parameters.Add(new SqlParameter("@total", SqlDbType.Decimal)).Value = (object)addTotal;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// All other columns of APRefNbr get empty strings, zeros or 1900-01-01 as blank values.
        /// </summary>
        private static void CreateAPRefNumber(
            string refNumber,
            SqlConnection connection,
            SqlTransaction transaction = null)
        {
            // Registers the new reference number in APRefNbr inside the posting transaction.
            // Values are positional: @dt fills both timestamps and the s4future07, s4future08,
            // user7 and user8 date columns.
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"
insert  APRefNbr (
	crtd_datetime,
	crtd_prog,
	crtd_user,
	lupd_datetime,
	lupd_prog,
	lupd_user,
	refnbr,
	s4future01,
	s4future02,
	s4future03,
	s4future04,
	s4future05,
	s4future06,
	s4future07,
	s4future08,
	s4future09,
	s4future10,
	s4future11,
	s4future12,
	user1,
	user2,
	user3,
	user4,
	user5,
	user6,
	user7,
	user8
)  
values (@dt, '', '', @dt, '', '', @refNumber, '', '', 0, 0, 0, 0, @dt, @dt, 0, 0, '', '', '', '', 0, 0, '', '', @dt, @dt)
";
                // 1900-01-01 stands for an empty date in the SmallDateTime columns.
                DateTime dt = new DateTime(1900, 1, 1);
                // refNumber is sent without a fallback. PostVoucher passes the result of
                // BuildNextStringNumber or, when that is null, GetNextAPDocRefNumber, and the
                // latter never returns null.
                cmd.Parameters.Add(new SqlParameter("@refNumber", SqlDbType.VarChar)).Value = (object)refNumber;
                cmd.Parameters.Add(new SqlParameter("@dt", SqlDbType.SmallDateTime)).Value = (object)dt;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same width-preserving scheme as GetNextBatchNumber, taken from the string maximum of
        /// APDoc.RefNbr.
        /// </summary>
        private static string GetNextAPDocRefNumber(SqlConnection connection, SqlTransaction transaction = null)
        {
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // The maximum is taken over all APDoc rows with no filter on company or document
                // type, and it is compared as a string.
                cmd.CommandText = "select max(refnbr) from APDoc";
                int current = 0;
                int len = 6;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string s = reader.IsDBNull(0) ? null : reader.GetString(0)?.Trim();
                        int n;
                        if (int.TryParse(s, out n))
                        {
                            current = n;
                            len = s.Length;
                        }
                    }
                }
                int next = current + 1;
                return next.ToString().PadLeft(len, '0');
            }
        }

        /// <summary>
        /// Inserts the voucher header ('VO', status 'A') with the original amount and open balance
        /// both equal to the voucher total.
        /// </summary>
        private static void CreateAPDoc(
            CompanyDatabaseInfo companyInfo,
            string batchNumber,
            string docRefNumber,
            DynSLVoucher voucher,
            VendorInfo vendor,
            SetupInfo setup,
            string postPeriod,
            DateTime date,
            SqlConnection connection,
            SqlTransaction transaction = null)
        {
            DateTime dtEmpty = new DateTime(1900, 1, 1);
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                // Values are listed in blocks of ten that follow the column groups above. @total
                // fills curydocbal, curyorigdocamt, docbal and origdocamt. @discount fills
                // curydiscbal and discbal, and @postPeriod fills perent and perpost. Constants
                // include currency multiply/divide 'M' at rate 1, docclass 'N', opendoc 1, payment
                // method 'C' and doctype 'VO'.
                cmd.CommandText = @"
insert APDoc 
(
	acct,			
	applydate,		
	batnbr,			
	cashacct,		
	cashsub,		
	clearamt,		
	codetype,		
	cpnyid,			
	crtd_datetime,	
	currentnbr,		

	curybwamt,		
	curydiscbal,	
	curydisctkn,	
	curydocbal,		
	curyeffdate,	
	curyid,			
	curymultdiv,	
	curyorigdocamt, 
	curypmtamt,		
	curyrate,		

	curyratetype,	
	curytaxtot00,	
	curytaxtot01,	
	curytaxtot02,	
	curytaxtot03,	
	curytxbltot00,	
	curytxbltot01,	
	curytxbltot02,	
	curytxbltot03,	
	cycle,			

	dfltdetail,		
	directdeposit,	
	discbal,		
	discdate,		
	disctkn,		
	doc1099,		
	docbal,			
	docclass,		
	docdate,		
	docdesc,		

	doctype,		
	duedate,		
	econfirm,		
	estatus,		
	excludefreight, 
	freightamt,		
	installnbr,		
	invcdate,		
	invcnbr,		
	lccode,			

	linecntr,		
	lupd_datetime,	
	masterdocnbr,	
	nbrcycle,		
	noteid,			
	opendoc,		
	origdocamt,		
	paydate,		
	payholddesc,	
	pc_status,		

	perclosed,		
	perent,			
	perpost,		
	pmtamt,			
	pmtid,			
	pmtmethod,		
	ponbr,			
	prepay_refnbr,	
	projectid,		
	refnbr,			

	status,			
	sub,			
	subcontract,	
	terms,			
	vendid,			
	vendname,
	user1,			
	user2,			
	user3,			
	user4,	

	user5,			
	user6,			
	user7,			
	user8,
	crtd_prog,		
	crtd_user
)  
values ( 
	@acct, @applydate, @batnbr, @cashacct, @cashsub, 0, '', @cpnyid, @upd_datetime, 1, 
	0, @discount, 0, @total, @curyeffdate, @curyid, 'M', @total, 0, 1, 
	'', 0, 0, 0, 0, 0, 0, 0, 0, 1, 
	0, '', @discount, @discdate, 0, 0, @total, 'N', @docdate, @docdesc, 
	'VO', @duedate, '', '', '0', @freightamt, 0, @invcdate, @invcnbr, '', 
	@lineCount, @upd_datetime, '', 0, 0, 1, @total, @paydate, '', '', 
	'', @postPeriod, @postPeriod, 0, '', 'C', @ponbr, '', '', @refnbr, 
	'A', @sub, @subcontract, @terms, @vendid, @vendname, @user1, @user2, @user3, @user4, 
	@user5, @user6, @user7, @user8, @crtdprog, @crtduser
)";
                // docRefNumber has no fallback; it is the same value PostVoucher has just inserted
                // into APRefNbr.
                cmd.Parameters.Add(new SqlParameter("@refnbr", SqlDbType.VarChar)).Value = (object)docRefNumber;
                cmd.Parameters.Add(new SqlParameter("@upd_datetime", SqlDbType.SmallDateTime)).Value = (object)date;
                cmd.Parameters.Add(new SqlParameter("@vendid", SqlDbType.VarChar)).Value = (object)vendor.Id ?? "";
                // The vendor name is cut to 60 characters. The header's account and subaccount are
                // the vendor's AP account and subaccount, while the cash account and subaccount
                // come from AP setup.
                cmd.Parameters.Add(new SqlParameter("@vendname", SqlDbType.VarChar)).Value = (object)Substring(vendor.Name, 60) ?? "";
                cmd.Parameters.Add(new SqlParameter("@sub", SqlDbType.VarChar)).Value = (object)vendor.APSubAccount ?? "";
                cmd.Parameters.Add(new SqlParameter("@terms", SqlDbType.VarChar)).Value = (object)voucher.TermsId ?? "";
                cmd.Parameters.Add(new SqlParameter("@acct", SqlDbType.VarChar)).Value = (object)vendor.APAccount ?? "";
                cmd.Parameters.Add(new SqlParameter("@batnbr", SqlDbType.VarChar)).Value = (object)batchNumber ?? "";
                cmd.Parameters.Add(new SqlParameter("@cashacct", SqlDbType.VarChar)).Value = (object)setup.ChkAcct ?? "";
                cmd.Parameters.Add(new SqlParameter("@cashsub", SqlDbType.VarChar)).Value = (object)setup.ChkSub ?? "";
                cmd.Parameters.Add(new SqlParameter("@cpnyid", SqlDbType.VarChar)).Value = (object)companyInfo.Id ?? "";
                // Casting a decimal? with no value to object gives null, so the ?? 0 fallback
                // applies when Total is missing. Discount and the user3 and user4 numbers work the
                // same way.
                cmd.Parameters.Add(new SqlParameter("@total", SqlDbType.Decimal)).Value = (object)voucher.Total ?? 0;
                cmd.Parameters.Add(new SqlParameter("@discount", SqlDbType.Decimal)).Value = (object)voucher.Discount ?? 0;
                cmd.Parameters.Add(new SqlParameter("@curyid", SqlDbType.VarChar)).Value = (object)companyInfo.BaseCurrency ?? "";
                // The .Value calls assume PostVoucher has filled all these dates; a null date
                // throws InvalidOperationException.
                cmd.Parameters.Add(new SqlParameter("@docdate", SqlDbType.SmallDateTime)).Value = (object)voucher.PostingDate.Value.Date;
                cmd.Parameters.Add(new SqlParameter("@curyeffdate", SqlDbType.SmallDateTime)).Value = (object)voucher.PostingDate.Value.Date;
                cmd.Parameters.Add(new SqlParameter("@invcdate", SqlDbType.SmallDateTime)).Value = (object)voucher.InvoiceDate.Value.Date;
                cmd.Parameters.Add(new SqlParameter("@discdate", SqlDbType.SmallDateTime)).Value = (object)voucher.DiscountDate.Value.Date;
                cmd.Parameters.Add(new SqlParameter("@duedate", SqlDbType.SmallDateTime)).Value = (object)voucher.DueDate.Value.Date;
                cmd.Parameters.Add(new SqlParameter("@paydate", SqlDbType.SmallDateTime)).Value = (object)voucher.PayDate.Value.Date;
                // applydate comes from CheckDate, which PostVoucher defaults to the posting date.
                cmd.Parameters.Add(new SqlParameter("@applydate", SqlDbType.SmallDateTime)).Value = (object)voucher.CheckDate.Value.Date;
                // Text fields are cut to their column widths: invoice number 15, description 30,
                // PO number 10 and subcontract 16.
                cmd.Parameters.Add(new SqlParameter("@invcnbr", SqlDbType.VarChar)).Value = (object)Substring(voucher.InvoiceNumber, 15) ?? "";
                cmd.Parameters.Add(new SqlParameter("@docdesc", SqlDbType.VarChar)).Value = (object)Substring(voucher.DocDescription, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@ponbr", SqlDbType.VarChar)).Value = (object)Substring(voucher.PONumber, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@subcontract", SqlDbType.VarChar)).Value = (object)Substring(voucher.SubContract, 16) ?? "";
                cmd.Parameters.Add(new SqlParameter("@postPeriod", SqlDbType.VarChar)).Value = (object)postPeriod ?? "";
                // LineCntr holds the number of transactions that are inserted as APTran rows.
                cmd.Parameters.Add(new SqlParameter("@lineCount", SqlDbType.Int)).Value = (object)voucher.Transactions.Count;
                cmd.Parameters.Add(new SqlParameter("@freightamt", SqlDbType.Decimal)).Value = (object)voucher.FreightAmount;
                cmd.Parameters.Add(new SqlParameter("@user1", SqlDbType.VarChar)).Value = (object)Substring(voucher.User1, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user2", SqlDbType.VarChar)).Value = (object)Substring(voucher.User2, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user3", SqlDbType.Decimal)).Value = (object)voucher.User3 ?? 0;
                cmd.Parameters.Add(new SqlParameter("@user4", SqlDbType.Decimal)).Value = (object)voucher.User4 ?? 0;
                cmd.Parameters.Add(new SqlParameter("@user5", SqlDbType.VarChar)).Value = (object)Substring(voucher.User5, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user6", SqlDbType.VarChar)).Value = (object)Substring(voucher.User6, 10) ?? "";
                // Empty user date fields use the 1900-01-01 blank date instead of NULL.
                cmd.Parameters.Add(new SqlParameter("@user7", SqlDbType.SmallDateTime)).Value = (object)(voucher.User7 ?? dtEmpty);
                cmd.Parameters.Add(new SqlParameter("@user8", SqlDbType.SmallDateTime)).Value = (object)(voucher.User8 ?? dtEmpty);
                cmd.Parameters.Add(new SqlParameter("@crtdprog", SqlDbType.VarChar)).Value = (object)CrtdProg;
                cmd.Parameters.Add(new SqlParameter("@crtduser", SqlDbType.VarChar)).Value = (object)CrtdUser;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the voucher's reference number into POReceipt.APRefno for the transaction's
        /// receipt number, using the posting transaction so a rollback undoes it too.
        /// </summary>
        private static void UpdateAPRefInReceipt(
            DynSLVoucherTransaction transaction,
            string apRefNo,
            SqlConnection connection,
            SqlTransaction sqlTransaction)
        {
            // A blank receipt number throws before any update, since it would match no receipt.
            if (string.IsNullOrWhiteSpace(transaction.Receipt.RcptNbr))
                throw new Exception("Empty receipt number.");

            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = sqlTransaction;
                cmd.CommandText = @"
UPDATE POReceipt
SET APRefno = @aprefno
WHERE RcptNbr = @rcptnbr;
";
                // The receipt number is sent as given, neither trimmed nor cut, while CreateAPTran
                // cuts the same value to 10 characters for APTran.
                cmd.Parameters.Add(new SqlParameter("@aprefno", SqlDbType.VarChar)).Value = apRefNo;
                cmd.Parameters.Add(new SqlParameter("@rcptnbr", SqlDbType.VarChar)).Value = transaction.Receipt.RcptNbr;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one debit line ('D', 'VO') for the voucher; lineIndex becomes both LineId and
        /// LineRef.
        /// </summary>
        private static void CreateAPTran(
            CompanyDatabaseInfo companyInfo,
            DynSLVoucher voucher,
            DynSLVoucherTransaction transaction,
            int lineIndex,
            string batchNumber,
            string docRefNumber,
            VendorInfo vendor,
            string postPeriod,
            string pcFlag,
            string pcStatus,
            DateTime date,
            string costType,
            SqlConnection connection,
            SqlTransaction sqlTransaction = null)
        {
            DateTime dtEmpty = new DateTime(1900, 1, 1);
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = sqlTransaction;
                // Values are positional, in blocks of ten that follow the column groups. @amount
                // fills curytranamt and tranamt, and @unitprice fills curyunitprice and unitprice.
                // @emptydate fills s4future07, s4future08 and servicedate. Constants include drcr
                // 'D', jrnltype 'AP', trantype 'VO', linenbr -32768, taxcalced 'Y' and rate 1 with
                // 'M'.
                cmd.CommandText = @"
insert APTran (
	acct,					
	acctdist,			
	alternateid,		
	applied_pprefnbr,	
	batnbr,					
	bomlineref,			
	boxnbr,					
	component,			
	costtype,			
	costtypewo,			

	cpnyid,			
	crtd_datetime,	
	crtd_prog,		
	crtd_user,		
	curyid,			
	curymultdiv,	
	curypoextprice,	
	curypounitprice,
	curyppv,		
	curyrate,		
	
	curytaxamt00,	
	curytaxamt01,	
	curytaxamt02,	
	curytaxamt03,	
	curytranamt,	
	curytxblamt00,	
	curytxblamt01,	
	curytxblamt02,	
	curytxblamt03,	
	curyunitprice,	
	
	drcr,			
	employee,		
	employeeid,		
	excpt,			
	extrefnbr,		
	fiscyr,			
	installnbr,		
	invctypeid,		
	invtid,			
	jobrate,		

	jrnltype,		
	labor_class_cd,	
	lccode,			
	lineid,			
	linenbr,		
	lineref,		
	linetype,		
	lupd_datetime,	
	lupd_prog,		
	lupd_user,		

	masterdocnbr,	
	noteid,			
	pc_flag,		
	pc_id,			
	pc_status,		
	perent,			
	perpost,		
	pmtmethod,		
	poextprice,		
	polineref,		
	
	ponbr,			 
	poqty,			
	pounitprice,	
	ppv,			
	projectid,		
	qty,			
	qtyvar,			
	rcptlineref,	
	rcptnbr,		
	rcptqty,		

	refnbr,			
	rlsed,			
	s4future01,		
	s4future02,		
	s4future03,		
	s4future04,		
	s4future05,		
	s4future06,		
	s4future07,		
	s4future08,		

	s4future09,		
	s4future10,		
	s4future11,		
	s4future12,		
	servicedate,	
	siteid,			
	solineref,		
	soordnbr,		
	sotypeid,		
	sub,			

	taskid,			
	taxamt00,		
	taxamt01,		
	taxamt02,		
	taxamt03,		
	taxcalced,		
	taxcat,			
	taxid00,		
	taxid01,		
	taxid02,		

	taxid03,		
	taxiddflt,		
	tranamt,		
	tranclass,		
	trandate,		
	trandesc,		
	trantype,		
	txblamt00,		
	txblamt01,		
	txblamt02,		
	
	txblamt03,	
	unitdesc,		
	unitprice,		
	user1,			
	user2,			
	user3,			
	user4,			
	user5,			
	user6,			
	user7,			

	user8,			
	vendid,			
	wonbr,			
	wostepnbr		
)  
values ( 
	@acct, 0, '', '', @batnbr, '', @boxNbr, '', @costtype, '', 
	@cpnyid, @crtd_datetime, @crtdprog, @crtduser, @curyid, 'M', @curypoextprice, @curypounitprice, @curyppv, 1, 
	0, 0, 0, 0, @amount, 0, 0, 0, 0, @unitprice, 
	'D', '', @employeeid, 0, '', @fiscyr, 0, '', @invtid, 0, 
	'AP', '', '', @lineid, -32768, @lineref, @linetype, @lupd_datetime, '', '', 
	'', 0, @pcFlag, '', @pcStatus, @postPeriod, @postPeriod, '', @poextprice, @polineref, 
	@ponbr, @poqty, @pounitprice, @ppv, @projectid, @qty, @qtyvar, @rcptlineref, @rcptnbr, @rcptqty, 
	@refnbr, 0, '', '', 0, 0, 0, 0, @emptydate, @emptydate, 
	@s4future09, 0, '', '', @emptydate, @siteid, '', '', '', @sub, 
	@taskId, 0, 0, 0, 0, 'Y', @taxcat, '', '', '', 
	'', '', @amount, '', @trandate, @trandesc, 'VO', 0, 0, 0, 
	0, @unitdesc, @unitprice, @user1, @user2, @user3, @user4, @user5, @user6, @user7, 
	@user8, @vendid, '', ''
)";
                cmd.Parameters.Add(new SqlParameter("@batnbr", SqlDbType.VarChar)).Value = (object)batchNumber ?? "";
                cmd.Parameters.Add(new SqlParameter("@refnbr", SqlDbType.VarChar)).Value = (object)docRefNumber ?? "";
                cmd.Parameters.Add(new SqlParameter("@acct", SqlDbType.VarChar)).Value = (object)transaction.AccountId ?? "";
                cmd.Parameters.Add(new SqlParameter("@sub", SqlDbType.VarChar)).Value = (object)transaction.SubAccountId ?? "";
                cmd.Parameters.Add(new SqlParameter("@taskId", SqlDbType.VarChar)).Value = (object)transaction.TaskId ?? "";
                cmd.Parameters.Add(new SqlParameter("@cpnyid", SqlDbType.VarChar)).Value = (object)companyInfo.Id ?? "";
                cmd.Parameters.Add(new SqlParameter("@projectid", SqlDbType.VarChar)).Value = (object)transaction.ProjectId ?? "";
                cmd.Parameters.Add(new SqlParameter("@employeeid", SqlDbType.VarChar)).Value = (object)transaction.EmployeeId ?? "";
                // The 1099 box is cut to 2 characters. For 1099 vendors PostVoucher has already
                // replaced an empty box with the vendor's default.
                cmd.Parameters.Add(new SqlParameter("@boxNbr", SqlDbType.VarChar)).Value = (object)Substring(transaction.Ten99Box, 2) ?? "";
                cmd.Parameters.Add(new SqlParameter("@crtd_datetime", SqlDbType.SmallDateTime)).Value = (object)date;
                cmd.Parameters.Add(new SqlParameter("@lupd_datetime", SqlDbType.SmallDateTime)).Value = (object)date;
                cmd.Parameters.Add(new SqlParameter("@curyid", SqlDbType.VarChar)).Value = (object)companyInfo.BaseCurrency ?? "";
                cmd.Parameters.Add(new SqlParameter("@amount", SqlDbType.Decimal)).Value = (object)transaction.Total ?? 0;
                cmd.Parameters.Add(new SqlParameter("@unitprice", SqlDbType.Decimal)).Value = (object)transaction.Price ?? 0;
                cmd.Parameters.Add(new SqlParameter("@qty", SqlDbType.Decimal)).Value = (object)transaction.Qty ?? 0;
                cmd.Parameters.Add(new SqlParameter("@qtyvar", SqlDbType.Decimal)).Value = (object)transaction.QtyVar ?? 0;
                // Fiscal year is the first four characters of the period, e.g. "202405" gives
                // "2024"; a null period sends NULL.
                cmd.Parameters.Add(new SqlParameter("@fiscyr", SqlDbType.VarChar)).Value = (object)Substring(postPeriod, 4);
                cmd.Parameters.Add(new SqlParameter("@lineid", SqlDbType.Int)).Value = (object)lineIndex;
                // LineRef is the plain decimal text of the index with no zero padding, so the
                // third line gets LineId 3 and LineRef '3'.
                cmd.Parameters.Add(new SqlParameter("@lineref", SqlDbType.VarChar)).Value = (object)lineIndex.ToString();
                cmd.Parameters.Add(new SqlParameter("@postPeriod", SqlDbType.VarChar)).Value = (object)postPeriod ?? "";
                // Both values are cut to one character and null becomes an empty string.
                // PostVoucher sends 'Y' and null for receipt lines, and for other lines either 'N'
                // and '0' or null and '1'.
                cmd.Parameters.Add(new SqlParameter("@pcFlag", SqlDbType.VarChar)).Value = (object)Substring(pcFlag, 1) ?? "";
                cmd.Parameters.Add(new SqlParameter("@pcStatus", SqlDbType.VarChar)).Value = (object)Substring(pcStatus, 1) ?? "";
                cmd.Parameters.Add(new SqlParameter("@emptydate", SqlDbType.SmallDateTime)).Value = (object)dtEmpty;
                cmd.Parameters.Add(new SqlParameter("@trandate", SqlDbType.SmallDateTime)).Value = (object)voucher.PostingDate.Value.Date;
                cmd.Parameters.Add(new SqlParameter("@trandesc", SqlDbType.VarChar)).Value = (object)Substring(transaction.Description, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@vendid", SqlDbType.VarChar)).Value = (object)vendor.Id ?? "";
                cmd.Parameters.Add(new SqlParameter("@user1", SqlDbType.VarChar)).Value = (object)Substring(transaction.User1, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user2", SqlDbType.VarChar)).Value = (object)Substring(transaction.User2, 30) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user3", SqlDbType.Decimal)).Value = (object)transaction.User3 ?? 0;
                cmd.Parameters.Add(new SqlParameter("@user4", SqlDbType.Decimal)).Value = (object)transaction.User4 ?? 0;
                cmd.Parameters.Add(new SqlParameter("@user5", SqlDbType.VarChar)).Value = (object)Substring(transaction.User5, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user6", SqlDbType.VarChar)).Value = (object)Substring(transaction.User6, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@user7", SqlDbType.SmallDateTime)).Value = (object)(transaction.User7 ?? dtEmpty);
                cmd.Parameters.Add(new SqlParameter("@user8", SqlDbType.SmallDateTime)).Value = (object)(transaction.User8 ?? dtEmpty);
                cmd.Parameters.Add(new SqlParameter("@crtdprog", SqlDbType.VarChar)).Value = (object)CrtdProg;
                cmd.Parameters.Add(new SqlParameter("@crtduser", SqlDbType.VarChar)).Value = (object)CrtdUser;
                // For a line without a receipt, any null receipt field falls back to an empty
                // string here, or to zero in the quantity and price parameters below.
                cmd.Parameters.Add(new SqlParameter("@invtid", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.InvtId, 30) ?? "";
                // A null line type is sent as "N".
                cmd.Parameters.Add(new SqlParameter("@linetype", SqlDbType.VarChar)).Value = (object)Substring(transaction.LineType, 1) ?? "N";
                cmd.Parameters.Add(new SqlParameter("@polineref", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.POLineRef, 5) ?? "";
                cmd.Parameters.Add(new SqlParameter("@ponbr", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.PONbr, 15) ?? "";
                // The ?? 0 sits inside the parentheses, before boxing, so a missing PO quantity or
                // receipt quantity is sent as 0.
                cmd.Parameters.Add(new SqlParameter("@poqty", SqlDbType.Decimal)).Value = (object)(transaction.Receipt.POQty ?? 0);
                cmd.Parameters.Add(new SqlParameter("@rcptnbr", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.RcptNbr, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@rcptqty", SqlDbType.Decimal)).Value = (object)(transaction.Receipt.RcptQty ?? 0);
                cmd.Parameters.Add(new SqlParameter("@siteid", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.SiteId, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@unitdesc", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.UnitDesc, 10) ?? "";
                // costType is cut to 8 characters. It is '0' for non-receipt lines and null, sent
                // as an empty string, for receipt lines.
                cmd.Parameters.Add(new SqlParameter("@costtype", SqlDbType.VarChar)).Value = (object)Substring(costType, 8) ?? "";
                cmd.Parameters.Add(new SqlParameter("@curypoextprice", SqlDbType.Decimal)).Value = (object)transaction.Receipt.CuryExtCost ?? 0;
                cmd.Parameters.Add(new SqlParameter("@curypounitprice", SqlDbType.Decimal)).Value = (object)transaction.Receipt.CuryPOUnitPrice ?? 0;
                cmd.Parameters.Add(new SqlParameter("@poextprice", SqlDbType.Decimal)).Value = (object)transaction.Receipt.ExtCost ?? 0;
                cmd.Parameters.Add(new SqlParameter("@pounitprice", SqlDbType.Decimal)).Value = (object)transaction.Receipt.POUnitPrice ?? 0;
                cmd.Parameters.Add(new SqlParameter("@rcptlineref", SqlDbType.VarChar)).Value = (object)Substring(transaction.Receipt.RcptLineRef, 5) ?? "";
                cmd.Parameters.Add(new SqlParameter("@taxcat", SqlDbType.VarChar)).Value = (object)Substring(transaction.TaxCat, 10) ?? "";
                cmd.Parameters.Add(new SqlParameter("@ppv", SqlDbType.Decimal)).Value = (object)transaction.PPV ?? 0;
                cmd.Parameters.Add(new SqlParameter("@curyppv", SqlDbType.Decimal)).Value = (object)transaction.CuryPPV ?? 0;
                // S4Future09 is boxed without any fallback, so it is sent exactly as the
                // transaction holds it.
                cmd.Parameters.Add(new SqlParameter("@s4future09", SqlDbType.Int)).Value = (object)transaction.S4Future09;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Cuts text to at most maxLength characters; null stays null so callers' "?? \"\""
        /// applies.
        /// </summary>
        private static string Substring(string text, int maxLength)
            => text?.Substring(0, Math.Min(text.Length, maxLength));

        /// <summary>
        /// Holds the vendor defaults used while posting. Terms fill an empty voucher terms id, and
        /// the AP account and subaccount go on the header. The expense account and subaccount
        /// back-fill lines, and Is1099 with DfltBox fills an empty 1099 box.
        /// </summary>
        private class VendorInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Terms { get; set; }
            public string APAccount { get; set; }
            public string APSubAccount { get; set; }
            public string ExpAccount { get; set; }
            public string ExpSubAccount { get; set; }
            public string TaxId00 { get; set; }
            public string TaxId01 { get; set; }
            public string TaxId02 { get; set; }
            public string TaxId03 { get; set; }
            public bool Is1099 { get; set; }
            public string DfltBox { get; set; }
        }

        private static VendorInfo GetVendorInfo(string vendorId, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(vendorId))
                throw new ArgumentNullException(nameof(vendorId));
            using (SqlCommand cmd = connection.CreateCommand())
            {
                // Lookup is exact on VendId; an unknown vendor throws and the transaction is
                // rolled back.
                cmd.CommandText = "select VendId, Name, Terms, APAcct, APSub, ExpAcct, ExpSub, TaxId00, TaxId01, TaxId02, TaxId03, Vend1099, DfltBox from Vendor where VendId = @id";
                cmd.Transaction = transaction;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = (object)vendorId;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new Exception("Vendor " + vendorId + " not found");
                    // Vend1099 counts as true only when its integer value is above zero; a NULL
                    // gives false.
                    return new VendorInfo
                    {
                        Id = ReadString(reader, 0),
                        Name = ReadString(reader, 1),
                        Terms = ReadString(reader, 2),
                        APAccount = ReadString(reader, 3),
                        APSubAccount = ReadString(reader, 4),
                        ExpAccount = ReadString(reader, 5),
                        ExpSubAccount = ReadString(reader, 6),
                        TaxId00 = ReadString(reader, 7),
                        TaxId01 = ReadString(reader, 8),
                        TaxId02 = ReadString(reader, 9),
                        TaxId03 = ReadString(reader, 10),
                        Is1099 = ReadInt(reader, 11) > 0,
                        DfltBox = ReadString(reader, 12)
                    };
                }
            }
        }

        /// <summary>
        /// During posting, GLSubAccount is the only field read, as the second choice for a line's
        /// missing subaccount.
        /// </summary>
        private class ProjectInfo
        {
            public string Id { get; set; }
            public string Description { get; set; }
            public string GLSubAccount { get; set; }
            public string Manager { get; set; }
        }

        /// <summary>
        /// Category holds the trimmed Acct_Cat. A NULL or whitespace category means project and
        /// task are not required, and PostVoucher then clears them from the line.
        /// </summary>
        private class AccountInfo
        {
            public string Id { get; set; }
            public string Description { get; set; }
            public string Category { get; set; }
            /// <summary>
            /// Any non-blank account category means the line must carry both project and task.
            /// </summary>
            public bool IsProjectAndTaskRequired => !string.IsNullOrWhiteSpace(Category);
        }

        /// <summary>
        /// Returns null for an empty project id or when the project is not in this company.
        /// </summary>
        private static ProjectInfo FindProjectInfo(string projectId, string companyId, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(projectId))
                return null;
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"
					select 
						p.project, 
						p.project_desc,
						p.gl_subacct,
						p.manager1
					from PJPROJ p
					where p.project = @id and p.CpnyId = @cmpId
				";
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = (object)projectId;
                // companyId is sent without a fallback; PostVoucher passes the company id that was
                // resolved from the system database.
                cmd.Parameters.Add(new SqlParameter("@cmpId", SqlDbType.VarChar)).Value = (object)companyId;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // The project must match exactly within this company. A project that exists
                    // only under another company gives null, and the subaccount fallback then
                    // moves on to the vendor's expense subaccount.
                    if (reader.Read())
                    {
                        return new ProjectInfo
                        {
                            Id = ReadString(reader, 0),
                            Description = ReadString(reader, 1),
                            GLSubAccount = ReadString(reader, 2),
                            Manager = ReadString(reader, 3)
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for an empty id or for an account number with no row. Accounts are looked
        /// up by number only, with no company filter.
        /// </summary>
        private static AccountInfo FindAccountInfo(string accountId, SqlConnection connection, SqlTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(accountId))
                return null;
            using (SqlCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = @"
					select Acct, Descr, Acct_Cat from Account where Acct = @id
				";
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = (object)accountId;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    return new AccountInfo
                    {
                        Id = ReadString(reader, 0),
                        Description = ReadString(reader, 1),
                        Category = ReadString(reader, 2)
                    };
                }
            }
        }

        /// <summary>
        /// Post voucher to Dynamics SL.
        /// </summary>
        public static void PostVoucher(DynSLConnectionSettings config, DynSLVoucher voucher)
        {
            // The company lookup runs on its own connection, outside the posting transaction. It
            // throws when the settings do not name a system database or the company is unknown,
            // before anything is written.
            CompanyDatabaseInfo companyInfo = GetCompanyDatabaseInfo(config, config?.CompanyId);

            // The posting connection goes straight to the company's server and database from the
            // lookup rather than through ConnectCompanyDatabase, so the lookup runs only once.
            using (SqlConnection connection = ConnectDatabase(config, companyInfo.Server, companyInfo.Database))
            {
                string docRefNumber = null;
                string docBatchNumber = null;
                bool useExistingBatch = false;

                // Each command below is given this transaction, which SqlClient requires for every
                // command on a connection that has an open local transaction.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // PostingDate is filled first because the other date defaults below and every
                    // date parameter depend on it.
                    voucher.PostingDate = voucher.PostingDate ?? DateTime.Now;

                    // AP setup is read inside the transaction, so the last batch and reference
                    // numbers read here are the ones the later updates replace.
                    SetupInfo apSetup = GetAPSetup(connection, transaction);
                    GLSetupInfo companyGLSetup = GetCompanyGLSetup(companyInfo.Id, connection, transaction);
                    // A voucher with no vendor id throws ArgumentNullException here, and an
                    // unknown vendor throws, both before any row is inserted.
                    VendorInfo vendorInfo = GetVendorInfo(voucher.VendorId, connection, transaction);
                    // A post period given as "M-YYYY" becomes "YYYYMM"; any other form or an empty
                    // value falls back to the AP setup's current period.
                    string newPostPeriod = BuildPostPeriod(voucher.PostPeriod) ?? apSetup.CurrPerNbr;

                    // Only the batch that AP setup records as its last one is considered for
                    // reuse; other open batches are not searched. A blank LastBatchNumber makes
                    // GetBatchInfo return null, so a new batch is created.
                    BatchInfo checkBatch = GetBatchInfo(apSetup.LastBatchNumber, "AP", connection, transaction);
                    // An unreleased AP batch of the same company created from screen "03010" is
                    // reused, so several vouchers can accumulate into one open batch; any other
                    // last batch (released, other company, other screen, missing) forces a new
                    // number.
                    if (checkBatch != null && !checkBatch.IsReleased && checkBatch.CompanyId == companyInfo.Id && checkBatch.EditScreenNumber == "03010")
                    {
                        docBatchNumber = apSetup.LastBatchNumber;
                        useExistingBatch = true;
                    }
                    else
                    {
                        // The next batch number is derived from APSetup.LastBatNbr keeping its
                        // width, e.g. "000123" gives "000124"; only when that value is not an
                        // integer does it fall back to max(BatNbr)+1 for module AP.
                        docBatchNumber = BuildNextStringNumber(apSetup.LastBatchNumber) ?? GetNextBatchNumber("AP", connection, transaction);
                        // APSetup is advanced inside the same transaction, so a rollback also
                        // leaves the last batch number unchanged.
                        UpdateAPSetupLastBatchNumber(docBatchNumber, connection, transaction);
                    }

                    // Terms fall back to the vendor's terms only when the voucher has none or an
                    // empty string. The chosen value is what CreateAPDoc writes.
                    if (string.IsNullOrEmpty(voucher.TermsId))
                        voucher.TermsId = vendorInfo.Terms;
                    // The defaults chain in order: InvoiceDate from PostingDate, DueDate from
                    // InvoiceDate, PayDate from DueDate; reordering these lines changes the
                    // results.
                    voucher.InvoiceDate = voucher.InvoiceDate ?? voucher.PostingDate;
                    voucher.DiscountDate = voucher.DiscountDate ?? voucher.PostingDate;
                    voucher.DueDate = voucher.DueDate ?? voucher.InvoiceDate;
                    voucher.PayDate = voucher.PayDate ?? voucher.DueDate;
                    voucher.CheckDate = voucher.CheckDate ?? voucher.PostingDate;

                    if (useExistingBatch)
                    {
                        // An existing batch only has its debit totals raised by the voucher total;
                        // its period, description and control totals stay as created.
                        UpdateBatch(docBatchNumber, voucher.Total ?? 0, "AP", connection, transaction);
                    }
                    else
                    {
                        // A new batch is created on hold with debit totals equal to this voucher's
                        // total and control and credit totals of zero.
                        CreateBatch(
                            companyInfo,
                            docBatchNumber,
                            newPostPeriod,
                            voucher.Total ?? 0,
                            voucher.BatchDescription,
                            voucher.PostingDate.Value,
                            "03010",
                            apSetup.GLPostOpt,
                            companyGLSetup?.LedgerId,
                            "AP",
                            "AP",
                            connection,
                            transaction);
                    }

                    // Same width-preserving increment as the batch number, applied to
                    // APSetup.LastRefNbr; the APDoc maximum is read only when LastRefNbr does not
                    // parse as an integer.
                    docRefNumber = BuildNextStringNumber(apSetup.LastRefNumber) ?? GetNextAPDocRefNumber(connection, transaction);
                    // The reference number is registered in APRefNbr before the APDoc row is
                    // inserted, so both carry the same RefNbr.
                    CreateAPRefNumber(docRefNumber, connection, transaction);

                    // The header records voucher.Transactions.Count as LineCntr before the loop
                    // inserts that many lines, each carrying the same batch and reference number.
                    CreateAPDoc(companyInfo, docBatchNumber, docRefNumber, voucher, vendorInfo, apSetup, newPostPeriod, voucher.PostingDate.Value, connection, transaction);

                    int lineIndex = 1;
                    // Line numbers start at 1 and rise by one per transaction; they become both
                    // LineId and LineRef of each APTran row.
                    foreach (DynSLVoucherTransaction transactionInfo in voucher.Transactions)
                    {
                        // The project is looked up before the subaccount fallback so that a line
                        // without a subaccount can take the project's GL subaccount. A project id
                        // not found in this company gives null here.
                        ProjectInfo project = FindProjectInfo(transactionInfo.ProjectId, companyInfo.Id, connection, transaction);

                        // Account falls back to the vendor's expense account; subaccount falls
                        // back to the project's GL subaccount, then to the vendor's expense
                        // subaccount.
                        transactionInfo.AccountId = transactionInfo.AccountId ?? vendorInfo.ExpAccount;
                        // A line with no subaccount on a project whose gl_subacct is '0100' gets
                        // '0100'; with no project found it gets the vendor's ExpSub. Only null
                        // triggers each fallback, so an empty string on the line, or an empty
                        // project subaccount, is used as it is.
                        transactionInfo.SubAccountId = transactionInfo.SubAccountId ?? project?.GLSubAccount ?? vendorInfo.ExpSubAccount;
                        // For 1099 vendors an empty 1099 box takes the vendor's default box.
                        if (vendorInfo.Is1099 && string.IsNullOrEmpty(transactionInfo.Ten99Box))
                            transactionInfo.Ten99Box = vendorInfo.DfltBox;

                        // Receipt is dereferenced without a null check, so every transaction needs
                        // a Receipt object even when it is not receipt-based.
                        bool isReceipt = !string.IsNullOrWhiteSpace(transactionInfo.Receipt.RcptNbr);

                        string pcFlag;
                        string pcStatus;
                        string costType;
                        if (isReceipt)
                        {
                            // A receipt line stamps the AP reference onto the whole POReceipt row,
                            // not only the receipt line.
                            UpdateAPRefInReceipt(transactionInfo, docRefNumber, connection, transaction);
                            // Receipt lines are taxable only when the received quantity is
                            // positive; project and task are always cleared for them.
                            transactionInfo.TaxCat = transactionInfo.Receipt.RcptQty > 0 ? "TAXABLE" : null;
                            // Project and task are cleared only after the subaccount fallback
                            // above, so a receipt line's project can still supply its subaccount
                            // before being removed.
                            transactionInfo.ProjectId = transactionInfo.TaskId = null;
                            pcFlag = "Y";
                            pcStatus = null;
                            costType = null;
                        }
                        else
                        {
                            // FindAccountInfo returns null for an empty or unknown account, and
                            // the next line then throws a NullReferenceException.
                            AccountInfo account = FindAccountInfo(transactionInfo.AccountId, connection, transaction);
                            // An account with any category requires both project and task; without
                            // a category they are cleared so none is posted.
                            if (account.IsProjectAndTaskRequired)
                            {
                                // A project or task that is empty or only whitespace counts as
                                // missing. The exception carries the account id and rolls back the
                                // whole voucher, including any receipt stamps already made.
                                if (string.IsNullOrWhiteSpace(transactionInfo.ProjectId))
                                    throw new Exception(string.Format(SyncText.DynSL_ProjectRequiredForAccount, account.Id));
                                if (string.IsNullOrWhiteSpace(transactionInfo.TaskId))
                                    throw new Exception(string.Format(SyncText.DynSL_TaskRequiredForAccount, account.Id));
                            }
                            else  // ignore project and task
                            {
                                transactionInfo.ProjectId = transactionInfo.TaskId = null;
                            }
                            // Non-receipt lines get pc_flag "N" and status "0" when no project is
                            // needed, or no flag and status "1" when it is.
                            pcFlag = account.IsProjectAndTaskRequired ? null : "N";
                            pcStatus = account.IsProjectAndTaskRequired ? "1" : "0";
                            costType = "0";
                        }

                        CreateAPTran(companyInfo, voucher, transactionInfo, lineIndex++, docBatchNumber, docRefNumber, vendorInfo, newPostPeriod, pcFlag, pcStatus, voucher.PostingDate.Value, costType, connection, transaction);
                    }

                    // LastRefNbr is written only after all lines are inserted; an exception before
                    // this point rolls back the batch, document, lines and setup counters
                    // together.
                    UpdateAPSetupLastLastRefNumber(docRefNumber, connection, transaction);

                    // Commit happens only after every insert succeeds; leaving the using block
                    // without commit rolls everything back.
                    transaction.Commit();
                }

                // Outputs are copied to the voucher only after commit, so a failed post leaves
                // DocRefNumber and DocBatchNumber unset.
                voucher.DocRefNumber = docRefNumber;
                voucher.DocBatchNumber = docBatchNumber;
            }
        }

        /// <summary>
        /// "3-2024" gives "202403"; the year part must be exactly four characters or null is
        /// returned.
        /// </summary>
        private static string BuildPostPeriod(string postPeriod)
        {
            if (!string.IsNullOrWhiteSpace(postPeriod))
            {
                string[] parts = postPeriod.Split('-');
                // Neither the month nor the year is checked for digits or range: '13-2024' gives
                // '202413' and 'ab-2024' gives '2024ab'. '2024-3' has a one-character second part
                // and returns null, as does '3-2024 ' with a trailing space.
                if (parts.Length == 2 && parts[1]?.Length == 4)
                {
                    return parts[1] + parts[0].PadLeft(2, '0');
                }
            }
            return null;
        }

        /// <summary>
        /// Server and database default to the settings' server and system database. A SqlException
        /// on open is wrapped with the target server and database.
        /// </summary>
        private static SqlConnection ConnectDatabase(DynSLConnectionSettings config, string server = null, string database = null)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // With Windows authentication IntegratedSecurity is on, yet the user id and password
            // are still set from the settings or left empty. ConnectTimeout limits how long Open
            // waits, in seconds.
            var settings = new SqlConnectionStringBuilder
            {
                DataSource = server ?? config.Server ?? string.Empty,
                InitialCatalog = database ?? config.SystemDatabase ?? string.Empty,
                IntegratedSecurity = config.AuthType == DynSLServerAuthType.Windows,
                UserID = config.UserLogin ?? string.Empty,
                Password = config.UserPassword ?? string.Empty,
                PersistSecurityInfo = true,
                ConnectTimeout = 10
            };

            try
            {
                SqlConnection connection = new SqlConnection(settings.ToString());
                connection.Open();
                return connection;
            }
            catch (SqlException ex)
            {
                // Only SqlException is wrapped, with the target server and database in the
                // message; other exceptions pass through unchanged.
                throw new Exception("Failed to connect Dynamics SL database " + settings.DataSource + "/" + settings.InitialCatalog, ex);
            }
        }

        /// <summary>
        /// Looks up the company in the system database, then opens its own server and database.
        /// </summary>
        private static SqlConnection ConnectCompanyDatabase(DynSLConnectionSettings config, string companyId)
        {
            // The same fallback to the settings' company id that callers apply is repeated here.
            // The system-database connection used for the lookup is closed before the company
            // connection opens.
            var companyInfo = GetCompanyDatabaseInfo(config, companyId ?? config?.CompanyId);

            return ConnectDatabase(config, companyInfo.Server, companyInfo.Database);
        }

        /// <summary>
        /// Trims both ends so that padded char values compare and measure without spaces. GetString
        /// requires the column to be a string type.
        /// </summary>
        private static string ReadString(SqlDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index)?.Trim();
        /// <summary>
        /// Convert.ToInt32 accepts any numeric column type, such as smallint or tinyint, where
        /// GetInt32 would throw an InvalidCastException.
        /// </summary>
        private static int? ReadInt(SqlDataReader reader, int index) => reader.IsDBNull(index) ? null : (int?)Convert.ToInt32(reader[index]);
        /// <summary>
        /// Convert.ToDecimal likewise accepts money, float or integer columns and returns them as
        /// decimal.
        /// </summary>
        private static decimal? ReadDecimal(SqlDataReader reader, int index) => reader.IsDBNull(index) ? null : (decimal?)Convert.ToDecimal(reader[index]);

        /// <summary>
        /// A name without '~' is returned unchanged.
        /// </summary>
        private static string DecodeManagerName(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // 'Smith~John' splits into 'Smith' and 'John', which reversed and trimmed give
                // 'John Smith', and 'A~B~C' gives 'C B A'. Empty parts are kept, so 'Smith~' gives
                // ' Smith' with a leading space.
                string[] parts = text.Split(new[] { '~' });
                if (parts.Length > 1)
                {
                    // name stored as '~'-separated parts in reverse order
                    text = string.Join(" ", Enumerable.Reverse(parts).Select(m => m.Trim()));
                }
            }
            return text;
        }
    }
}
